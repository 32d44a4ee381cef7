// Stand-ins for the tests of the host program 013: 010's control (whose remote mode needs ole32) and 006's client.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace com.sap.nw.nwbc.browser.external.Tests
{
    /// <summary>
    /// Stands in for 010's IeBrowserCtrl in the host: its remote mode registers the engine under a
    /// moniker (ole32), which Mono lacks. A panel stands for the engine's window; the tests raise
    /// its events and set what it reports.
    /// </summary>
    public class ControlStandIn : SapBrowser, IRemotableWebBrowserCtrl, IEmulationModeHandler
    {
        /// <summary>
        /// This panel is what Control returns to the host.
        /// </summary>
        private readonly Panel _view = new Panel();

        /// <summary>
        /// Every construction replaces Last, so after Reset it points at the new control.
        /// </summary>
        public ControlStandIn()
        {
            Last = this;
        }

        /// <summary>The control the host created last.</summary>
        public static ControlStandIn Last { get; private set; }

        /// <summary>
        /// Set only by Dispose, so tests can check that the host disposed this control.
        /// </summary>
        public bool Disposed { get; private set; }

        /// <summary>Run on the host's UI thread by Navigate(string).</summary>
        public Action<string> OnNavigate { get; set; }

        /// <summary>What the page answers when asked to leave.</summary>
        public bool LeaveAnswer { get; set; }

        /// <summary>
        /// Raises NavigationStarting with this control as the sender. With no handler attached,
        /// nothing happens.
        /// </summary>
        public void RaiseNavigationStarting(INavigationStartingEventArgs args) => NavigationStarting?.Invoke(this, args);

        /// <summary>
        /// Only this string overload runs OnNavigate; the INavigateData overload does nothing.
        /// </summary>
        public override void Navigate(string urlString) => OnNavigate?.Invoke(urlString);

        /// <summary>
        /// Calls the callback at once, on the calling thread, with LeaveAnswer.
        /// </summary>
        public override void TryLeavePage(Action<bool> completedCallback) => completedCallback(LeaveAnswer);

        /// <summary>
        /// Records the disposal, then lets the base class run its own.
        /// </summary>
        public override void Dispose()
        {
            Disposed = true;
            base.Dispose();
        }

        /// <summary>
        /// The host's DebugToolsType text is built from this type, which is how the test finds
        /// DebugToolsStandIn.
        /// </summary>
        public Type DebugToolsType => typeof(DebugToolsStandIn);
        public bool IsRunningInRemoteContext { get; set; }
        public bool UseOriginalUserAgentForStandardmodes { get; set; }
        /// <summary>
        /// Both moniker names are null.
        /// </summary>
        public string NativeBrowserMonikerName => null;
        public string DocumentMonikerName => null;
        public string EmulationMode { get; set; }
        /// <summary>
        /// Stores the mode, so EmulationMode reads it back.
        /// </summary>
        public void SetDefaultEmulationMode(string mode) => EmulationMode = mode;
        public void AdaptUserAgent(string documentMode) { }
        /// <summary>
        /// These three events are declared but never raised by this class.
        /// </summary>
        public event Func<string, List<Cookie>> SyncLocalCookies;
        public event Func<INavigateData, bool> TryNavigateInExistingFrame;
        public event Action<string> JavascriptError;

        /// <summary>
        /// The setter ignores the value.
        /// </summary>
        public override FontSize FontSize { set { } }
        public override bool DisplayDeveloperTools { get; set; }
        public override string BrowserEngine => "stand-in";
        public override string BrowserVersion => "1";
        public override object Control => _view;
        public override object ActiveX => null;
        public override object JavascriptObject => null;
        public override IWebDebugTools DebugTools => null;
        public override bool CanGoBack => false;
        /// <summary>
        /// Members the tests do not use return null, false or empty results, or do nothing.
        /// </summary>
        public override IJavascriptResponse EvaluateScript(string name, object[] parameters) => null;
        public override Task<IJavascriptResponse> EvaluateScriptAsync(string name, object[] parameters) => null;
        public override void ExecuteScript(string script) { }
        public override Task<string> GetDocumentTextAsync() => Task.FromResult("");
        public override IJavascriptResponse InvokeJsObjectMethod(object jsObject, string methodName, object[] methodParams) => null;
        public override void Navigate(INavigateData navData) { }
        public override void Refresh(bool completely) { }
        public override void Stop() { }
        public override void SetExternal(object windowExternal) { }
        public override bool DisplaySearchBar => false;
        public override List<SearchFeatures> SearchFeatures => null;
        public override void Find(string searchText, List<MatchOptions> matchOptions, bool forward, bool findNext) { }
        public override void StopFinding() { }
        /// <summary>
        /// The base events are overridden only so that they exist. NavigationStarting is the only
        /// one raised, through RaiseNavigationStarting.
        /// </summary>
        public override event EventHandler<IBasicAuthenticationRequestedEventArgs> BasicAuthenticationRequested;
        public override event EventHandler<ICancellableEventArgs> Closing;
        public override event EventHandler<IDomContentLoadedEventArgs> DomContentLoaded;
        public override event EventHandler<IWebResourceEventArgs> FaviconUrlChanged;
        public override event EventHandler<IFileDownloadEventArgs> FileDownload;
        public override event EventHandler<EventArgs> InstanceCrashed;
        public override event EventHandler<IWebResourceEventArgs> NavigationCompleted;
        public override event EventHandler<INavigationFailedEventArgs> NavigationFailed;
        public override event EventHandler<INavigationStartingEventArgs> NavigationStarting;
        public override event EventHandler<INewWindowRequestedEventArgs> NewWindowRequested;
        public override event EventHandler<IWebResourceEventArgs> ScriptObjectAvailable;
        public override event EventHandler<EventArgs> UserNewWindow;
        public override event EventHandler<IRefreshEventArgs> UserRefresh;
        public override event EventHandler<IResourceDownloadEventArgs> ResourceDownloadStarting;
        public override event EventHandler<IResourceDownloadEventArgs> ResourceDownloaded;
        public override event EventHandler<ITabOutEventArgs> UserTabOut;
        public override event EventHandler<IOpenUrlWithTargetDispositionEventArgs> OpenUrlWithTargetDisposition;
        public override event EventHandler<ICertificateIssueEventArgs> CertificateIssue;
        public override event EventHandler<IJsBeforeUnloadEventArgs> JsBeforeUnload;
        public override event EventHandler<ISearchMatchCountEventArgs> MatchCountChanged;
        public override event EventHandler<ISearchSelectionChangedEventArgs> SelectionChanged;
    }

    /// <summary>The debug tools type the stand-in control names.</summary>
    public class DebugToolsStandIn
    {
    }

    /// <summary>
    /// Stands in for the client's ExternalWebBrowserCtrl (WPF, which Mono lacks) as the host's
    /// subscriber: it records the callbacks and cancels navigations when told to.
    /// </summary>
    public class ClientStandIn : IRemoteBrowserEvents
    {
        /// <summary>
        /// Entries appear in the order the host called back. Record takes a lock on this list
        /// before adding.
        /// </summary>
        public List<string> Calls { get; } = new List<string>();

        /// <summary>
        /// When true, every NavigationStarting callback sets Cancel on the args it received.
        /// </summary>
        public bool CancelNavigations { get; set; }

        private void Record(string call)
        {
            lock (Calls)
                Calls.Add(call);
        }

        /// <summary>
        /// Records the URL and writes Cancel into args. The test expects the host to carry that
        /// value back to the control's own event args.
        /// </summary>
        public void OnNavigationStarting(INavigationStartingEventArgs args)
        {
            Record("NavigationStarting " + args.NavigationData.Url);
            args.Cancel = CancelNavigations;
        }

        /// <summary>
        /// Entries read like "TryLeaveComplete False", since the bool is appended with its ToString
        /// text.
        /// </summary>
        public void OnTryLeaveComplete(bool succeeded) => Record("TryLeaveComplete " + succeeded);
        public void OnUiBlocked() => Record("UiBlocked");
        public void OnUiUnblocked() => Record("UiUnblocked");

        /// <summary>
        /// The remaining callbacks are not recorded. OnTabOut and OnTryNavigateInExistingFrame
        /// answer false.
        /// </summary>
        public bool OnTabOut(bool forward) => false;
        public void OnKeyGesture(Keys key, Keys modifiers) { }
        public void OnUserInteraction() { }
        public void OnFaviconUrlChanged(IWebResourceEventArgs args) { }
        public void OnNavigationCompleted(IWebResourceEventArgs args) { }
        public void OnDomContentLoaded(IDomContentLoadedEventArgs args) { }
        public void OnClosing(ICancellableEventArgs args) { }
        public void OnNavigationFailed(INavigationFailedEventArgs args) { }
        public void OnNewWindowRequested(INewWindowRequestedEventArgs args, ref string nativeBrowserMonikerName) { }
        public void OnScriptObjectAvailable(IWebResourceEventArgs args) { }
        public void OnUserRefresh(IRefreshEventArgs args) { }
        public void OnUserNewWindow() { }
        public void OnFileDownload(IFileDownloadEventArgs args) { }
        public void OnBasicAuthenticationRequested(IBasicAuthenticationRequestedEventArgs args) { }
        public void OnCertificateIssue(ICertificateIssueEventArgs args) { }
        public void OnPropertyChanged(string propertyName) { }
        public void OnCookiesSet(string url, string cookieHeaders) { }
        public void OnResourceDownloaded(IResourceDownloadEventArgs args) { }
        public void OnResourceDownloadStarting(IResourceDownloadEventArgs args) { }
        /// <summary>
        /// Answers null, whatever cookies are present.
        /// </summary>
        public List<Cookie> OnMissingCookiesRequested(string url, List<Cookie> presentCookies) => null;
        public bool OnTryNavigateInExistingFrame(INavigateData navData) => false;
        public void OnFocusLost(int newOwner) { }
        public void OnFocusReceived() { }
        public void OnMenuShortcut() { }
        public void OnJavascriptError(string errorMessage) { }
    }
}
