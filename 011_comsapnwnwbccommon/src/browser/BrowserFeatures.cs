using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;

namespace com.sap.nw.nwbc.browser
{
    /// <summary>
    /// A control that passes on what the user does in the page: key gestures meant for the
    /// client, menu shortcuts, any interaction, and the blocking of the client's UI; its engine
    /// may run in another process.
    /// </summary>
    public interface IRemoteInputGestureTransmitter
    {
        event EventHandler<InputGestureEventArgs> RemoteInputGesture;

        event EventHandler<EventArgs> MenuShortcut;

        event EventHandler<EventArgs> UserInteraction;

        event EventHandler<EventArgs> UiBlocked;

        event EventHandler<EventArgs> UiUnblocked;

        /// <summary>Ends the engine's process, if it has one of its own.</summary>
        void DisposeRemoteInstance();
    }

    /// <summary>
    /// A control that takes pictures of its page, for previews of hidden tabs.
    /// </summary>
    public interface IScreenCaptureProvider
    {
        /// <summary>Turns the periodic capture of this control on or off.</summary>
        void EnableScreenCapturing(bool enabled);

        Task CaptureScreen();

        /// <summary>The last completed capture, or null.</summary>
        Image GetScreenCapture();

        bool HasCapturableContent { get; }
    }

    /// <summary>
    /// A control that reports the HTTP traffic of its pages.
    /// </summary>
    public interface IWebResponseCapturer
    {
        event EventHandler<IWebResponseReceivedEventArgs> WebResponseReceived;

        /// <summary>A response of type text/xml arrived.</summary>
        event EventHandler<IWebResourceEventArgs> XmlWebResponseReceived;

        /// <summary>Writes each request and response into the trace.</summary>
        bool IsHttpTraceEnabled { get; set; }

        bool IsWebResponseCapturingEnabled { get; set; }

        /// <summary>Sends the page's requests through the operating system's HTTP stack.</summary>
        bool UseWinInetForWebRequests { get; set; }

        /// <summary>Shows XML documents as HTML instead of the engine's XML view.</summary>
        bool HideXmlWebResponses { get; set; }
    }

    /// <summary>
    /// A control that reports its file downloads.
    /// </summary>
    public interface IDownloadItemHandler
    {
        event EventHandler<IDownloadItemEventArgs> BeforeDownloadStarted;

        event EventHandler<IDownloadItemEventArgs> DownloadItemUpdated;
    }

    /// <summary>
    /// A control that lets the client show the dialogs of a download.
    /// </summary>
    public interface ISaveDialogRequester
    {
        event EventHandler<ISaveDialogRequestedEventArgs> SaveDialogRequested;

        event EventHandler<ISaveIssueEventArgs> SaveIssue;

        event EventHandler<IOpenOrSaveDialogRequestedEventArgs> OpenOrSaveDialogRequested;
    }

    /// <summary>
    /// A control that may ask to be shown (e.g. for a dialog of its engine).
    /// </summary>
    public interface IVisibilityRequester
    {
        event EventHandler<EventArgs> VisibilityRequested;

        void SetVisible(bool visible);
    }

    /// <summary>
    /// A control that holds the favicon of its page.
    /// </summary>
    public interface IImageIconProvider
    {
        /// <summary>The icon image of <paramref name="url"/>, or null when it is not the current one.</summary>
        MemoryStream GetFavIconData(string url);
    }

    /// <summary>
    /// A control whose pages ask for permissions (notifications, camera, …).
    /// </summary>
    public interface IPermissionRequester
    {
        event EventHandler<IPermissionEventArgs> PermissionRequested;

        /// <summary>The user decided a request that was left open.</summary>
        event EventHandler<IPermissionEventArgs> PermissionChanged;
    }

    /// <summary>
    /// A control whose script dialogs (alert, confirm, prompt, beforeunload) the client shows.
    /// </summary>
    public interface IJavascriptDialogRequester
    {
        event EventHandler<IJavascriptDialogEventArgs> JavascriptDialogRequested;

        /// <summary>Adds a handler and turns the engine's own dialogs off.</summary>
        void RegisterJavascriptDialogHandler(EventHandler<IJavascriptDialogEventArgs> handler);
    }

    /// <summary>
    /// A control whose engine runs browser extensions.
    /// </summary>
    public interface ISupportsExtensions
    {
        void TriggerExtensionAction(string extensionId);
    }

    /// <summary>
    /// A control that shows its page history.
    /// </summary>
    public interface IHistoryAccess
    {
        event EventHandler<IHistoryChangedEventArgs> HistoryChanged;

        void NavigateToHistoryEntry(IHistoryEntry entry);
    }

    /// <summary>
    /// The controls whose favicons the client's UI shows.
    /// </summary>
    public class IconImageRepository
    {
        private readonly System.Collections.Generic.List<IImageIconProvider> _providers = new System.Collections.Generic.List<IImageIconProvider>();

        public static IconImageRepository Instance { get; } = new IconImageRepository();

        public void RegisterImageIconProvider(IImageIconProvider provider)
        {
            lock (_providers)
                _providers.Add(provider);
        }

        public void UnregisterImageIconProvider(IImageIconProvider provider)
        {
            lock (_providers)
                _providers.Remove(provider);
        }

        /// <summary>
        /// The icon image of <paramref name="url"/> from the first control that holds it, or null.
        /// </summary>
        public MemoryStream GetFavIconData(string url)
        {
            lock (_providers)
            {
                foreach (IImageIconProvider provider in _providers)
                {
                    MemoryStream data = provider.GetFavIconData(url);
                    if (data != null)
                        return data;
                }
            }
            return null;
        }
    }
}
