using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.core;
using com.sap.nw.nwbc.util;
using NwbcThemes;
using ConnectionType = com.sap.nw.nwbc.ConnectionType;

namespace NWBC.Tests
{
    /// <summary>
    /// The client's runtime in this process, set up as the start sets it up: the start's console services are
    /// registered with the runtime, only what the runtime asks of the user interface is recorded instead of
    /// printed, and a theme manager is set as a host with pages sets one; connections log on with the start's
    /// console login. The user folders are fresh ones.
    /// </summary>
    internal static class InProcessClient
    {
        public static readonly ConsoleServices Services = new ConsoleServices();

        public static readonly RecordingUi Ui = new RecordingUi();

        static InProcessClient()
        {
            string home = Programs.NewHome();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
            NwbcConfiguration.Initialize().Wait();
            RuntimeServices.Connections = Services;
            RuntimeServices.RuntimeContent = Services;
            RuntimeServices.Nodes = Services;
            RuntimeServices.UiCallbacks = Ui;
            ThemeManagerFacade.Implementor = new PlainTheme();
        }

        /// <summary>
        /// Logs DEVELOPER on to <paramref name="url"/> as the start does for /url= and /type=; the connection
        /// becomes the active and primary one.
        /// </summary>
        public static NwbcConnection LogOn(string url, ConnectionType kind)
        {
            NwbcConnection connection = (NwbcConnection)NwbcRuntime.Instance.CreateTemporaryConnection(new Uri(url), "DEVELOPER", null, null, kind);
            connection.GetLoginScreen = c => new ConsoleLogin(c, () => "secret");
            Services.ActiveConnection = connection;
            Services.PrimaryConnection = connection;
            Task.Run(() => connection.Connect(null)).GetAwaiter().GetResult();
            Ui.Clear();
            return connection;
        }
    }

    /// <summary>
    /// The user interface as the runtime calls it: navigations, dialogs and closed pages are recorded.
    /// </summary>
    public class RecordingUi : IUiCallbacks
    {
        public readonly ConcurrentQueue<NavigationContext> Navigations = new ConcurrentQueue<NavigationContext>();

        public readonly ConcurrentQueue<string> Dialogs = new ConcurrentQueue<string>();

        public readonly ConcurrentQueue<SessionId> ClosedPages = new ConcurrentQueue<SessionId>();

        public void Clear()
        {
            while (Navigations.TryDequeue(out _)) { }
            while (Dialogs.TryDequeue(out _)) { }
            while (ClosedPages.TryDequeue(out _)) { }
        }

        /// <summary>
        /// Waits until the user-interface thread has run what was queued before (dialogs are shown there).
        /// </summary>
        public void Settle()
        {
            var done = new ManualResetEventSlim();
            com.sap.nw.nwbc.uiutil.api.UI.Thread.BeginRun((state, args) => done.Set());
            done.Wait(10000);
        }

        public int ShowModalDialog(int messageType, string title, string message, int buttons)
        {
            Dialogs.Enqueue(title + ": " + message);
            return 1;
        }

        public void TitleChanged(SessionId sessionId, string title) { }

        public void CloseCanvas(SessionId sessionId) => ClosedPages.Enqueue(sessionId);

        public void ResumeSuspendedURL(Connection connection, SessionId sessionId, string url, bool toHistory, Postbody postbody) { }

        public void NavigateInUi(NavigationContext context) => Navigations.Enqueue(context);

        public bool SuspendedURLExists(SessionId sessionId) => false;

        public string GetStartUrl(SessionId sessionId) => null;
    }

    /// <summary>
    /// The theme manager of the host: one theme, without icons.
    /// </summary>
    public sealed class PlainTheme : IThemeManager
    {
        public event EventHandler ThemeChanged { add { } remove { } }

        public Theme CurrentTheme { get; } = new Theme("plain");

        public bool IsBelizeTheCurrentTheme() => false;

        public bool IsQuartzTheCurrentTheme() => false;

        public bool IsHorizonTheCurrentTheme() => false;

        public string GetThemeBelizeId() => null;

        public string GetThemeQuartzLightId() => null;

        public string GetThemeQuartzDarkId() => null;

        public string GetThemeBelizeHcbId() => null;

        public string GetThemeSapHcbId() => null;

        public string GetThemeHcbId() => null;

        public string GetThemeBelizeHcwId() => null;

        public string GetThemeSapHcwId() => null;

        public string GetApplicationTabIconName() => null;

        public string GetIconResourceKey(string name, string size) => null;

        public bool ContainsIcon(string key) => false;

        public string GetBase64StringForIcon(string key, double width, double height, bool rtl) => "";
    }

    /// <summary>
    /// A backend stand-in, and DEVELOPER logged on in this process to its backend system (or, in a subclass, to
    /// another of its servers); the session's cookies are dropped at the end.
    /// </summary>
    public class LoggedOn : IDisposable
    {
        public LoggedOn() : this("/sap/bc/ui2/nwbc/", ConnectionType.Unknown)
        {
        }

        protected LoggedOn(string path, ConnectionType kind)
        {
            Connection = InProcessClient.LogOn(Server.Host + path, kind);
        }

        public StandInServer Server { get; } = new StandInServer();

        public NwbcConnection Connection { get; }

        public void Dispose()
        {
            BcUtility.InvalidateAllCookies(Connection);
            Server.Dispose();
        }
    }

    /// <summary>
    /// DEVELOPER logged on to the portal server of the stand-in (/type=portal).
    /// </summary>
    public sealed class LoggedOnPortal : LoggedOn
    {
        public LoggedOnPortal() : base("/irj/portal", ConnectionType.PortalSuite)
        {
        }
    }
}
