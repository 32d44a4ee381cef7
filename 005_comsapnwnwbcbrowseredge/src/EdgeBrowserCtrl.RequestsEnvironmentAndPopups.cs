using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.cookiestore;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;
using com.sap.nw.nwbc.util.win32;
using com.sap.nw.nwbc.model.runtime;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Text.Json;

namespace com.sap.nw.nwbc.browser.edge
{
    public partial class EdgeBrowserCtrl : SapBrowser, ICookieProvider, IRemoteInputGestureTransmitter, IScreenCaptureProvider, ICrossBrowserSupport, IWebBrowserCtrl, IControlWrapper, INotifyPropertyChanged, ISearchUiHandler, IWebResponseCapturer, IDownloadItemHandler, ISaveDialogRequester, IVisibilityRequester, IImageIconProvider, IPermissionRequester, IJavascriptDialogRequester, ISupportsExtensions, IHistoryAccess
    {
        /////////////////
        // Events

        private async void OnWebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            var url = e.Request.Uri;
            var method = e.Request.Method;
            var headerString = ToHeaderString(e.Request.Headers);
            byte[] postBody = null;
            var sPostBody = "";
            if (e.Request.Content != null)
            {
                var ms = new MemoryStream();
                e.Request.Content.CopyTo(ms);
                e.Request.Content.Seek(0, SeekOrigin.Begin);
                postBody = ms.ToArray();
                sPostBody = $"<{postBody.Length} bytes>";
            }
            using (new Footprint<Ambits.Browser>($", RequestUri={url}, RequestMethod={method}, RequestHeaders={headerString}, PostBody={sPostBody}"))
            {
                // Intercept handshake/ping from Joule widget&web-client
                if (url.IsSet() && url == RuntimeServices.Joule.WebClientBridgeUrl)
                {
                    e.Response = CreateWebResponse(200, "Ok", "", "");
                    _isJouleWebClient = true;
                    return;
                }

                // Check if URL is .res location
                if (ProvideResContent(e))
                {
                    return;
                }
                // Check if URL is MessageDispatcher extension location (local to browser)
                if (ProvideExtensionContent(e))
                {
                    return;
                }
                // Check if whitelist is enabled and request shall be blocked
                if (IsBlockedByWhiteList(e))
                {
                    return;
                }

                if (UseWinInetForWebRequests)
                {
                    await PerformWebRequestWithWinInet(e, headerString, postBody, sPostBody);
                    return;
                }


                if (e.ResourceContext == CoreWebView2WebResourceContext.Document)
                {
                    // PostParameters hack for About tab on System->About page
                    // -------------------------------------------------------
                    // When the web client overloads the HTML method form.submit, it is no fully compatible with the native method.
                    // In this particular scenario, the form to be submitted is appended to the DOM and thus the Edge browser returns
                    // the navigationId for this request BEFORE it is actually submitted.
                    // This way the response comes along with a selected child-navigation with unknown navigationId.
                    // We work around this by storing the PostParameters and let the child-tree display fall back to the root (1st child) when "unNavigated" returns true
                    if (url == _navUrlForModify && _modifyData != null)
                    {
                        _modifyData.AddHeaders(headerString);
                        _modifyData.PostData = postBody;
                        _navUrlForModify = null;

                        _isUnNavigatedChild = false;
                        _firstChildNavigationId = null;

                        e.Response = CreateWebResponse(200, "Ok", "", "");
                        return;
                    }
                    else
                    {
                        // Workaround for NWBC-828 (Issue with useragent changing in general)
                        // ---
                        // For some reason seems the CoreWebView2 controller is adding "svchost" along with "SAP NetWeaverBusinessClient" in the useragent string
                        // If the useragent string from settings is not found within the request, it may be a result of the abovementioned issue and must be fixed.
                        // Otherwise it affects the calls to service_map, which is based on the user agent.
                        if (headerString.IsSet() && headerString.ToLowerInvariant().Contains("user-agent: "))
                        {
                            var ua = _edgeControl?.CoreWebView2?.Settings?.UserAgent;
                            if (ua.IsSet())
                            {
                                if (!headerString.Contains(ua))
                                {
                                    Log<Ambits.Browser>.Verbose($"Current useragent '{ua}' wasn't applied to request! Fixing it...");
                                    if (e.Request.Headers != null)
                                    {
                                        foreach (var header in e.Request.Headers)
                                        {
                                            if (header.Key.ToLowerInvariant().Equals("user-agent"))
                                            {
                                                Log<Ambits.Browser>.Verbose($"Replacing useragent '{header.Value}' with '{ua}'.");
                                                e.Request.Headers.SetHeader(header.Key, ua);
                                                break;
                                            }
                                        }
                                    }

                                }

                                // NWBC-1048 - add the string "SAP NetWeaverBusinessClient" to the user agent of the browser
                                //             requests to /service_map/, so that NW server UI5 SettingsHandler classes is able to
                                //             emit the /sap/public/bc/nwbc/switch_hybrid_mode/ metadata response again.
                                //             That requires the legacy Chromium user agent string, and we can only implement this
                                //             in code, as the URLs of the service_map URLs cannot be known upfront.
                                if (url.ToLowerInvariant().Contains("/nwbc") && url.ToLowerInvariant().Contains("/~service_map/") &&
                                    ua.Contains("; SAP NetWeaverBusinessClient") &&
                                    headerString.Contains(ua))
                                {
                                    Log<Ambits.Browser>.Verbose("Service map url detected. Applying legacy useragent...");
                                    
                                    string newUserAgent = __customUserAgent;
                                    int i = newUserAgent.IndexOf("(", StringComparison.Ordinal);
                                    if (i > 0)
                                    {
                                        // add SAP string in the legacy form directly after first opening bracket
                                        newUserAgent = newUserAgent.Insert(i + 1, "SAP NetWeaverBusinessClient; ");
                                        if (e.Request.Headers != null)
                                        {
                                            foreach (var header in e.Request.Headers)
                                            {
                                                if (header.Key.ToLowerInvariant().Equals("user-agent"))
                                                {
                                                    Log<Ambits.Browser>.Verbose($"Replacing useragent '{header.Value}' with '{newUserAgent}'.");
                                                    e.Request.Headers.SetHeader(header.Key, newUserAgent);
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }

                            }
                        }
                        // End of useragent workaround
                        // ---

                        if (_isUnNavigatedChild && _firstChildNavigationId.HasValue)
                        {
                            _isUnNavigatedChild = false;
                            if (!url.StartsWith("file://"))
                            {
                                // A POST without child navigation happened (e.g., an ESH F4 browser POST search).
                                // Reload, so that the node may be chosen by the after navigation event.
                                e.Response = CreateWebResponse(200, "Ok", "", "<script>location.reload()</script>");
                                return;
                            }
                        }
                    }
                }
                // NWBC-829 - Workaround for TIFF images missing content handler for MIME-Type "image/tiff"
                else if (e.ResourceContext == CoreWebView2WebResourceContext.Image)
                {
                    if (url != null && Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme.StartsWith("http"))
                    {
                        var partialUrl = uri.GetLeftPart(UriPartial.Path).ToLowerInvariant();
                        if (partialUrl.EndsWith(".tif") || partialUrl.EndsWith(".tiff"))
                        {
                            var deferToken = e.GetDeferral();
                            try
                            {
                                WinInetHttpRequest winInetReq = new WinInetHttpRequest(uri, method);
                                winInetReq.Flags.Add(Native.InetRequestFlags.IF_MODIFIED_SINCE); // helps with getting from cache
                                foreach (var header in e.Request.Headers)
                                {
                                    winInetReq.Headers.Add(header.Key, header.Value);
                                }

                                if (method == "POST" && postBody != null)
                                    winInetReq.PostBody = postBody;

                                WinInetHttpResponse winInetResponse = await winInetReq.SendAsync();

                                var statusCode = (int)winInetResponse.StatusCode;
                                var statusInfo = winInetResponse.Headers["Status"];
                                var statusCodeString = statusCode.ToString();
                                var statusString = statusInfo.IndexOf(statusCodeString) > 0 ? statusInfo.Substring(statusInfo.IndexOf(statusCodeString) + statusCodeString.Length).Trim() : "";
                                if (statusString.Length == 0) statusString = winInetResponse.StatusCode.ToString();

                                string winHeaderString = "";
                                bool isFirstHeader = true;
                                bool transformTiffToPng = false;
                                bool isGzipEncoded = false;

                                foreach (var header in winInetResponse.Headers)
                                {
                                    if (header.Key == "Status") // already included in statusCode/statusString param
                                        continue;

                                    foreach (var val in header.Value.Split('\n'))
                                    {
                                        if (header.Key.ToLowerInvariant() == "content-encoding" && val.ToLowerInvariant() == "gzip")
                                        {
                                            // we need to decompress the content, as we cut off the content-encoding header
                                            isGzipEncoded = true;
                                            continue;
                                        }

                                        if (header.Key.ToLowerInvariant() == "content-type")
                                        {
                                            if (val.ToLowerInvariant().Contains("image/tiff"))
                                            {
                                                transformTiffToPng = true;
                                                continue;
                                            }
                                        }

                                        if (header.Key.ToLowerInvariant() == "content-length")
                                            continue;

                                        if (isFirstHeader)
                                        {
                                            isFirstHeader = false;
                                        }
                                        else
                                        {
                                            winHeaderString += "\n";
                                        }
                                        winHeaderString += header.Key + ": " + val;
                                    }
                                }

                                if (transformTiffToPng)
                                {
                                    Stream inputStream;

                                    // need to decompress GZIP...
                                    if (!isGzipEncoded)
                                    {
                                        inputStream = winInetResponse.ContentStream;
                                    }
                                    else
                                    {
                                        inputStream = new GZipStream(winInetResponse.ContentStream, CompressionMode.Decompress, false); // true to keep underlying stream open
                                    }

                                    TiffBitmapDecoder tiffDecoder = new TiffBitmapDecoder(inputStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);

                                    // cannot use BitmapEncoder as it supports BitmapFrame as GenericTiff only
                                    PngBitmapEncoder pngEncoder = new PngBitmapEncoder();

                                    // Frames (Gen*) are always BitmapFrame too.
                                    // Check remarks on https://learn.microsoft.com/en-us/dotnet/api/system.windows.media.imaging.tiffbitmapdecoder.frames
                                    // (and the links to BMP/GIF are broken...)
                                    foreach (BitmapFrame frame in tiffDecoder.Frames)
                                    {
                                        pngEncoder.Frames.Add(frame);
                                        break; // PNG holds a single frame only
                                    }

                                    var stream = new MemoryStream();
                                    pngEncoder.Save(stream);
                                    var imgLen = stream.Position;
                                    stream.Seek(0, SeekOrigin.Begin); // for WebView2 to read from the beginning

                                    // add Content-Type and Content-Length... !!!
                                    winHeaderString += isFirstHeader ? "" : "\n";
                                    winHeaderString += "content-type: image/png\ncontent-length: " + imgLen;

                                    e.Response = __environment.CreateWebResourceResponse(stream, statusCode, statusString, winHeaderString);
                                }
                            } catch (Exception ex)
                            {
                                Log<Ambits.Browser>.LogException(ex, $"Downloading and converting TIFF image '{url}'");
                            }

                            deferToken.Complete();
                        }
                    }
                }
            }
        }

        private async Task PerformWebRequestWithWinInet(CoreWebView2WebResourceRequestedEventArgs e, string headerString, byte[] postBody, string sPostBody)
        {
            var url = e.Request.Uri;
            var method = e.Request.Method;
            var isDocument = e.ResourceContext == CoreWebView2WebResourceContext.Document;
            using (new Footprint<Ambits.Browser>($", RequestUri={url}, RequestMethod={method}, RequestHeaders={headerString}, PostBody={sPostBody}"))
            {
                if (url != null && Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme.StartsWith("http"))
                {
                    var deferToken = e.GetDeferral();
                    try
                    {
                        WinInetHttpRequest winInetReq = new WinInetHttpRequest(uri, method);
                        winInetReq.Flags.Add(Native.InetRequestFlags.IF_MODIFIED_SINCE); // helps with getting from cache
                        winInetReq.Flags.Add(Native.InetRequestFlags.KEEP_CONNECTION); // helps with ADT hoist breakpoints (otherwise the created debuggable is killed quickly)
                        foreach (var header in e.Request.Headers)
                        {
                            winInetReq.Headers.Add(header.Key, header.Value);
                        }

                        if (method == "POST" && postBody != null)
                            winInetReq.PostBody = postBody;

                        WinInetHttpResponse winInetResponse = await winInetReq.SendAsync();

                        var statusCode = (int)winInetResponse.StatusCode;
                        var statusInfo = winInetResponse.Headers["Status"];
                        var statusCodeString = statusCode.ToString();
                        var statusString = statusInfo.IndexOf(statusCodeString) > 0 ? statusInfo.Substring(statusInfo.IndexOf(statusCodeString) + statusCodeString.Length).Trim() : "";
                        if (statusString.Length == 0) statusString = winInetResponse.StatusCode.ToString();
                        string winHeaderString = "";
                        bool isFirstHeader = true;
                        var encoding = "UTF-8";
                        var isXml = false;
                        foreach (var header in winInetResponse.Headers)
                        {
                            if (header.Key == "Status") // already included in statusCode/statusString param
                                continue;

                            foreach (var val in header.Value.Split('\n'))
                            {
                                if (isFirstHeader)
                                {
                                    isFirstHeader = false;
                                }
                                else
                                {
                                    winHeaderString += "\n";
                                }

                                if (header.Key.Equals("content-type", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    if (val.StartsWith("text/xml", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        isXml = true;
                                    }

                                    var charsetStart = val.IndexOf("charset=");
                                    if (charsetStart > 0)
                                    {
                                        encoding = val.Substring(charsetStart + "charset=".Length).Trim();
                                    }
                                }

                                winHeaderString += header.Key + ": " + (isXml && HideXmlWebResponses ? val.Replace("text/xml", "text/html", StringComparison.InvariantCultureIgnoreCase) : val);
                            }
                        }

                        if (winInetResponse.ContentStream.Length > 0)
                        {
                            if (isDocument)
                            {
                                var bytes = new byte[winInetResponse.ContentStream.Length];
                                winInetResponse.ContentStream.Seek(0, SeekOrigin.Begin);
                                winInetResponse.ContentStream.Read(bytes, 0, bytes.Length);
                                lastDocument = Encoding.GetEncoding(encoding)?.GetString(bytes);
                            }

                            winInetResponse.ContentStream.Seek(0, SeekOrigin.Begin);
                            
                            // WebView2 will load the source URL for plain xml web responses in an arbitrary goold (Chromium) 
                            // design, which results in downloading the response twice. As WebView2 doesn't support to request 
                            // the response with XHR (which always returns the plain source in v. 1.0.902.49) we need to replace
                            // text/xml web responses that also come in HTML format from the server with content type text/html. 
                            if (isXml && HideXmlWebResponses)
                            {
                                e.Response = CreateWebResponse(statusCode, statusString, winHeaderString, "");
                            }
                            else
                            {
                                e.Response = __environment.CreateWebResourceResponse(winInetResponse.ContentStream, statusCode, statusString, winHeaderString);
                            }
                        }

                        // redirects for example won't have a body
                        else
                        {
                            e.Response = CreateWebResponse(statusCode, statusString, winHeaderString, "");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log<Ambits.Browser>.LogException(ex, $"Performing Edge webrequest with WinInet '{url}'");
                    }

                    deferToken.Complete();
                }
            }
        }


        /// <summary>
        /// Handles clicks in the X-button at the top right corner of the window frame and invokes the Closing event.
        /// </summary>
        private void OnWindowCloseRequested(object sender, object e)
        {
            using (new Footprint<Ambits.Browser>())
            {
                // Postpone close request if found a pending download (user download)
                if (_pendingDownloads.Count > 0)
                {
                    Log<Ambits.Browser>.Verbose("Postponing close request after pending download completed.");
                    foreach (var download in _pendingDownloads)
                    {
                        download.Value.CloseWindowAfterDownload = true;
                    }

                    return;
                }
                Closing?.Invoke(this, new CancellableEventArgs());
            }
        }

        internal bool RequestWindowClose()
        {
            using (new Footprint<Ambits.Browser>())
            {
                // Ignore request if this if not a SapBrowser instance (i.e., if this is a WebBrowser controller)
                if (!IsSapSession && Opener == null)
                {
                    Log<Ambits.Browser>.Verbose("This is not a SapSession. Ignoring close request.");
                    return false;
                }

                OnWindowCloseRequested(null, null);
                return true;
            }
        }


        private void OnZoomFactorChanged(object sender, object e)
        {
            using (new Footprint<Ambits.Browser>())
            {
                _currentScreenCapture?.SetOutdated();
                OpticalZoom = (int)Math.Round(_edgeControl.ZoomFactor * 100);
            }
        }



        /////////////////


        public static void SetEnvironmentOptions(string browserExecutableFolder, bool isHttpSecurityCheckEnabled, string edgeUiLanguage, string downloadPath, bool askForFileLocationBeforeDownload, bool enablePasswordAutosave, bool enableAutofill, string[] notificationsWhitelist, string commandlineArgs, bool enableAutoExtensionExecution, string[] autoExecutionExtensions, string remoteDebuggingPort, bool ignoreCertificateErrors, bool showMiniMenuOnTextSelection, bool preventTextDrop, bool askWhatToDoBeforeDownload, bool alwaysOpenPdfsExternally, string customUseragentSegment, bool disableZoomControl, bool restoreFontsize, string trackingPreventionLevel, int delayQueuedCommandProcessing, bool enableBrowserExtensions, bool enableStatusTooltip, string profile)
        {
            using (new Footprint<Ambits.Browser>($"{nameof(browserExecutableFolder)}={browserExecutableFolder}, {nameof(isHttpSecurityCheckEnabled)}={isHttpSecurityCheckEnabled}, {nameof(edgeUiLanguage)}={edgeUiLanguage}, {nameof(downloadPath)}={downloadPath}, {nameof(askForFileLocationBeforeDownload)}={askForFileLocationBeforeDownload}, {nameof(notificationsWhitelist)}={notificationsWhitelist}, {nameof(enablePasswordAutosave)}={enablePasswordAutosave}, {nameof(enableAutofill)}={enableAutofill}, {nameof(commandlineArgs)}={commandlineArgs}, {nameof(enableAutoExtensionExecution)}={enableAutoExtensionExecution}, {nameof(autoExecutionExtensions)}={autoExecutionExtensions}, {nameof(remoteDebuggingPort)}={remoteDebuggingPort}, {nameof(ignoreCertificateErrors)}={ignoreCertificateErrors}, {nameof(showMiniMenuOnTextSelection)}={showMiniMenuOnTextSelection}, {nameof(preventTextDrop)}={preventTextDrop}, {nameof(askWhatToDoBeforeDownload)}={askWhatToDoBeforeDownload}, {nameof(alwaysOpenPdfsExternally)}={alwaysOpenPdfsExternally}, {nameof(customUseragentSegment)}={customUseragentSegment}, {nameof(disableZoomControl)}={disableZoomControl}, {nameof(restoreFontsize)}={restoreFontsize}, {nameof(trackingPreventionLevel)}={trackingPreventionLevel}, {nameof(delayQueuedCommandProcessing)}={delayQueuedCommandProcessing}, {nameof(enableBrowserExtensions)}={enableBrowserExtensions}, {nameof(enableStatusTooltip)}={enableStatusTooltip}, {nameof(profile)}={profile}"))
            {
                __browserExecutableFolder = browserExecutableFolder;
                __isHttpSecurityCheckEnabled = isHttpSecurityCheckEnabled;
                __edgeUiLanguage = edgeUiLanguage;
                __askForFileLocationBeforeDownload = askForFileLocationBeforeDownload;
                __notificationsWhitelist = notificationsWhitelist;
                __commandlineArgs = commandlineArgs;
                __enableAutoExtensionExecution = enableAutoExtensionExecution;
                __autoExecutionExtensions = autoExecutionExtensions;
                __enablePasswordAutosave = enablePasswordAutosave;
                __enableAutofill = enableAutofill;
                __ignoreCertificateErrors = ignoreCertificateErrors;
                __showMiniMenuOnTextSelection = showMiniMenuOnTextSelection;
                __preventTextDrop = preventTextDrop;
                __chooseOpenOrSaveBeforeDownload = askWhatToDoBeforeDownload;
                __alwaysOpenPdfsExternally = alwaysOpenPdfsExternally;
                __customUseragentSegment = customUseragentSegment;
                __disableZoomControl = disableZoomControl;
                __restoreFontsize = restoreFontsize;
                __delayQueuedCommandProcessing = delayQueuedCommandProcessing;
                __enableStatusTooltip = enableStatusTooltip;

                if (!downloadPath.IsSet())
                {
                    try
                    {
                        // New In NWBC-1383: Resolve User download folder (Environment.SpecialFolder.UserProfile) explicitely
                        // because under certain circumstances (invalidated user token) the runtime returns the Public folder instead ("C:\Users\Public\Downloads")
                        // which results in "Access denied" exceptions on application startup.
                        if (Native.SHGetKnownFolderPath(Native.KnownFolder.Downloads, 0, IntPtr.Zero, out var pDownloadPath) == 0)
                        {
                            downloadPath = Marshal.PtrToStringUni(pDownloadPath);
                            Log<Ambits.Browser>.Verbose($"Resolved empty default download folder to {downloadPath}");
                            Marshal.FreeCoTaskMem(pDownloadPath); // don't forget this!
                        }
                    }
                    catch (Exception ex)
                    {
                        Log<Ambits.Browser>.LogException(ex, $"Exception when trying to retrieve default download path via Win32 API");
                    }
                }

                __downloadPath = downloadPath;

                // Tracking prevention level caption from WebView2 PublicAPI (Edge Browser)
                if (trackingPreventionLevel.IsSet())
                {
                    var found = false;
                    foreach (var enumValue in Enum.GetNames(typeof(CoreWebView2TrackingPreventionLevel)))
                    {
                        if (enumValue.Equals(trackingPreventionLevel.Trim(), StringComparison.InvariantCultureIgnoreCase))
                        {
                            __trackingPreventionLevel = (CoreWebView2TrackingPreventionLevel)Enum.Parse(typeof(CoreWebView2TrackingPreventionLevel), enumValue);
                            found = true;
                            break;
                        }
                    }

                    // Fall back to default value ("Balanced") if the parameter is invalid
                    if (!found)
                    {
                        __trackingPreventionLevel = CoreWebView2TrackingPreventionLevel.Balanced;
                        Log<Ambits.Browser>.Warn($"Invalid tracking prevention level '{trackingPreventionLevel}', applying default level 'Balanced'");
                    }
                }

                __enableBrowserExtensions = enableBrowserExtensions;
                __profile = profile;

                if (remoteDebuggingPort.IsSet())
                    int.TryParse(remoteDebuggingPort, out __remoteDebuggingPort);
            }
        }

        public static void UpdateEnvironmentOptions(string downloadPath, bool askForFileLocationBeforeDownload,
            bool enablePasswordAutosave, bool enableAutofill, bool askWhatToDoBeforeDownload)
        {
            if (!downloadPath.IsSet())
            {
                try
                {
                    // New In NWBC-1383: Resolve User download folder (Environment.SpecialFolder.UserProfile) explicitely
                    // because under certain circumstances (invalidated user token) the runtime returns the Public folder instead ("C:\Users\Public\Downloads")
                    // which results in "Access denied" exceptions on application startup.
                    if (Native.SHGetKnownFolderPath(Native.KnownFolder.Downloads, 0, IntPtr.Zero, out var pDownloadPath) == 0)
                    {
                        downloadPath = Marshal.PtrToStringUni(pDownloadPath);
                        Log<Ambits.Browser>.Verbose($"Resolved empty default download folder to {downloadPath}");
                        Marshal.FreeCoTaskMem(pDownloadPath); // don't forget this!
                    }
                }
                catch (Exception ex)
                {
                    Log<Ambits.Browser>.LogException(ex, $"Exception when trying to retrieve default download path via Win32 API");
                }
            }

            if (__downloadPath != downloadPath)
            {
                __downloadPath = downloadPath;

                var firstInstance = OpenEdgeInstances.Count > 0 ? OpenEdgeInstances.First() : null;
                firstInstance?.ApplyDefaultDownloadPath();
            }

            __askForFileLocationBeforeDownload = askForFileLocationBeforeDownload;
            __enablePasswordAutosave = enablePasswordAutosave;
            __enableAutofill = enableAutofill;
            __chooseOpenOrSaveBeforeDownload = askWhatToDoBeforeDownload;

            try
            {
                foreach (var ewb in OpenEdgeInstances)
                {
                    var settings = ewb._edgeControl?.CoreWebView2?.Settings;
                    if (settings != null)
                    {
                        settings.IsPasswordAutosaveEnabled = __enablePasswordAutosave;
                        settings.IsGeneralAutofillEnabled = __enableAutofill;
                    }
                }
            }
            catch (Exception ex)
            {
                Log<Ambits.Browser>.LogException(ex, $"{nameof(UpdateEnvironmentOptions)}: {nameof(CoreWebView2Settings.IsPasswordAutosaveEnabled)}/{nameof(CoreWebView2Settings.IsGeneralAutofillEnabled)}");
            }
        }

        private void SendCommandToMessageDispatcher(string extensionId, string command)
        {
            if (!__messageDispatcherExtId.IsSet())
            {
                var extIdFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"SAP\NWBC\EdgeExtensions\NwbcMessageDispatcher\nwbc_extension_id");
                try
                {
                    if (File.Exists(extIdFile))
                    {
                        __messageDispatcherExtId = File.ReadAllText(extIdFile);
                    }
                }
                catch (Exception ex)
                {
                    Log<Ambits.Browser>.LogException(ex, $"Reading NwbcMessageDispatcher Extension ID from file {extIdFile}");
                }

            }

            if (!__messageDispatcherExtId.IsSet())
            {
                Log<Ambits.Browser>.Warn($"NwbcMessageDispatcher extension id wasn't resolved yet. Cannot trigger extension action.");
                return;
            }

            ExecuteScript($"chrome.runtime.sendMessage(\"{__messageDispatcherExtId}\", {{NwbcCommand:\"{command}\", ExtId: {JsonSerializer.Serialize(extensionId ?? "")}, TabUrl: window.top.location.href}})");
        }

        /// <summary>
        /// Sotware button 'Open Extensions' and/or keyboard shortcut 'Ctrl+Shift+X' triggered a message via __messageDispatcherExtId
        /// </summary>
        /// <param name="extensionId"></param>
        public void TriggerExtensionAction(string extensionId)
        {
            using (new Footprint<Ambits.Browser>($", ExtensionId={extensionId}"))
            {
                SendCommandToMessageDispatcher(extensionId, "ACTION");
            }
        }


        /// <summary>
        /// User triggered browser extension via context-menu item. Resolves the extensionId from the given URL referer and executes the OPEN_EXTENSION_PAGE command.
        /// </summary>
        /// <param name="url">URL referer indicating the browser extension that has been called</param>
        private void RedirectToExtensionPage(string url)
        {
            using (new Footprint<Ambits.Browser>($", Url={url}"))
            {
                if (url.StartsWith(EXTENSION_LAUNCH_URL_PREFIX))
                {
                    var extensionId = url.Substring(EXTENSION_LAUNCH_URL_PREFIX.Length);
                    var index = extensionId.IndexOf('/');
                    if (index > 0)
                    {

                        // return valid window.open response to web-content running in the browser and open the the browser extension page ...
                        extensionId = extensionId.Substring(0, index);
                        SendCommandToMessageDispatcher(extensionId, "OPEN_EXTENSION_PAGE");
                    }
                }
            }
        }

        public async Task CaptureScreen()
        {
            using (new Footprint<Ambits.Browser>())
            {
                await _creatingEdgeControl;
                if (_disposed || _crashed)
                    return;

                _currentScreenCapture = new ScreenCapture(_hostControl.Width, _hostControl.Height);

                try
                {
                    await _edgeControl?.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, _currentScreenCapture.ImageData);
                    
                    _currentScreenCapture.Completed = true;
                    _lastSuccessfulScreenCapture?.Dispose();
                    _lastSuccessfulScreenCapture = _currentScreenCapture;
                }
                catch (Exception ex)
                {
                    Log<Ambits.Browser>.Verbose($"Screen capture failed after" + (DateTime.Now - _currentScreenCapture.Started).TotalSeconds + " seconds. Reason: ", ex.Message);
                    _currentScreenCapture.Failed = true;
                }

                _currentScreenCapture.Ended = DateTime.Now;
            }
        }

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        // Waits until all open dialogs/popups of the Edge browser instance are closed
        // Used as per NWBC-1456 so, that no further application calls are blocked by the Edge (Login-)Popup
        // It should be sufficient to wait until the UI Thread if the Browser Instance is idle (rather than actively monitoring Popup Windows until they are closed)
        public async Task WaitUntilPopupsAreClosed()
        {
            await _creatingEdgeControl;
            if (__enablePasswordAutosave && !_disposed && _edgeControl?.CoreWebView2 != null)
            {
                var process = Process.GetProcessById((int)_edgeControl.CoreWebView2.BrowserProcessId);
                bool containsOpenPopups = true;

                while (!process?.HasExited == true && containsOpenPopups)
                {
                    await Task.Delay(500);

                    containsOpenPopups = false;
                    foreach (ProcessThread thread in process.Threads)
                    {
                        Native.EnumThreadWindows((uint)thread.Id, (hWnd, lParam) =>
                        {
                            if (IsWindowVisible(hWnd) && Native.GetWindow(hWnd, GetWindowCmd.GW_OWNER) != IntPtr.Zero)
                            {
                                containsOpenPopups = true;
                                return false;
                            }
                            return true;
                        }, IntPtr.Zero);
                    }
                }
            }
        }

    }
}
