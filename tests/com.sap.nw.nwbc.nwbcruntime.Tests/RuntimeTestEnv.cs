using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.config.ServiceLandscape;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.backend;
using com.sap.nw.nwbc.nwbcruntime.core;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.cache;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace com.sap.nw.nwbc.nwbcruntime.Tests
{
    /// <summary>
    /// Fresh user folders for this test run (never the real ones), the services the host program registers
    /// (here: recording what the runtime asks of the user interface), and logged-on connections to a
    /// <see cref="FakeServer"/>.
    /// </summary>
    public static class RuntimeTestEnv
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "nwbc-runtime-tests-" + Guid.NewGuid().ToString("N"));

        public static readonly RecordingUi Ui = new RecordingUi();

        public static readonly TestConnections Connections = new TestConnections();

        static RuntimeTestEnv()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Directory.CreateDirectory(Root);
            NwbcConfiguration.Initialize().Wait();
            RuntimeServices.UiCallbacks = Ui;
            RuntimeServices.Connections = Connections;
        }

        /// <summary>
        /// Does nothing; touching the class sets up the environment above before a test runs runtime code.
        /// </summary>
        public static void Ensure()
        {
        }

        /// <summary>
        /// A connection to <paramref name="url"/> in the state the logon leaves it (online, backend root made),
        /// active and primary, with an empty answer cache.
        /// </summary>
        public static NwbcConnection Connect(string url)
        {
            CacheManagerFactory.CleanUpLocalCache();
            NwbcRuntime.UseSapMenuTreeInsteadOfRoleTree = false;
            var service = new LandscapeServiceNwbc { Name = "T9", Url = url };
            var connection = new NwbcConnection(NwbcRuntime.Instance, service);
            connection.SetStatus(ConnectionState.Online);
            ((AbstractBackend)connection.Backend).InitializeRoot();
            Connections.Active = connection;
            Ui.Clear();
            return connection;
        }

        /// <summary>
        /// As <see cref="Connect"/>, then loads the system info and the navigation tree as after the logon.
        /// </summary>
        public static async Task<NwbcConnection> ConnectAndLoad(string url)
        {
            NwbcConnection connection = Connect(url);
            Assert.True(await ((AbstractBackend)connection.Backend).LoadSysInfoAndNavTree(), connection.Status.Details);
            return connection;
        }

        /// <summary>
        /// The dialogs shown so far; dialogs are shown on the user-interface thread, so this waits until that
        /// thread has run what was queued before.
        /// </summary>
        public static string[] DialogsShown()
        {
            var done = new System.Threading.ManualResetEventSlim();
            com.sap.nw.nwbc.uiutil.api.UI.Thread.BeginRun((state, args) => done.Set());
            done.Wait(5000);
            return Ui.Dialogs.ToArray();
        }
    }

    /// <summary>
    /// The user interface of the host as the runtime calls it: navigations and dialogs are recorded.
    /// </summary>
    public class RecordingUi : IUiCallbacks
    {
        public readonly ConcurrentQueue<NavigationContext> Navigations = new ConcurrentQueue<NavigationContext>();

        public readonly ConcurrentQueue<string> Dialogs = new ConcurrentQueue<string>();

        public string StartUrl { get; set; }

        public void Clear()
        {
            while (Navigations.TryDequeue(out _)) { }
            while (Dialogs.TryDequeue(out _)) { }
            StartUrl = null;
        }

        public int ShowModalDialog(int messageType, string title, string message, int buttons)
        {
            Dialogs.Enqueue(title + ": " + message);
            return buttons;
        }

        public void TitleChanged(SessionId sessionId, string title) { }

        public void CloseCanvas(SessionId sessionId) { }

        public void ResumeSuspendedURL(Connection connection, SessionId sessionId, string url, bool toHistory, Postbody postbody) { }

        public void NavigateInUi(NavigationContext context) => Navigations.Enqueue(context);

        public bool SuspendedURLExists(SessionId sessionId) => false;

        public string GetStartUrl(SessionId sessionId) => StartUrl;
    }

    /// <summary>
    /// The connections of the host: the connection made last is active and primary.
    /// </summary>
    public class TestConnections : IConnections
    {
        public Connection Active { get; set; }

        public Connection ActiveConnection => Active;

        public Connection PrimaryConnection => Active;

        public Connection GetLastUsedActiveConnection(IEnumerable<Connection> connections) => null;

        public bool IsActiveConnectionType(ConnectionType type) => Active != null && Active.Type == type;

        public string GetFormattedSystemInfo(SystemInfoString type, Connection connection) => null;
    }
}
