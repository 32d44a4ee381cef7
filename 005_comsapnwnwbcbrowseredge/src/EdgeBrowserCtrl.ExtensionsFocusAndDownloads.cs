/*
 * Part of a browser control built on WebView2, covering extensions, host size and focus, site
 * permissions, favicons, client certificates and downloads. QueryBrowserExtensions makes the
 * profile's extensions match the configured set in __currentExtensions. Permission requests that
 * no subscriber answers at once go into _requestedPermissions, and CheckPermissions polls the
 * profile's settings until each one is resolved. A download starts in OnDownloadStarting, which
 * holds WebView2 with a deferral while the dispatcher picks the target path and registers the item
 * in _pendingDownloads. Later calls to OnDownloadProgress track speed and completion, wait for the
 * file on disk, then either launch the file or report it before removing the item.
 */
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.cookiestore;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;
using com.sap.nw.nwbc.util.win32;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.UI;
using System.Windows.Threading;
using static com.sap.nw.nwbc.util.win32.Native;

namespace com.sap.nw.nwbc.browser.edge
{
    public partial class EdgeBrowserCtrl : SapBrowser, ICookieProvider, IRemoteInputGestureTransmitter, IScreenCaptureProvider, ICrossBrowserSupport, IWebBrowserCtrl,
    IControlWrapper, INotifyPropertyChanged, ISearchUiHandler, IWebResponseCapturer, IDownloadItemHandler, ISaveDialogRequester, IVisibilityRequester,
    IImageIconProvider, IPermissionRequester, IJavascriptDialogRequester, ISupportsExtensions, IHistoryAccess
    {
        /// <summary>
        /// Reconciles the profile's installed extensions with __currentExtensions, which holds the
        /// Id, Location and IsEnabled of each configured extension. In the first pass, an installed
        /// extension is kept and given its configured enabled state if its Id is configured, and
        /// removed otherwise. In the second pass, configured extensions that were not found are
        /// installed from their folders. Each failing step is logged and skipped, so one bad
        /// extension does not stop the others.
        /// </summary>
        private async Task QueryBrowserExtensions()
        {
            using (new Footprint<Ambits.Browser>())
            {
                CoreWebView2Profile profile;
                // The disposed flag and the profile are checked before the profile is read,
                // because this runs asynchronously and the control can be torn down in between.
                if (!_disposed && _edgeControl?.CoreWebView2?.Profile != null)
                {
                    profile = _edgeControl?.CoreWebView2?.Profile;
                }
                else
                {
                    Log<Ambits.Browser>.Verbose("Edge Control already disposed?! Skipping.");
                    return;
                }
                IReadOnlyList<CoreWebView2BrowserExtension> browserExtensions = null;
                try
                {
                    browserExtensions = await profile.GetBrowserExtensionsAsync();
                }
                catch (Exception e)
                {
                    // If the list cannot be read, the method stops before anything is removed or
                    // installed, so no extension is deleted on the basis of an incomplete list.
                    Log<Ambits.Browser>.LogException(e, "GetBrowserExtensionsAsync");
                    return;
                }

                // Collects the configured Ids that are already installed, so the second pass
                // installs only the missing ones.
                var installedExtensions = new List<string>();
                foreach (var extension in browserExtensions)
                {
                    var id = extension.Id;
                    var name = extension.Name;
                    // Extensions with a null name are never touched. Names starting with
                    // "Microsoft" in any case that contain "pdf viewer" or "clipboard extension"
                    // are also left alone. For example, "Microsoft PDF Viewer" is skipped, while
                    // an unconfigured extension named "Microsoft Notes" falls through and is
                    // removed.
                    if (name != null && !(name.StartsWith("Microsoft", StringComparison.InvariantCultureIgnoreCase) && (name.ToLowerInvariant().Contains("pdf viewer") || name.ToLowerInvariant().Contains("clipboard extension"))))
                    {
                        if (__currentExtensions.ContainsKey(id))
                        {
                            installedExtensions.Add(id);
                            // EnableAsync is called only when the states differ, and the
                            // configured value always wins over the profile's.
                            if (__currentExtensions[id].IsEnabled != extension.IsEnabled)
                            {
                                try
                                {
                                    await extension.EnableAsync(__currentExtensions[id].IsEnabled);
                                    Log<Ambits.Browser>.Verbose("Applied isEnabled state " + __currentExtensions[id].IsEnabled + " to extension with Id " + id);
                                }
                                catch (Exception e)
                                {
                                    Log<Ambits.Browser>.LogException(e, "Applying isEnabled state " + __currentExtensions[id].IsEnabled + " to extension with Id " + extension.Id);
                                }
                            }
                        }
                        else
                        {
                            // Any remaining extension that is not configured is uninstalled. A
                            // failed removal is logged, and the loop goes on.
                            try
                            {
                                await extension.RemoveAsync();
                                Log<Ambits.Browser>.Verbose("Removed extension with Id " + id);
                            }
                            catch (Exception e)
                            {
                                Log<Ambits.Browser>.LogException(e, "Removing extension with Id " + id);
                            }
                        }
                    }
                }

                foreach (var currentExtension in __currentExtensions.Values)
                {
                    if (!installedExtensions.Contains(currentExtension.Id))
                    {
                        CoreWebView2BrowserExtension extension;
                        try
                        {
                            // Installs from the unpacked folder at Location. If that fails, only
                            // this entry is skipped, and nothing further is applied to it.
                            extension = await profile.AddBrowserExtensionAsync(currentExtension.Location);
                        }
                        catch (Exception e)
                        {
                            Log<Ambits.Browser>.LogException(e, "Installing extension from unpacked folder " + currentExtension.Location);
                            continue;
                        }

                        // The configured Id can differ from the Id WebView2 assigns. The
                        // configured object is updated in place, and the real Id is written to
                        // "nwbc_extension_id" in the extension folder, so later runs match the
                        // installed extension by Id instead of reinstalling it.
                        if (currentExtension.Id != extension.Id)
                        {
                            Log<Ambits.Browser>.Verbose("Default extension Id " + currentExtension.Id + " was wrong. After installation the corrected id is " + extension.Id + ".");
                            currentExtension.Id = extension.Id;
                            try
                            {
                                File.WriteAllText(Path.Combine(currentExtension.Location, "nwbc_extension_id"), currentExtension.Id);
                            }
                            catch (Exception e)
                            {
                                Log<Ambits.Browser>.LogException(e, "Could not write extension id to file");
                            }
                        }

                        // A freshly installed extension gets its configured enabled state only
                        // when it differs from the state it was installed with.
                        if (currentExtension.IsEnabled != extension.IsEnabled)
                        {
                            try
                            {
                                await extension.EnableAsync(currentExtension.IsEnabled);
                                Log<Ambits.Browser>.Verbose("Applied isEnabled state " + currentExtension.IsEnabled + " to extension with Id " + extension.Id);
                            }
                            catch (Exception e)
                            {
                                Log<Ambits.Browser>.LogException(e, "Applying isEnabled state " + currentExtension.IsEnabled + " to extension with Id " + extension.Id);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Makes the WebView2 child fill the host control, and also runs from SetVisible. Bounds
        /// are applied on every call. Marking the screen capture outdated and queuing UpdateBounds
        /// happen only when the rectangle differs from _previousBounds. After disposal or a crash
        /// the method does nothing.
        /// </summary>
        private void OnSizeChanged(object sender, EventArgs e)
        {
            if (_disposed || _crashed)
            {
                return;
            }

            // The origin is 0,0 because the rectangle is relative to the host, which the child
            // fills completely.
            var newBounds = new Rectangle(0, 0, _hostControl.Width, _hostControl.Height);

            if (_edgeControl != null)
            {
                try
                {
                    _edgeControl.Bounds = newBounds;
                }
                catch (Exception ex)
                {
                    Log<Ambits.Browser>.LogException(ex, "Set bounds of Webview2");
                }
            }

            if (newBounds != _previousBounds)
            {
                _previousBounds = newBounds;
                _currentScreenCapture?.SetOutdated();

                // BeginInvoke queues UpdateBounds on __dispatcher rather than running it inline,
                // so it runs after this handler returns. With no dispatcher, the call is skipped.
                __dispatcher?.BeginInvoke((Action)(() => UpdateBounds()));
            }
        }

        /// <summary>
        /// Passes focus from the host into WebView2, with a move reason worked out from the keys
        /// held down at that moment.
        /// </summary>
        private void OnGotFocus(object sender, EventArgs e)
        {
            // _tabbingOut is set by OnMoveFocusRequested when WebView2 gave focus away and no
            // subscriber handled it. The next GotFocus is ignored once and the flag is cleared, so
            // focus is not pushed straight back into the page.
            if (_tabbingOut)
            {
                _tabbingOut = false;
                return;
            }

            CoreWebView2MoveFocusReason coreReason = CoreWebView2MoveFocusReason.Programmatic;
            // Only a Tab press without Ctrl or Alt counts as keyboard navigation: Shift+Tab gives
            // Previous and plain Tab gives Next. Anything else, for example Ctrl+Tab or a mouse
            // click, stays Programmatic.
            if (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.Tab)
                && !System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl)
                && !System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightCtrl)
                && !System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftAlt)
                && !System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightAlt))
            {
                if (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift))
                {
                    coreReason = CoreWebView2MoveFocusReason.Previous;
                }
                else
                {
                    coreReason = CoreWebView2MoveFocusReason.Next;
                }
            }

            try
            {
                _edgeControl?.MoveFocus(coreReason);
            }
            catch (Exception e2)
            {
                Log<Ambits.Browser>.LogException(e2, "Move focus into Webview2 for reason: " + coreReason.ToString());
            }
        }

        /// <summary>
        /// Polls the profile's non-default permission settings every two seconds until all pending
        /// requests are resolved, the control is disposed or the profile is gone.
        /// _permissionsQueryPending keeps a second call from starting a parallel loop while one is
        /// running. A request whose setting never leaves the default never matches, so it keeps the
        /// loop polling.
        /// </summary>
        async private Task CheckPermissions()
        {
            using (new Footprint<Ambits.Browser>())
            {
                if (_permissionsQueryPending)
                {
                    return;
                }

                _permissionsQueryPending = true;
                while (_requestedPermissions.Count > 0)
                {
                    // The delay comes before the first query, so a request added just now is
                    // checked no sooner than two seconds later.
                    await Task.Delay(2000);

                    if (_disposed)
                    {
                        break;
                    }

                    if (_edgeControl?.CoreWebView2?.Profile == null)
                    {
                        break;
                    }

                    var permissions = await _edgeControl.CoreWebView2.Profile.GetNonDefaultPermissionSettingsAsync();

                    foreach (var permission in permissions)
                    {
                        // The loop uses an index so that RemoveAt can be called, and it breaks
                        // after the first match. One setting therefore resolves at most one
                        // pending request per pass.
                        for (int i = 0; i < _requestedPermissions.Count; ++i)
                        {
                            var request = _requestedPermissions[i];

                            if (permission.PermissionOrigin.Equals(request.Uri, StringComparison.InvariantCultureIgnoreCase)
                                && permission.PermissionKind == request.Kind)
                            {
                                _requestedPermissions.RemoveAt(i);

                                // The handler is copied to a local before the null check. The
                                // request is removed even when nobody subscribes, so it is not
                                // matched again.
                                var permissionChanged = PermissionChanged;
                                if (permissionChanged == null)
                                {
                                    break;
                                }

                                // Allowed is true only for the Allow state, so Deny gives false.
                                permissionChanged(this, new PermissionEventArgs(request.Uri, request.Kind.ToString(),
                                                                                    permission.PermissionState == CoreWebView2PermissionState.Allow));
                                break;
                            }
                        }
                    }
                }
                _permissionsQueryPending = false;
            }
        }

        /// <summary>
        /// Runs only when both PermissionRequested and PermissionChanged have subscribers;
        /// otherwise WebView2 gets no answer from this handler. A subscriber can decide at once by
        /// setting Allowed, which is then written to e.State. If none decides, e.State is left
        /// unchanged, the request is queued, and CheckPermissions later reports the outcome through
        /// PermissionChanged.
        /// </summary>
        private void OnPermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs e)
        {
            using (new Footprint<Ambits.Browser>(null, " ,Url: ", e.Uri, " ,Kind: ", e.PermissionKind, " ,State: ", e.State))
            {
                if (PermissionRequested != null && PermissionChanged != null)
                {
                    var eventArgs = new PermissionEventArgs(e.Uri, e.PermissionKind.ToString(), null);

                    PermissionRequested(this, eventArgs);

                    if (eventArgs.Allowed != null)
                    {
                        e.State = eventArgs.Allowed.Value ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
                        return;
                    }
                    _requestedPermissions.Add(new PermissionRequest(e.Uri, e.PermissionKind));

                    // Not awaited: the handler returns at once, and the polling continues in the
                    // background or returns immediately if a loop is already running.
                    CheckPermissions();
                }
            }
        }

