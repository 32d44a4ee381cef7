using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using com.sap.nw.nwbc.model.api.windowexternal;

namespace com.sap.nw.nwbc.browser
{
    /// <summary>
    /// A browser control of the client: one engine (Internet Explorer, Edge or an external host
    /// process) behind navigation, scripting, state, settings and the events of its pages.
    /// </summary>
    public interface IWebBrowserCtrl : IDisposable
    {
        string BrowserEngine { get; }

        string BrowserVersion { get; }

        string DocumentTitle { get; }

        /// <summary>URL of the top-level document.</summary>
        string LocationUrl { get; }

        bool CanGoBack { get; }

        bool Busy { get; }

        WebBrowserReadyState ReadyState { get; }

        SecurityEncryptionLevel SecurityLevel { get; }

        /// <summary>The canvas (tab or window) that shows this control.</summary>
        object Canvas { get; set; }

        /// <summary>The UI element the host places in its window.</summary>
        object Control { get; }

        /// <summary>The engine's native object.</summary>
        object ActiveX { get; }

        /// <summary>The script object of the current document.</summary>
        object JavascriptObject { get; }

        IWebDebugTools DebugTools { get; }

        bool DisplayDeveloperTools { get; set; }

        bool EnableElementEvents { get; set; }

        bool IgnoreScriptErrors { get; set; }

        bool IsSapSession { get; set; }

        /// <summary>The control whose page opened this one, or null.</summary>
        IWebBrowserCtrl Opener { get; set; }

        /// <summary>Zoom in percent as the user sees it.</summary>
        int OpticalZoom { get; set; }

        /// <summary>Device pixels per logical pixel of the screen that shows the control.</summary>
        double DpiScaleFactor { get; set; }

        FontSize FontSize { set; }

        IJavascriptResponse EvaluateScript(string name, object[] parameters);

        Task<IJavascriptResponse> EvaluateScriptAsync(string name, object[] parameters);

        void ExecuteScript(string script);

        Task<string> GetDocumentTextAsync();

        IJavascriptResponse InvokeJsObjectMethod(object jsObject, string methodName, object[] methodParams);

        Task<IJavascriptResponse> InvokeJsObjectMethodAsync(object jsObject, string methodName, object[] methodParams);

        void Navigate(INavigateData navData);

        void Navigate(string urlString);

        void Refresh(bool completely);

        void Back();

        void Stop();

        /// <summary>
        /// Leaves the current page (unloading it); the callback gets false when the page refused.
        /// </summary>
        void TryLeavePage(Action<bool> completedCallback);

        /// <summary>Sets the object the pages see as window.external.</summary>
        void SetExternal(object windowExternal);

        event EventHandler<IBasicAuthenticationRequestedEventArgs> BasicAuthenticationRequested;

        event EventHandler<ICancellableEventArgs> Closing;

        event EventHandler<IDomContentLoadedEventArgs> DomContentLoaded;

        event EventHandler<IWebResourceEventArgs> FaviconUrlChanged;

        event EventHandler<IFileDownloadEventArgs> FileDownload;

        event EventHandler<EventArgs> InstanceCrashed;

        event EventHandler<IWebResourceEventArgs> NavigationCompleted;

        event EventHandler<INavigationFailedEventArgs> NavigationFailed;

        event EventHandler<INavigationStartingEventArgs> NavigationStarting;

        event EventHandler<INewWindowRequestedEventArgs> NewWindowRequested;

        event EventHandler<IWebResourceEventArgs> ScriptObjectAvailable;

        event EventHandler<EventArgs> UserNewWindow;

        event EventHandler<IRefreshEventArgs> UserRefresh;

        event EventHandler<IResourceDownloadEventArgs> ResourceDownloadStarting;

        event EventHandler<IResourceDownloadEventArgs> ResourceDownloaded;

        event EventHandler<ITabOutEventArgs> UserTabOut;

        event EventHandler<IOpenUrlWithTargetDispositionEventArgs> OpenUrlWithTargetDisposition;

        event EventHandler<ICertificateIssueEventArgs> CertificateIssue;

        event EventHandler<IJsBeforeUnloadEventArgs> JsBeforeUnload;
    }

    /// <summary>
    /// An object that wraps a UI element.
    /// </summary>
    public interface IControlWrapper
    {
        object Control { get; }
    }

    /// <summary>
    /// The find-in-page bar of a browser control.
    /// </summary>
    public interface ISearchUiHandler
    {
        bool DisplaySearchBar { get; }

        List<SearchFeatures> SearchFeatures { get; }

        void Find(string searchText, List<MatchOptions> matchOptions, bool forward, bool findNext);

        void StopFinding();

        event EventHandler<ISearchMatchCountEventArgs> MatchCountChanged;

        event EventHandler<ISearchSelectionChangedEventArgs> SelectionChanged;
    }

    /// <summary>
    /// A control whose engine renders documents in an Internet Explorer document mode
    /// (X-UA-Compatible syntax, e.g. "IE=8"; "none" injects nothing).
    /// </summary>
    public interface IEmulationModeHandler
    {
        string EmulationMode { get; set; }

        /// <summary>The mode given to main documents that declare none.</summary>
        void SetDefaultEmulationMode(string mode);
    }

    /// <summary>
    /// A control whose pages may resize their popup window.
    /// </summary>
    public interface IPopupResizeHandler
    {
        event EventHandler<IPopupResizeEventArgs> PopupResize;
    }

    /// <summary>
    /// A control that can run inside the external browser host process, which hands its native
    /// objects to the client by moniker and forwards its callbacks.
    /// </summary>
    public interface IRemotableWebBrowserCtrl : IWebBrowserCtrl
    {
        bool IsRunningInRemoteContext { get; set; }

        bool UseOriginalUserAgentForStandardmodes { get; set; }

        string NativeBrowserMonikerName { get; }

        string DocumentMonikerName { get; }

        /// <summary>The debug tools type the client creates with its own control.</summary>
        Type DebugToolsType { get; }

        /// <summary>Asks for the client's cookies of a URL that the engine lacks.</summary>
        event Func<string, List<Cookie>> SyncLocalCookies;

        /// <summary>Asks whether a named frame of another control took the navigation.</summary>
        event Func<INavigateData, bool> TryNavigateInExistingFrame;

        event Action<string> JavascriptError;

        /// <summary>Sets the process's user agent to fit the document mode.</summary>
        void AdaptUserAgent(string documentMode);
    }

    /// <summary>
    /// A control that can exchange windows, window proxies and messages with controls of other
    /// engines.
    /// </summary>
    public interface ICrossBrowserSupport
    {
        IWindowProxy CreateWindowProxy();

        IWindowProxy CopyWindowProxy(IWindowProxy existingProxy);

        bool RequestClose(IWindowProxy peer);

        IWindowProxy OpenerProxy { get; set; }

        void Navigate(string urlString);
    }
}
