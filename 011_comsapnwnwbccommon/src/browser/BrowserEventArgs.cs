using System;
using System.Collections.Generic;

namespace com.sap.nw.nwbc.browser
{
    /// <summary>An event whose handlers may cancel what it announces.</summary>
    public interface ICancellableEventArgs
    {
        bool Cancel { get; set; }
    }

    /// <summary>An event about one document or resource of the page.</summary>
    public interface IWebResourceEventArgs
    {
        string Url { get; }

        /// <summary>True for the top-level document, false for a frame.</summary>
        bool TopLevel { get; }

        /// <summary>Id of the frame (e.g. "frame_1"); null for the top-level document.</summary>
        string FrameId { get; }
    }

    /// <summary>A document has been loaded.</summary>
    public interface IDomContentLoadedEventArgs : IWebResourceEventArgs
    {
        int DocumentHeight { get; }

        int DocumentWidth { get; }

        /// <summary>The form body the document was posted with, when the control rewrote its URL to a POST.</summary>
        byte[] PostData { get; }
    }

    /// <summary>
    /// A navigation is about to start. Handlers may cancel it, and with it show
    /// <see cref="AbortMessage"/> instead or navigate to a changed <see cref="NavigationData"/>.
    /// </summary>
    public interface INavigationStartingEventArgs : ICancellableEventArgs
    {
        INavigateData NavigationData { get; }

        bool TopLevel { get; }

        string FrameId { get; }

        /// <summary>Text shown as "about:" page in place of a cancelled navigation.</summary>
        string AbortMessage { get; set; }

        /// <summary>True to send the user agent without the client's marker.</summary>
        bool HideNwbcInUseragent { get; set; }
    }

    /// <summary>A navigation failed, or was handed to another control (<see cref="RedirectedTo"/>).</summary>
    public interface INavigationFailedEventArgs : IWebResourceEventArgs
    {
        /// <summary>The engine's error (e.g. an HRESULT); null when redirected.</summary>
        object StatusCode { get; }

        /// <summary>The control that owns the target frame and took the navigation.</summary>
        IWebBrowserCtrl RedirectedTo { get; }
    }

    /// <summary>
    /// A page asks for a new window. Handlers may cancel it or hand over the control that is to
    /// show it (<see cref="NewWebBrowserCtrl"/>).
    /// </summary>
    public interface INewWindowRequestedEventArgs : ICancellableEventArgs
    {
        string Url { get; }

        /// <summary>The page demands a window (not a tab).</summary>
        bool EnforceWindow { get; }

        string Referrer { get; }

        /// <summary>The engine suggests a window (not a tab).</summary>
        bool SuggestWindow { get; }

        /// <summary>Height asked for by window.open; 0 when not given.</summary>
        int Height { get; }

        /// <summary>Width asked for by window.open; 0 when not given.</summary>
        int Width { get; }

        /// <summary>True when <see cref="NewWebBrowserCtrl"/> runs another engine.</summary>
        bool IsCrossBrowser { get; set; }

        IControlWrapper NewWebBrowserCtrl { get; set; }
    }

    /// <summary>The user refreshed the page.</summary>
    public interface IRefreshEventArgs
    {
        /// <summary>True for a refresh that bypasses the cache.</summary>
        bool Completely { get; }
    }

    /// <summary>A file download: started (progress 0), its dialogs shown (50), finished (100).</summary>
    public interface IFileDownloadEventArgs : ICancellableEventArgs
    {
        string Url { get; }

        string FileName { get; }

        int Progress { get; }
    }

    /// <summary>A request is about to be sent, or its response arrived.</summary>
    public interface IResourceDownloadEventArgs : ICancellableEventArgs
    {
        string Url { get; }

        /// <summary>The request or response header text.</summary>
        string Headers { get; }
    }

    /// <summary>The server certificate of a request is not trusted; handlers may cancel the request.</summary>
    public interface ICertificateIssueEventArgs : ICancellableEventArgs
    {
        string Url { get; }

        uint Flags { get; }

        bool Cancellable { get; }
    }

    /// <summary>A server asks for basic authentication.</summary>
    public interface IBasicAuthenticationRequestedEventArgs
    {
    }

    /// <summary>The focus leaves the control by keyboard.</summary>
    public interface ITabOutEventArgs
    {
        /// <summary>True for Tab, false for Shift+Tab.</summary>
        bool Forward { get; }
    }

    /// <summary>A page opens a URL with a target disposition (tab, window).</summary>
    public interface IOpenUrlWithTargetDispositionEventArgs
    {
    }

    /// <summary>A page's beforeunload handler asks the user.</summary>
    public interface IJsBeforeUnloadEventArgs
    {
    }

    /// <summary>The number of matches of a find changed.</summary>
    public interface ISearchMatchCountEventArgs
    {
    }

    /// <summary>The selected match of a find changed.</summary>
    public interface ISearchSelectionChangedEventArgs
    {
    }

    public class CancellableEventArgs : EventArgs, ICancellableEventArgs
    {
        public bool Cancel { get; set; }
    }