        /// <summary>
        /// Returns the cached PNG stream only for the URL it was fetched for, and null otherwise.
        /// The same MemoryStream instance is returned each time, rewound to position 0 so every
        /// caller reads it from the start.
        /// </summary>
        public MemoryStream GetFavIconData(string url)
        {
            if (_currentFaviconData != null && url == _currentFaviconUrl)
            {
                _currentFaviconData.Position = 0;
                return _currentFaviconData;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// An async void event handler. It records the new favicon URL first, then fetches the
        /// image as PNG. The cache is replaced only when the URL is set and the stream has data.
        /// FaviconUrlChanged is raised whether or not image data arrived, unless fetching throws.
        /// </summary>
        private async void OnFaviconChanged(object sender, Object e)
        {
            using (new Footprint<Ambits.Browser>())
            {
                var faviconUrl = _edgeControl?.CoreWebView2?.FaviconUri;
                _currentFaviconUrl = faviconUrl;
                try
                {
                    var faviconStream = await _edgeControl.CoreWebView2.GetFaviconAsync(CoreWebView2FaviconImageFormat.Png);
                    if (_currentFaviconUrl.IsSet())
                    {
                        if ((faviconStream?.Length ?? 0) > 0)
                        {
                            _currentFaviconData = new MemoryStream();
                            faviconStream.CopyTo(_currentFaviconData);
                        }
                    }

                    FaviconUrlChanged?.Invoke(this, new WebResourceEventArgs(_currentFaviconUrl, true, null));
                }
                catch (Exception ex)
                {
                    Log<Ambits.Browser>.LogException(ex, "Extracting Favicon image '" + _currentFaviconUrl + "' from Webview2.");
                }
            }
        }

        /// <summary>
        /// Raised when WebView2 wants focus to leave the page, for example on Tab past the last
        /// element. If UserTabOut has subscribers, the move is passed to them with forward set for
        /// every reason except Previous, and is marked handled. Otherwise _tabbingOut makes
        /// OnGotFocus ignore the next focus event.
        /// </summary>
        private void OnMoveFocusRequested(object sender, CoreWebView2MoveFocusRequestedEventArgs e)
        {
            if (UserTabOut != null)
            {
                UserTabOut(this, new TabOutEventArgs(e.Reason != CoreWebView2MoveFocusReason.Previous));
                e.Handled = true;
            }

            if (!e.Handled)
            {
                _tabbingOut = true;
            }
        }

        private void OnDOMContentLoaded(object sender, CoreWebView2DOMContentLoadedEventArgs e)
        {
            using (new Footprint<Ambits.Browser>(null, " ,NavigationId=", e.NavigationId, " ,LocationUrl=", LocationUrl))
            {
                // Not awaited, and it returns at once when no permission requests are pending or a
                // poll is already running.
                CheckPermissions();

                _hasCapturableContent = true;

                // Console messages are enabled once per control, and only when the trace level is
                // at least AdditionalHighDetail.
                if (!_jsConsoleMessagesRegistered)
                {
                    if (_edgeControl?.CoreWebView2 != null && LogInfrastructure.TraceLevel >= Ambits.AdditionalHighDetail)
                    {
                        RegisterDevToolsProtocolEvent("Console.messageAdded");

                        try
                        {
                            // _jsConsoleMessagesRegistered is set only in the continuation after
                            // success, so a failed enable is tried again on the next
                            // DOMContentLoaded.
                            _ = _edgeControl?.CoreWebView2?.CallDevToolsProtocolMethodAsync("Console.enable", "{}").ContinueWith((Task<string> previousTask) =>
                            {
                                if (previousTask.Exception != null)
                                {
                                    Log<Ambits.Browser>.LogException(previousTask.Exception, "Enable Edge Devtools console messages.");
                                }
                                else
                                {
                                    _jsConsoleMessagesRegistered = true;
                                }
                            });
                        }
                        catch (Exception ex)
                        {
                            Log<Ambits.Browser>.LogException(ex, "Enable Edge Devtools console messages.");
                        }
                    }
                }

                // While the control is leaving, DomContentLoaded is not raised to subscribers. The
                // permission check and the capturable flag above are still updated.
                if (!_leaving)
                {
                    DomContentLoaded?.Invoke(this, new DomContentLoadedEventArgs(LocationUrl, true, 0, 0, null, null));
                }
            }
        }

        /// <summary>
        /// While leaving, the source is written to the backing field, bypassing the LocationUrl
        /// property setter. The Footprint block has an empty body and only traces the values.
        /// </summary>
        private void OnSourceChanged(object sender, CoreWebView2SourceChangedEventArgs e)
        {
            if (_leaving)
            {
                _locationUrl = _edgeControl.CoreWebView2.Source;
            }
            else
            {
                LocationUrl = _edgeControl.CoreWebView2.Source;
            }

            using (new Footprint<Ambits.Browser>(null, " ,LocationUrl=", LocationUrl, ", IsNewDocument=", e.IsNewDocument))
            {
            }
        }

        public bool UseWinInetForWebRequests { get; set; }
        public bool HideXmlWebResponses { get; set; }
        /// <summary>
        /// Becomes true on the first DOMContentLoaded, and nothing here sets it back.
        /// </summary>
        public bool HasCapturableContent
        {
            get { return _hasCapturableContent; }
        }

        /// <summary>
        /// _hidden is the inverse of visible, so _hidden == visible means the state is changing.
        /// For example, with _hidden true and visible true, _hidden becomes false and OnSizeChanged
        /// applies the bounds again. Hiding also closes an open search popup by bringing it to the
        /// foreground and posting an Escape key-down. The handle is cleared whether or not that
        /// succeeds.
        /// </summary>
        public void SetVisible(bool visible)
        {
            if (_statusTooltip != null)
            {
                _statusTooltip.Hidden = !visible;
            }

            if (_hidden == visible)
            {
                _hidden = !visible;
                OnSizeChanged(this, EventArgs.Empty);
            }

            if (!visible && _searchPopupHandle != IntPtr.Zero)
            {
                if (SetForegroundWindow(_searchPopupHandle))
                {
                    PostMessage(_searchPopupHandle, WM.KEYDOWN, new IntPtr((short)System.Windows.Forms.Keys.Escape), IntPtr.Zero);
                }

                _searchPopupHandle = IntPtr.Zero;
            }
        }

        private void OnClientCertificateRequested(object sender, CoreWebView2ClientCertificateRequestedEventArgs e)
        {
            using (new Footprint<Ambits.Browser>(null, ", Host=", (e.Host + ":" + e.Port), ", IsProxy=", e.IsProxy, ", Trusted Certificates Count=", (e.MutuallyTrustedCertificates?.Count() ?? 0)))
            {
                // Exactly one mutually trusted certificate is picked automatically. With zero or
                // several, for example two, VisibilityRequested is raised and e stays unhandled,
                // so WebView2 handles the selection itself.
                if ((e.MutuallyTrustedCertificates?.Count() ?? 0) == 1)
                {
                    e.SelectedCertificate = e.MutuallyTrustedCertificates[0];
                    e.Handled = true;
                }
                else
                {
                    VisibilityRequested?.Invoke(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// An async void method called for each progress update of a download, and with
        /// fileAlreadyWritten when the file is known to be on disk. Once an item is complete, later
        /// calls are ignored. Exceptions are logged here, because a caller cannot observe an
        /// exception that escapes an async void method.
        /// </summary>
        async private void OnDownloadProgress(EdgeBrowserDownloadItem item, bool fileAlreadyWritten = false)
        {
            try
            {
                var state = item.Operation.State;
                var receivedBytes = item.Operation.BytesReceived;
                using (new Footprint<Ambits.Browser>(null, ", Id=", item.Id, ", receivedBytes=", receivedBytes, ", status=", state))
                {
                    if (item.IsComplete)
                    {
                        Log<Ambits.Browser>.Verbose("Download status was already 'complete'. Ignoring progress event.");
                        return;
                    }

                    if (fileAlreadyWritten)
                    {
                        item.IsComplete = true;
                    }
                    else
                    {
                        var isComplete = item.Operation.State == CoreWebView2DownloadState.Completed;
                        // An InProgress download counts as complete when the received bytes equal
                        // TotalBytes. For example, TotalBytes 1000 and 1000 received gives
                        // complete. TotalBytes is 0 when the size is unknown, and the check for
                        // more than zero bytes keeps that case from ever being corrected.
                        if (item.Operation.State == CoreWebView2DownloadState.InProgress && item.Operation.BytesReceived > 0 && receivedBytes == item.TotalBytes)
                        {
                            Log<Ambits.Browser>.Verbose("All bytes downloaded. Correcting download status from 'in progress' to 'complete'.");
                            isComplete = true;
                        }
                        item.IsComplete = isComplete;
                    }

                    // Speed is the bytes since the last event divided by the elapsed seconds. For
                    // example, 500000 bytes in 2 seconds gives 250000 bytes per second. With zero
                    // elapsed seconds the previous speed is kept.
                    double secondsSinceLastProgressEvent = (DateTime.Now - item.LastProgressUpdate).TotalSeconds;
                    item.LastProgressUpdate = DateTime.Now;

                    var downloadedBytesSinceLastProgressEvent = receivedBytes - item.ReceivedBytes;
                    item.ReceivedBytes = receivedBytes;
                    if (secondsSinceLastProgressEvent > 0)
                    {
                        item.CurrentSpeed = (long)(downloadedBytesSinceLastProgressEvent / secondsSinceLastProgressEvent);
                    }

                    // A file is launched instead of reported when its extension is configured for
                    // auto-execution or the user chose Open.
                    bool autoExecute = IsAutoExecutionEnabled(item.FullPath) || item.OpenDirectly;
                    // CheckFileWasWritten waits up to 60 seconds for the file to appear. A
                    // completed item is then either reported through DownloadItemUpdated or
                    // launched, not both.
                    if (item.IsComplete && await CheckFileWasWritten(item.FullPath))
                    {
                        if (!autoExecute)
                        {
                            DownloadItemUpdated?.Invoke(this, new DownloadItemEventArgs(item));
                        }
                        else
                        {
                            AutoExecute(item.FullPath);
                        }
                    }

                    // A cancel request made on the item is passed on to the WebView2 operation
                    // here, on the next progress call.
                    if (item.IsCancelled)
                    {
                        item.Operation.Cancel();
                    }

                    // Finished and cancelled items are disposed and removed from
                    // _pendingDownloads. If the window existed only to deliver this download,
                    // Closing is raised with _closingByScript set.
                    if (item.IsComplete || item.IsCancelled)
                    {
                        item.Dispose();
                        _pendingDownloads.Remove(item.Id);

                        if (item.CloseWindowAfterDownload)
                        {
                            Busy = false;
                            _closingByScript = true;
                            Closing?.Invoke(this, new CancellableEventArgs());
                        }
                    }
                    else if (!autoExecute)
                    {
                        DownloadItemUpdated?.Invoke(this, new DownloadItemEventArgs(item));
                    }
                }
            }
            catch (Exception e)
            {
                Log<Ambits.Browser>.LogException(e, "OnDownloadProgress");
            }
        }

        /// <summary>
        /// Polls the file every 100 ms on a thread-pool thread. GetAttributes throws
        /// FileNotFoundException while the file is missing, which means wait; any other exception,
        /// including a missing directory, returns false. When 60 seconds pass, the loop ends and
        /// the result is still true.
        /// </summary>
        private Task<bool> CheckFileWasWritten(string file)
        {
            DateTime startedWaitingForFileSaved = DateTime.Now;
            var maxTimespanWaitingForFileSaved = TimeSpan.FromSeconds(60);

            return Task.Run(() =>
            {
                string lastLogMessage = "";
                while (DateTime.Now - startedWaitingForFileSaved < maxTimespanWaitingForFileSaved)
                {
                    try
                    {
                        File.GetAttributes(file);
                        return true;
                    }
                    catch (FileNotFoundException)
                    {
                        var message = "Download file " + file + " has not been written to disk yet. Waiting...";
                        // The waiting message is the same on every pass, so it is logged only once
                        // per call.
                        if (!lastLogMessage.Equals(message))
                        {
                            Log<Ambits.Browser>.Verbose(message);
                            lastLogMessage = message;
                        }
                        Thread.Sleep(100);
                    }
                    catch (Exception e)
                    {
                        Log<Ambits.Browser>.Warn("Download file " + file + " has not been written to disk. Reson: " + e);
                        return false;
                    }
                }

                return true;
            });
        }

        private void AutoExecute(string itemFullPath)
        {
            Log<Ambits.Browser>.Verbose("Admin allows to execute files with this extension.... => Try to open " + itemFullPath);
            // The file is started only if it exists; otherwise an error is logged and nothing
            // runs.
            if (File.Exists(itemFullPath))
            {
                SystemUtil.StartProcessWithoutExceptions(itemFullPath);
            }
            else
            {
                Log<Ambits.Browser>.Error("Downloaded file " + itemFullPath + " doesn't exist. Skipping execution!");
            }
        }

        /// <summary>
        /// Setting Handled hides WebView2's own download UI. The deferral makes WebView2 wait until
        /// the dispatcher continuation has chosen the path or cancelled, and every path through
        /// that continuation completes it. The item gets its Operation only at the end, once the
        /// download is accepted.
        /// </summary>
        private void OnDownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
        {
            e.Handled = true;

            var uri = e.DownloadOperation.Uri;
            var mimeType = e.DownloadOperation.MimeType;
            var totalSize = e.DownloadOperation.TotalBytesToReceive;
            using (new Footprint<Ambits.Browser>(null, ", uri=", uri, ", mimeType=", mimeType, ", totalSize=", totalSize, ", originalFilename=", e.ResultFilePath,
                ", Location=", LocationUrl, ", isSaveAsDownload=", _isSaveAsDownload))
            {
                var fileName = Path.GetFileName(e.ResultFilePath);

                // The window closes after the download when the download URL equals the URL the
                // window was opened with, ignoring case. It also closes when the window was opened
                // with a URL, its top-level navigation failed, it now shows about:blank and the
                // download is a data: URL. Save As downloads never close it.
                var item = new EdgeBrowserDownloadItem()
                {
                    Parent = this,
                    Id = __nextDownloadId++,
                    FullPath = e.ResultFilePath,
                    MimeType = mimeType,
                    TotalBytes = (long)(totalSize ?? 0),
                    FileName = fileName,
                    Url = uri,
                    LastProgressUpdate = DateTime.Now,
                    CloseWindowAfterDownload = (uri.Equals(_originalWindowOpenUrl, StringComparison.InvariantCultureIgnoreCase) || (_originalWindowOpenUrl.IsSet()
                        && _currentTopLevelNavigationFailed && LocationUrl == "about:blank" && uri.IsSet() && uri.StartsWith("data:"))) && !_isSaveAsDownload,
                    OpenDirectly = false
                };
                // _isSaveAsDownload applies to one download only, so it is cleared once this item
                // has read it.
                _isSaveAsDownload = false;

                item.Deferral = e.GetDeferral();

                // Runs later on the dispatcher, where dialogs can be shown, while this handler
                // returns right away.
                __dispatcher?.BeginInvoke((Action)(async () =>
                {
                    if (__chooseOpenOrSaveBeforeDownload && __tempDownloadPath.IsSet())
                    {
                        // The dialog shows the name with any " (n)" copy suffix removed by
                        // GetOriginalFileName.
                        var openOrSaveEventArgs = new OpenOrSaveDialogRequestedEventArgs(GetOriginalFileName(fileName), __askForFileLocationBeforeDownload);
                        OpenOrSaveDialogRequested?.Invoke(this, openOrSaveEventArgs);
                        if (openOrSaveEventArgs.Cancel)
                        {
                            Log<Ambits.Browser>.Verbose("Download cancelled in 'Open or save' dialog.");
                            e.Cancel = true;
                            // This check uses plain Equals, so unlike CloseWindowAfterDownload it
                            // is case-sensitive.
                            if (item.Url.Equals(_originalWindowOpenUrl))
                            {
                                Busy = false;
                                _closingByScript = true;
                                Closing?.Invoke(this, new CancellableEventArgs());
                            }
                            item.Deferral?.Complete();
                            return;
                        }
                        if (openOrSaveEventArgs.Open)
                        {
                            item.OpenDirectly = true;
                        }
                    }

                    bool autoExecute = IsAutoExecutionEnabled(item.FullPath);
                    // Files to open, and auto-executed files when the default path is invalid, go
                    // to __tempDownloadPath under a name that does not collide with an existing
                    // file. autoExecute is forced true, so BeforeDownloadStarted is skipped and
                    // the file is launched when it finishes.
                    if (item.OpenDirectly || (autoExecute && __invalidDefaultDownloadPath))
                    {
                        item.FullPath = Path.Combine(__tempDownloadPath, fileName);
                        item.FullPath = AvoidFilenameCollisions(item.FullPath);
                        item.FileName = Path.GetFileName(item.FullPath);
                        autoExecute = true;
                    }
                    else
                    {
                        // When WebView2 gave no path, the file name is placed in __downloadPath.
                        if (!item.FullPath.IsSet())
                        {
                            item.FullPath = Path.Combine(__downloadPath, fileName);
                        }

                        if (__askForFileLocationBeforeDownload || __invalidDefaultDownloadPath)
                        {
                            var saveEventArgs = new SaveDialogRequestedEventArgs(item.FullPath);
                            SaveDialogRequested?.Invoke(this, saveEventArgs);
                            // The path and name are taken from the dialog result before Cancel is
                            // checked.
                            item.FullPath = saveEventArgs.FilePath;
                            item.FileName = Path.GetFileName(item.FullPath);
                            if (saveEventArgs.Cancel)
                            {
                                Log<Ambits.Browser>.Verbose("Download cancelled in 'save as' dialog.");
                                e.Cancel = true;
                                if (item.Url.Equals(_originalWindowOpenUrl))
                                {
                                    Busy = false;
                                    _closingByScript = true;
                                    Closing?.Invoke(this, new CancellableEventArgs());
                                }
                                item.Deferral?.Complete();
                                return;
                            }

                            // remember path for next downloads
                            var saveDirectory = Path.GetDirectoryName(item.FullPath);
                            // A folder chosen in the dialog becomes the new default download path,
                            // which also clears the invalid-path flag and is applied through
                            // ApplyDefaultDownloadPath.
                            if (saveDirectory != __downloadPath)
                            {
                                __downloadPath = saveDirectory;
                                __invalidDefaultDownloadPath = false;
                                ApplyDefaultDownloadPath();
                            }
                        }
                    }
                    item.LastProgressUpdate = DateTime.Now;
                    // The item is registered before the deferral is completed, so it is already in
                    // _pendingDownloads when its progress calls arrive.
                    _pendingDownloads[item.Id] = item;

                    if (!autoExecute)
                    {
                        BeforeDownloadStarted?.Invoke(this, new DownloadItemEventArgs(item));
                    }

                    // ResultFilePath must be set before Complete, so WebView2 writes the file to
                    // the chosen path.
                    e.ResultFilePath = item.FullPath;
                    item.Operation = e.DownloadOperation;
                    item.Deferral?.Complete();
                }));
            }
        }

        /// <summary>
        /// When the Open/Save choice is enabled, auto-execution is always off and the user decides.
        /// Otherwise the trimmed extension of the path is compared, ignoring case, with each
        /// trimmed configured entry. Path.GetExtension keeps the dot, so " .PDF " matches "a.pdf",
        /// while an entry "pdf" without the dot never matches.
        /// </summary>
        private bool IsAutoExecutionEnabled(string fullPath)
        {
            if (__chooseOpenOrSaveBeforeDownload)
            {
                return false;
            }

            if (__enableAutoExtensionExecution && __autoExecutionExtensions != null)
            {
                var extension = Path.GetExtension(fullPath).Trim();
                foreach (var autoExecutionExtension in __autoExecutionExtensions)
                {
                    if (autoExecutionExtension.Trim().Equals(extension, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Removes a number in parentheses preceded by a space, found at the last '(' and the last
        /// ')' of the base name. For example, "report (2).xlsx" gives start 7, end 9, a space at 6
        /// and "2" parsing as a number, so the result is "report.xlsx". "report(2).xlsx" and
        /// "(2).txt" stay unchanged.
        /// </summary>
        private string GetOriginalFileName(string fileName)
        {
            var extension = Path.GetExtension(fileName);
            var baseName = Path.GetFileNameWithoutExtension(fileName);
            int start = baseName.LastIndexOf('(');
            int end = baseName.LastIndexOf(')');
            if (start > 0 && end > start + 1 && baseName[start - 1] == ' ' && Int32.TryParse(baseName.Substring(start + 1, end - start - 1), out _))
            {
                baseName = baseName.Substring(0, start - 1);
            }

            return baseName + (extension.IsSet() ? extension : "");
        }
    }
}
