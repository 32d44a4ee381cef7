using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Windows.Forms;
using com.sap.nw.nwbc.browser;
using com.sap.nw.nwbc.browser.external;
using com.sap.nw.nwbc.browser_com.implementation.cookies;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.cache;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.win32;

namespace NwbcBrowserHost
{
    /// <summary>
    /// Serves one browser control of this process to the client as IRemoteBrowser, and passes the
    /// control's events, its window's focus and keys, the UI state and the engine's cookies to the
    /// client's subscriber (IRemoteBrowserEvents, through this object's one connection point). The
    /// control lives on its own UI thread; the client's calls arrive on COM's threads and run on it.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class RemoteBrowser : IRemoteBrowser, IConnectionPointContainer, IConnectionPoint
    {
        private const int URLMON_OPTION_USERAGENT = 0x10000001;
        private const int CONNECT_E_NOCONNECTION = unchecked((int)0x80040200);

        private readonly Type _ctrlType;
        private readonly int _uiTimeout;
        private readonly System.Threading.Timer _uiWatch;
        private HostWindow _window;
        private IRemotableWebBrowserCtrl _ctrl;
        private volatile IRemoteBrowserEvents _events;
        private int _cookie;
        private DateTime _uiAnswered = DateTime.Now;
        private volatile bool _uiBlocked;

        /// <summary>
        /// Creates the control of the class <paramref name="hostedBrowserCtrlClassName"/> (an
        /// assembly-qualified name) in its remote mode in the host window, after setting the
        /// process's user agent; <paramref name="uiTimeout"/> is the time in seconds after which a UI
        /// thread that does not answer counts as blocked.
        /// </summary>
        public RemoteBrowser(string hostedBrowserCtrlClassName, string userAgent, int uiTimeout)
        {
            _ctrlType = Type.GetType(hostedBrowserCtrlClassName, true);
            _uiTimeout = uiTimeout;
            if (userAgent.IsSet())
            {
                UrlMkSetSessionOption(URLMON_OPTION_USERAGENT, userAgent, userAgent.Length, 0);
            }
            HttpInterceptor.Instance.HttpInterceptorCookiesSet += (s, e) => _events?.OnCookiesSet(e.Url, e.CookieHeaders);

            Exception failure = null;
            var ready = new ManualResetEvent(false);
            var ui = new Thread(() =>
            {
                try
                {
                    _window = new HostWindow(() => _events);
                    CreateCtrl();
                    // The handle is the client's MainWindowHandle; the UI watch posts to it.
                    _ = _window.Handle;
                }
                catch (Exception e)
                {
                    failure = e;
                }
                ready.Set();
                if (failure == null)
                {
                    Application.Run(_window);
                }
                Closed.Set();
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            ready.WaitOne();
            if (failure != null)
            {
                throw failure;
            }
            _uiWatch = new System.Threading.Timer(WatchUi, null, 1000, 1000);
        }

        /// <summary>Set when the UI thread has ended, after <see cref="Dispose"/>.</summary>
        public ManualResetEvent Closed { get; } = new ManualResetEvent(false);

        /// <summary>
        /// Runs on the UI thread: creates the control, puts it into the window and hooks its events.
        /// </summary>
        private void CreateCtrl()
        {
            _ctrl = (IRemotableWebBrowserCtrl)Activator.CreateInstance(_ctrlType);
            _ctrl.IsRunningInRemoteContext = true;
            var view = (Control)_ctrl.Control;
            view.Dock = DockStyle.Fill;
            view.GotFocus += (s, e) => _events?.OnFocusReceived();
            view.LostFocus += (s, e) => _events?.OnFocusLost(GetFocus().ToInt32());
            _window.Controls.Add(view);

            _ctrl.NavigationStarting += (s, e) => _events?.OnNavigationStarting(e);
            _ctrl.NavigationCompleted += (s, e) => _events?.OnNavigationCompleted(e);
            _ctrl.NavigationFailed += (s, e) => _events?.OnNavigationFailed(e);
            _ctrl.DomContentLoaded += (s, e) => _events?.OnDomContentLoaded(e);
            _ctrl.NewWindowRequested += OnNewWindowRequested;
            _ctrl.Closing += (s, e) => _events?.OnClosing(e);
            _ctrl.FaviconUrlChanged += (s, e) => _events?.OnFaviconUrlChanged(e);
            _ctrl.ScriptObjectAvailable += (s, e) => _events?.OnScriptObjectAvailable(e);
            _ctrl.UserRefresh += (s, e) => _events?.OnUserRefresh(e);
            _ctrl.UserNewWindow += (s, e) => _events?.OnUserNewWindow();
            _ctrl.FileDownload += (s, e) => _events?.OnFileDownload(e);
            _ctrl.BasicAuthenticationRequested += (s, e) => _events?.OnBasicAuthenticationRequested(e);
            _ctrl.CertificateIssue += (s, e) => _events?.OnCertificateIssue(e);
            _ctrl.ResourceDownloadStarting += (s, e) => _events?.OnResourceDownloadStarting(e);
            _ctrl.ResourceDownloaded += (s, e) => _events?.OnResourceDownloaded(e);
            ((INotifyPropertyChanged)_ctrl).PropertyChanged += (s, e) => _events?.OnPropertyChanged(e.PropertyName);
            _ctrl.JavascriptError += message => _events?.OnJavascriptError(message);
            _ctrl.TryNavigateInExistingFrame += navData => _events?.OnTryNavigateInExistingFrame(navData) ?? false;
            _ctrl.SyncLocalCookies += url => _events?.OnMissingCookiesRequested(url, EngineCookies(url));
        }

        /// <summary>
        /// The client may name the control that is to show the new window by its engine's moniker;
        /// that engine, bound here, is handed to the control as the new window's.
        /// </summary>
        private void OnNewWindowRequested(object sender, INewWindowRequestedEventArgs e)
        {
            string nativeBrowserMonikerName = null;
            _events?.OnNewWindowRequested(e, ref nativeBrowserMonikerName);
            if (nativeBrowserMonikerName.IsSet())
            {
                e.NewWebBrowserCtrl = new BoundEngine(Marshal.BindToMoniker(nativeBrowserMonikerName));
            }
        }

        /// <summary>The engine's cookies for the URL, from the Windows Internet cookie store.</summary>
        private static List<Cookie> EngineCookies(string url)
        {
            var cookies = new List<Cookie>();
            foreach (string pair in Native.GetInternetCookies(url).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                cookies.Add(new Cookie(eq < 0 ? pair.Trim() : pair.Substring(0, eq).Trim(), eq < 0 ? "" : pair.Substring(eq + 1).Trim(), "/", new Uri(url).Host));
            }
            return cookies;
        }

        /// <summary>
        /// Every second the UI thread is asked to answer; when it has not answered within the UI
        /// timeout, the client is told that the UI is blocked, and again when it answers.
        /// </summary>
        private void WatchUi(object state)
        {
            _window.BeginInvoke(new MethodInvoker(() => _uiAnswered = DateTime.Now));
            bool blocked = DateTime.Now - _uiAnswered > TimeSpan.FromSeconds(_uiTimeout);
            if (blocked != _uiBlocked)
            {
                _uiBlocked = blocked;
                if (blocked)
                {
                    _events?.OnUiBlocked();
                }
                else
                {
                    _events?.OnUiUnblocked();
                }
            }
        }

        private T Ui<T>(Func<T> call)
        {
            return (T)_window.Invoke(call);
        }

        private void Ui(Action call)
        {
            _window.Invoke(call);
        }

        #region IRemoteBrowser

        public int MainWindowHandle => Ui(() => _window.Handle.ToInt32());

        public bool IsAlive => !_uiBlocked;

        public string BrowserEngine => Ui(() => _ctrl.BrowserEngine);

        public string BrowserVersion => Ui(() => _ctrl.BrowserVersion);

        public string DocumentTitle => Ui(() => _ctrl.DocumentTitle);

        public string LocationUrl => Ui(() => _ctrl.LocationUrl);

        public bool CanGoBack => Ui(() => _ctrl.CanGoBack);

        public bool Busy => Ui(() => _ctrl.Busy);

        public string ReadyState => Ui(() => _ctrl.ReadyState.ToString());

        public SecurityEncryptionLevel SecurityLevel => Ui(() => _ctrl.SecurityLevel);

        public bool EnableElementEvents
        {
            get { return Ui(() => _ctrl.EnableElementEvents); }
            set { Ui(() => { _ctrl.EnableElementEvents = value; }); }
        }

        public bool IgnoreScriptErrors
        {
            get { return Ui(() => _ctrl.IgnoreScriptErrors); }
            set { Ui(() => { _ctrl.IgnoreScriptErrors = value; }); }
        }

        public int OpticalZoom
        {
            get { return Ui(() => _ctrl.OpticalZoom); }
            set { Ui(() => { _ctrl.OpticalZoom = value; }); }
        }

        public double DpiScaleFactor
        {
            get { return Ui(() => _ctrl.DpiScaleFactor); }
            set { Ui(() => { _ctrl.DpiScaleFactor = value; }); }
        }

        public FontSize FontSize
        {
            set { Ui(() => { _ctrl.FontSize = value; }); }
        }

        /// <summary>
        /// The opener lives in the client; the control only asks whether there is one, so it stands
        /// for its own opener.
        /// </summary>
        public bool HasOpener
        {
            set { Ui(() => { _ctrl.Opener = value ? _ctrl : null; }); }
        }

        public bool FocusRequested
        {
            set
            {
                if (value)
                {
                    Ui(() => ((Control)_ctrl.Control).Focus());
                }
            }
        }

        public string EmulationMode
        {
            get { return Ui(() => ((IEmulationModeHandler)_ctrl).EmulationMode); }
            set { Ui(() => { ((IEmulationModeHandler)_ctrl).EmulationMode = value; }); }
        }

        public void SetDefaultEmulationMode(string mode)
        {
            Ui(() => ((IEmulationModeHandler)_ctrl).SetDefaultEmulationMode(mode));
        }

        public bool UseOriginalUserAgentForStandardmodes
        {
            set { Ui(() => { _ctrl.UseOriginalUserAgentForStandardmodes = value; }); }
        }

        public bool EnableEmulationModeInjection
        {
            set { HttpInterceptor.Instance.EmulationModeInjectionEnabled = value; }
        }

        public int SecurityFlagsForTrustedZone
        {
            set { HttpInterceptor.Instance.SecurityFlagsForTrustedZone = value; }
        }

        public void SetCacheLocation(string cacheLocation)
        {
            CacheManagerFactory.CacheLocation = cacheLocation;
        }

        public void SetRequestReceiveTimeout(int timeout)
        {
            HttpInterceptor.Instance.RequestReceiveTimeout = timeout;
        }

        public void SetTraceLevel(int traceLevel, int traceMode, string cmdLinePassword, string cmdLineProxyPassword)
        {
            LogInfrastructure.TraceLevel = (TraceLevel)traceLevel;
            HttpInterceptor.Instance.TraceMode = traceMode;
            Log.CmdLinePassword = cmdLinePassword.AsSecureString();
            Log.CmdLineProxyPassword = cmdLineProxyPassword.AsSecureString();
            Log.StartLogging();
        }

        public string DebugToolsType
        {
            get
            {
                Type type = Ui(() => _ctrl.DebugToolsType);
                return type == null ? null : type.Assembly.GetName().Name + "|" + type.FullName;
            }
        }

        public string DocumentMonikerName => Ui(() => _ctrl.DocumentMonikerName);

        public string NativeBrowserMonikerName => Ui(() => _ctrl.NativeBrowserMonikerName);

        public IJavascriptResponse EvaluateScript(string name, object[] parameters)
        {
            return Ui(() => _ctrl.EvaluateScript(name, parameters));
        }

        public IJavascriptResponse InvokeJsObjectMethod(object jsObject, string methodName, object[] methodParams)
        {
            return Ui(() => _ctrl.InvokeJsObjectMethod(jsObject, methodName, methodParams));
        }

        public void ExecuteScript(string script)
        {
            Ui(() => _ctrl.ExecuteScript(script));
        }

        public string GetDocumentText()
        {
            return Ui(() => _ctrl.GetDocumentTextAsync()).Result;
        }

        public void Navigate(INavigateData navData)
        {
            Ui(() => _ctrl.Navigate(navData));
        }

        public void Navigate(string urlString)
        {
            Ui(() => _ctrl.Navigate(urlString));
        }

        public void Refresh(bool completely)
        {
            Ui(() => _ctrl.Refresh(completely));
        }

        public void Back()
        {
            Ui(() => _ctrl.Back());
        }

        public void Stop()
        {
            Ui(() => _ctrl.Stop());
        }

        public void TryLeavePage()
        {
            Ui(() => _ctrl.TryLeavePage(succeeded => _events?.OnTryLeaveComplete(succeeded)));
        }

        public void SetExternal(object windowExternal)
        {
            Ui(() => _ctrl.SetExternal(windowExternal));
        }

        public bool TabInto()
        {
            return Ui(() => ((Control)_ctrl.Control).Focus());
        }

        /// <summary>
        /// The control is replaced by a new one, so the next client finds no page, opener, frame
        /// name or history of the last.
        /// </summary>
        public void Reset()
        {
            Ui(() =>
            {
                _window.Controls.Remove((Control)_ctrl.Control);
                _ctrl.Dispose();
                CreateCtrl();
            });
        }

        /// <summary>
        /// Disposes the control and closes the window, which ends the process; the call returns
        /// first.
        /// </summary>
        public void Dispose()
        {
            using (var stopped = new ManualResetEvent(false))
            {
                _uiWatch.Dispose(stopped);
                stopped.WaitOne();
            }
            _window.BeginInvoke(new MethodInvoker(() =>
            {
                _ctrl.Dispose();
                _window.Close();
            }));
        }

        #endregion

        #region Connection point of IRemoteBrowserEvents

        /// <summary>Enumeration is not offered (E_NOTIMPL).</summary>
        public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum)
        {
            throw new NotImplementedException();
        }

        public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
        {
            if (riid != typeof(IRemoteBrowserEvents).GUID)
            {
                throw new COMException("No connection point for " + riid, CONNECT_E_NOCONNECTION);
            }
            ppCP = this;
        }

        public void GetConnectionInterface(out Guid pIID)
        {
            pIID = typeof(IRemoteBrowserEvents).GUID;
        }

        public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC)
        {
            ppCPC = this;
        }

        /// <summary>One subscriber at a time: the client's control that uses this host.</summary>
        public void Advise(object pUnkSink, out int pdwCookie)
        {
            _events = (IRemoteBrowserEvents)pUnkSink;
            pdwCookie = ++_cookie;
        }

        public void Unadvise(int dwCookie)
        {
            if (dwCookie == _cookie)
            {
                _events = null;
            }
        }

        /// <summary>Enumeration is not offered (E_NOTIMPL).</summary>
        public void EnumConnections(out IEnumConnections ppEnum)
        {
            throw new NotImplementedException();
        }

        #endregion

        /// <summary>The engine of another host's control, as the control of a new window.</summary>
        private class BoundEngine : IControlWrapper
        {
            public BoundEngine(object control)
            {
                Control = control;
            }

            public object Control { get; }
        }

        [DllImport("urlmon.dll", CharSet = CharSet.Ansi)]
        private static extern int UrlMkSetSessionOption(int dwOption, string pBuffer, int dwBufferLength, int dwReserved);

        [DllImport("user32.dll")]
        private static extern IntPtr GetFocus();
    }
}