    public class WebResourceEventArgs : EventArgs, IWebResourceEventArgs
    {
        public WebResourceEventArgs(string url, bool topLevel, string frameId = null)
        {
            Url = url;
            TopLevel = topLevel;
            FrameId = frameId;
        }

        public string Url { get; }
        public bool TopLevel { get; }
        public string FrameId { get; }
    }

    public class DomContentLoadedEventArgs : WebResourceEventArgs, IDomContentLoadedEventArgs
    {
        public DomContentLoadedEventArgs(string url, bool topLevel, int documentHeight, int documentWidth, byte[] postData = null, string frameId = null)
            : base(url, topLevel, frameId)
        {
            DocumentHeight = documentHeight;
            DocumentWidth = documentWidth;
            PostData = postData;
        }

        public int DocumentHeight { get; }
        public int DocumentWidth { get; }
        public byte[] PostData { get; }
    }

    public class NavigationStartingEventArgs : CancellableEventArgs, INavigationStartingEventArgs
    {
        public NavigationStartingEventArgs(INavigateData navData, bool topLevel, bool hideNwbcInUseragent = false, string frameId = null)
        {
            NavigationData = navData;
            TopLevel = topLevel;
            HideNwbcInUseragent = hideNwbcInUseragent;
            FrameId = frameId;
        }

        public INavigateData NavigationData { get; }
        public bool TopLevel { get; }
        public string FrameId { get; }
        public string AbortMessage { get; set; }
        public bool HideNwbcInUseragent { get; set; }
    }

    public class NavigationFailedEventArgs : WebResourceEventArgs, INavigationFailedEventArgs
    {
        public NavigationFailedEventArgs(string url, bool topLevel, object statusCode, string frameId = null)
            : base(url, topLevel, frameId)
        {
            StatusCode = statusCode;
        }

        public NavigationFailedEventArgs(string url, bool topLevel, IWebBrowserCtrl redirectedTo, string frameId = null)
            : base(url, topLevel, frameId)
        {
            RedirectedTo = redirectedTo;
        }

        public object StatusCode { get; }
        public IWebBrowserCtrl RedirectedTo { get; }
    }

    /// <summary>
    /// The last two arguments are kept as given; what they stand for is not visible in the
    /// callers (005 passes true for the first, 006 and 010 false for both).
    /// </summary>
    public class NewWindowRequestedEventArgs : CancellableEventArgs, INewWindowRequestedEventArgs
    {
        public NewWindowRequestedEventArgs(string url, bool enforceWindow, string referrer, bool suggestWindow, int height, int width, bool flag7, bool flag8)
        {
            Url = url;
            EnforceWindow = enforceWindow;
            Referrer = referrer;
            SuggestWindow = suggestWindow;
            Height = height;
            Width = width;
            Flag7 = flag7;
            Flag8 = flag8;
        }

        public string Url { get; }
        public bool EnforceWindow { get; }
        public string Referrer { get; }
        public bool SuggestWindow { get; }
        public int Height { get; }
        public int Width { get; }
        public bool Flag7 { get; }
        public bool Flag8 { get; }
        public bool IsCrossBrowser { get; set; }
        public IControlWrapper NewWebBrowserCtrl { get; set; }
    }

    public class RefreshEventArgs : EventArgs, IRefreshEventArgs
    {
        public RefreshEventArgs(bool completely = false)
        {
            Completely = completely;
        }

        public bool Completely { get; }
    }

    public class FileDownloadEventArgs : CancellableEventArgs, IFileDownloadEventArgs
    {
        public FileDownloadEventArgs(string url, string fileName, int progress)
        {
            Url = url;
            FileName = fileName;
            Progress = progress;
        }

        public string Url { get; }
        public string FileName { get; }
        public int Progress { get; }
    }

    public class ResourceDownloadEventArgs : CancellableEventArgs, IResourceDownloadEventArgs
    {
        public ResourceDownloadEventArgs(string url, string headers)
        {
            Url = url;
            Headers = headers;
        }

        public string Url { get; }
        public string Headers { get; }
    }

    public class CertificateIssueEventArgs : CancellableEventArgs, ICertificateIssueEventArgs
    {
        public CertificateIssueEventArgs(string url, uint flags, bool cancellable)
        {
            Url = url;
            Flags = flags;
            Cancellable = cancellable;
        }

        public string Url { get; }
        public uint Flags { get; }
        public bool Cancellable { get; }
    }

    public class TabOutEventArgs : EventArgs, ITabOutEventArgs
    {
        public TabOutEventArgs(bool forward)
        {
            Forward = forward;
        }

        public bool Forward { get; }
    }

    /// <summary>A key gesture in the page that the client may handle (then it sets <see cref="Handled"/>).</summary>
    public class InputGestureEventArgs : EventArgs
    {
        /// <summary>The gesture (a WPF InputGesture, e.g. a KeyGesture).</summary>
        public object InputGesture { get; set; }

        public bool Handled { get; set; }
    }

    /// <summary>A page of the client's main window has loaded.</summary>
    public class LoadCompletedEventArgs : EventArgs
    {
        public LoadCompletedEventArgs(bool completed, bool failed)
        {
            Completed = completed;
            Failed = failed;
        }

