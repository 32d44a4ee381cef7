using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace com.sap.nw.nwbc.browser.external
{
    /// <summary>
    /// The callbacks of a control in the host process NwbcBrowserHost.exe to the client's
    /// ExternalWebBrowserCtrl, which subscribes through the host's connection point for this
    /// interface: the control's events, the host window's focus and keys, its UI state and the
    /// cookie sync.
    /// </summary>
    [ComVisible(true)]
    [Guid("C8E3EB81-C2DA-4E9B-B080-E9111F08191E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IRemoteBrowserEvents
    {
        /// <summary>The user tabs out of the control; true when the client took the focus.</summary>
        bool OnTabOut(bool forward);

        void OnKeyGesture(Keys key, Keys modifiers);

        void OnUserInteraction();

        void OnFaviconUrlChanged(IWebResourceEventArgs args);

        void OnNavigationStarting(INavigationStartingEventArgs args);

        void OnNavigationCompleted(IWebResourceEventArgs args);

        void OnDomContentLoaded(IDomContentLoadedEventArgs args);

        void OnClosing(ICancellableEventArgs args);

        void OnNavigationFailed(INavigationFailedEventArgs args);

        /// <summary>The client may hand back the moniker of the control that is to show the window.</summary>
        void OnNewWindowRequested(INewWindowRequestedEventArgs args, ref string nativeBrowserMonikerName);

        void OnScriptObjectAvailable(IWebResourceEventArgs args);

        void OnUserRefresh(IRefreshEventArgs args);

        void OnUserNewWindow();

        void OnFileDownload(IFileDownloadEventArgs args);

        void OnBasicAuthenticationRequested(IBasicAuthenticationRequestedEventArgs args);

        void OnCertificateIssue(ICertificateIssueEventArgs args);

        void OnPropertyChanged(string propertyName);

        void OnTryLeaveComplete(bool succeeded);

        /// <summary>The host's engine received cookies for the URL (Set-Cookie header values).</summary>
        void OnCookiesSet(string url, string cookieHeaders);

        void OnResourceDownloaded(IResourceDownloadEventArgs args);

        void OnResourceDownloadStarting(IResourceDownloadEventArgs args);

        /// <summary>The client's cookies for the URL that the engine lacks or holds with another value.</summary>
        List<Cookie> OnMissingCookiesRequested(string url, List<Cookie> presentCookies);

        /// <summary>True when a control of the client that owns the target frame took the navigation.</summary>
        bool OnTryNavigateInExistingFrame(INavigateData navData);

        /// <summary>The host's window lost the keyboard focus to the window newOwner.</summary>
        void OnFocusLost(int newOwner);

        void OnFocusReceived();

        void OnMenuShortcut();

        void OnJavascriptError(string errorMessage);

        /// <summary>The host's UI thread has not answered within the UI timeout.</summary>
        void OnUiBlocked();

        void OnUiUnblocked();
    }
}