        /// <summary>False when the navigation was cancelled.</summary>
        public bool Completed { get; }

        public bool Failed { get; }
    }

    /// <summary>A response of a page's request arrived, with its request.</summary>
    public interface IWebResponseReceivedEventArgs
    {
        string Uri { get; }

        string RequestHeaders { get; }

        string Method { get; }

        /// <summary>The request body as text, or null.</summary>
        string PostBody { get; }

        int StatusCode { get; }

        string ReasonPhrase { get; }

        string ResponseHeaders { get; }

        /// <summary>The response body, or null when it was not read.</summary>
        byte[] Body { get; }
    }

    public class WebResponseReceivedEventArgs : EventArgs, IWebResponseReceivedEventArgs
    {
        public WebResponseReceivedEventArgs(string uri, string requestHeaders, string method, string postBody, int statusCode, string reasonPhrase, string responseHeaders, byte[] body)
        {
            Uri = uri;
            RequestHeaders = requestHeaders;
            Method = method;
            PostBody = postBody;
            StatusCode = statusCode;
            ReasonPhrase = reasonPhrase;
            ResponseHeaders = responseHeaders;
            Body = body;
        }

        public string Uri { get; }
        public string RequestHeaders { get; }
        public string Method { get; }
        public string PostBody { get; }
        public int StatusCode { get; }
        public string ReasonPhrase { get; }
        public string ResponseHeaders { get; }
        public byte[] Body { get; }
    }

    /// <summary>A download is about to start, or made progress.</summary>
    public interface IDownloadItemEventArgs
    {
        BrowserDownloadItem Item { get; }
    }

    public class DownloadItemEventArgs : EventArgs, IDownloadItemEventArgs
    {
        public DownloadItemEventArgs(BrowserDownloadItem item)
        {
            Item = item;
        }

        public BrowserDownloadItem Item { get; }
    }

    /// <summary>
    /// A download asks where to save the file; handlers show a save dialog and set
    /// <see cref="FilePath"/>, or cancel.
    /// </summary>
    public interface ISaveDialogRequestedEventArgs : ICancellableEventArgs
    {
        string FilePath { get; set; }
    }

    public class SaveDialogRequestedEventArgs : CancellableEventArgs, ISaveDialogRequestedEventArgs
    {
        public SaveDialogRequestedEventArgs(string filePath)
        {
            FilePath = filePath;
        }

        public string FilePath { get; set; }
    }

    /// <summary>A downloaded file could not be saved.</summary>
    public interface ISaveIssueEventArgs
    {
    }

    /// <summary>
    /// A download asks whether to open or save the file; handlers set <see cref="Open"/> or
    /// cancel.
    /// </summary>
    public interface IOpenOrSaveDialogRequestedEventArgs : ICancellableEventArgs
    {
        string FileName { get; }

        /// <summary>Saving will ask for the location.</summary>
        bool AskForLocation { get; }

        bool Open { get; set; }
    }

    public class OpenOrSaveDialogRequestedEventArgs : CancellableEventArgs, IOpenOrSaveDialogRequestedEventArgs
    {
        public OpenOrSaveDialogRequestedEventArgs(string fileName, bool askForLocation)
        {
            FileName = fileName;
            AskForLocation = askForLocation;
        }

        public string FileName { get; }
        public bool AskForLocation { get; }
        public bool Open { get; set; }
    }

    /// <summary>
    /// A page asks for a permission, or the user decided one. A handler of a request may decide
    /// it at once by setting <see cref="Allowed"/>.
    /// </summary>
    public interface IPermissionEventArgs
    {
        string Uri { get; }

        /// <summary>The engine's name of the permission (e.g. Notifications).</summary>
        string Kind { get; }

        /// <summary>Null while undecided.</summary>
        bool? Allowed { get; set; }
    }

    public class PermissionEventArgs : EventArgs, IPermissionEventArgs
    {
        public PermissionEventArgs(string uri, string kind, bool? allowed)
        {
            Uri = uri;
            Kind = kind;
            Allowed = allowed;
        }

        public string Uri { get; }
        public string Kind { get; }
        public bool? Allowed { get; set; }
    }

    public enum JavascriptDialogKind
    {
        Alert,
        Confirm,
        Prompt,
        BeforeUnload,
    }

    /// <summary>
    /// A script dialog the client is to show; it reports the user's answer with
    /// <see cref="OnClosed"/> (and a prompt's text in <see cref="ResultText"/>).
    /// </summary>
    public interface IJavascriptDialogEventArgs
    {
        string Message { get; }

        string Uri { get; }

        /// <summary>The prompt's preset text.</summary>
        string DefaultText { get; }

        string ResultText { get; set; }

        JavascriptDialogKind DialogKind { get; }

        void OnClosed(bool accepted);
    }

    /// <summary>The page history changed.</summary>
    public interface IHistoryChangedEventArgs
    {
        int CurrentIndex { get; }

        List<IHistoryEntry> Entries { get; }
    }
}
