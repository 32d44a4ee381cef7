using com.sap.nw.nwbc.model;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using System.Net;
using System.Linq;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.model.api.windowexternal;
using UserControl = System.Windows.Controls.UserControl;
using Browser = com.sap.nw.nwbc.util.trace.ambit.Ambits.Browser;
#pragma warning disable CS1998 // Async method lacks 'await' operators and will run synchronously
#pragma warning disable 0618

namespace com.sap.nw.nwbc.browser.edge
{
    using com.sap.nw.nwbc.util.trace;
    using com.sap.nw.nwbc.util.trace.ambit;
    using com.sap.nw.nwbc.util.win32;
    using System.Web.UI.WebControls;
    using HorizontalAlignment = System.Windows.HorizontalAlignment;
    using VerticalAlignment = System.Windows.VerticalAlignment;
    using System.Text.Json;
    using System.Threading;
    using Keys = System.Windows.Input.Key;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// Implements for the Edge Browser.
    /// </summary>
    public partial class EdgeBrowserCtrl : SapBrowser,
        com.sap.nw.nwbc.util.cookiestore.ICookieProvider,
        IRemoteInputGestureTransmitter,
        IScreenCaptureProvider,
        ICrossBrowserSupport,
        IWebBrowserCtrl,
        IControlWrapper,
        System.ComponentModel.INotifyPropertyChanged,
        ISearchUiHandler,
        IWebResponseCapturer,
        IDownloadItemHandler,
        ISaveDialogRequester,
        IVisibilityRequester,
        IImageIconProvider,
        IPermissionRequester,
        IJavascriptDialogRequester,
        ISupportsExtensions,
        IHistoryAccess
    {
        // If set to true all pdfs opened by a hyperlink will always be opened in external pdf viewer instead of the embedded one.
        private static bool __alwaysOpenPdfsExternally = false;

        // If enabled, when a download completes a save dialog will be shown. If the user canceles the save dialog the file will be deleted.
        private static bool __askForFileLocationBeforeDownload = false;
        // If enabled a user will be ask, to select in a dialog, if a downloaded file should be opened or saved after downloading.
        private static bool __chooseOpenOrSaveBeforeDownload = false;
        // This variable stores the current instance number that will be used as a suffix for the temp download path.
        private static int __currentInstance = 1; // start with 1 so that tempDownloadPathSuffix is not "0". "0" would create issues downloading files with another ie instance open. Just making sure.
        // This variable contains all specifications made in nwbc.properties regarding the customUserAgentSegment parameter.
        private static string __customUseragentSegment = "";
        // This variable changes if the dedicated isDefaultDownloadPath property is changed. It holds the path where the user usually wants to save files.
        private static string __downloadPath = null;
        // If enabled, the zoom controls of the Edge Browser control are hidden and its possible to change the zoom factor using ctrl && + or ctrl && -.
        private static bool __disableZoomControl = false;
        // If enabled, the functionality which saves passwords from the Webview to the Windows password manager is disabled.
        private static bool __enablePasswordAutosave = false;
        // If enabled, the functionality which saves fields from the Webview for autofill is enabled.
        private static bool __enableAutofill = true;
        // If enabled, the Webview extensions support will be enabled.
        private static bool __enableBrowserExtensions = false;
        private static string __browserVersion = null;
        // The name of the profile to be loaded by the WebView2. Currently hardcoded.
        private static string __profile = "nwbc";
        private static Dispatcher __dispatcher = null;
        // This variable stores the path to the temporary download location. Default value is the profile folder.
        private static string __tempDownloadPath = null;
        // This variable stores the last time a download was manually initiated by the user.
        private static DateTime? __lastManualDownloadTime = DateTime.Now;
        // value of the remote debugging port to use
        private static int __remoteDebuggingPort = 0;
        // If enabled, the selection box will be shown when the user selects a text.
        private static bool __showMiniMenuOnTextSelection = true;
        // If enabled, the user is not able to select and drag text from a website (Edge Browser Control) to other applications
        private static bool __preventTextDrop = false;
        // If enabled, the font size of the Edge Browser control is restored to 100% on a call of Refresh(bool completely).
        private static bool __restoreFontsize = false;
        // If enabled, the highlighted link is displayed as status tooltip of the Browser control.
        private static bool __enableStatusTooltip = false;
        // Level of tracking blocking.
        private static CoreWebView2TrackingPreventionLevel __trackingPreventionLevel = CoreWebView2TrackingPreventionLevel.Balanced;
        // Contains instances that are currently screen capturing.
        private static HashSet<EdgeBrowserCtrl> __screenCapturingInstances = new HashSet<EdgeBrowserCtrl>();
        // If > 0, this parameter is used for controlling the timer for processing of queues commands.
        private static int __delayQueuedCommandProcessing = 0;
        // If enabled, a blacklist for downloading files is used.
        private static bool __isHttpSecurityCheckEnabled = false;
        // Trackes the loss of session cookies (enabled by finalizer).
        private static bool __sessionCookiesLost = false;
        // If enabled, the Edge Browser control will ignore certificate errors.
        private static bool __ignoreCertificateErrors = false;
        // This variable is used to track the number of downloads and for assigning a unique ID to every download. Starting with 1 for Firefox compatibility
        private static int __nextDownloadId = 1;

        private static bool __invalidDefaultDownloadPath = false;
        private static bool __SyncBrowserExtensionsPending = false;

        public static HashSet<EdgeBrowserCtrl> OpenEdgeInstances = new HashSet<EdgeBrowserCtrl>();

        private void SetupScreenCaptureTimer()
        {
            // Only one shared timer is created, and only once the dispatcher is known and at least
            // one instance is capturing.
            if (__screenCapturingInstances.Count > 0 && __screenCaptureTimer is null && __dispatcher != null)
            {
                // Ticks every second on the shared dispatcher and refreshes each capturing
                // instance.
                __screenCaptureTimer = new DispatcherTimer(
                    TimeSpan.FromSeconds(1),
                    DispatcherPriority.Normal,
                    (sender, args) =>
                    {
                        foreach (var ec in __screenCapturingInstances)
                        {
                            ec.RefreshScreenCapture();
                        }
                    },
                    __dispatcher
                );
                __screenCaptureTimer.Start();
            }
        }

        private void RefreshScreenCapture()
        {
            // Capture starts only after the first navigation has completed.
            if (FirstNavigation.IsCompleted && FirstNavigation.IsCompleted)
            {
                // Starts a new capture when none exists, or when the last one has finished and
                // either failed, is outdated or ended more than 5 seconds ago. A capture still
                // running is never restarted.
                if (_currentScreenCapture is null || (_currentScreenCapture.Finished && (_currentScreenCapture.Failed || (_currentScreenCapture.IsOutdated == true) || ((DateTime.Now - _currentScreenCapture.Ended) > TimeSpan.FromSeconds(5)))))
                {
                    CaptureScreen();
                }
            }
        }

        [DllImport("browserutil.dll", EntryPoint = "InvokeIDispatchMember", SetLastError = true)]
        public static extern int InvokeIDispatchMember(
            [In, MarshalAs(UnmanagedType.Interface)] object dispObject,
            [In, MarshalAs(UnmanagedType.LPWStr)] string member,
            [In] int flags,
            [In] object args,
            [Out, MarshalAs(UnmanagedType.Struct)] out object result);

        /// <summary>
        /// Wraps the native call so any nonzero HRESULT is raised as an exception instead of being
        /// returned.
        /// </summary>
        private static object InvokeIDispatchMember(object dispObject, string member, int flags, object args)
        {
            object result;
            int hr = InvokeIDispatchMember(dispObject, member, flags, args, out result);
            if (hr != 0)
            {
                Marshal.ThrowExceptionForHR(hr);
            }

            return result;
        }

        public override void Dispose()
        {
            if (!_disposed)
            {
                using (new Footprint<Browser>())
                {
                    // A crashed control is not touched; hiding a live one may throw, and such
                    // failures are ignored so disposal can carry on.
                    if (!_crashed && _edgeControl != null)
                    {
                        try
                        {
                            _edgeControl.IsVisible = false;
                        }
                        catch (Exception)
                        {
                        }
                    }

                    Canvas = null;

                    // Page event handlers are detached before the control is closed.
                    UnregisterEvents();

                    if (_external != null)
                    {
                        // The event is removed through the concrete type that it was added on.
                        if (_external is EmptyWindowExternal)
                        {
                            (_external as EmptyWindowExternal).ScriptObjectAvailable -= OnWindowExternalScriptObjectAvailable;
                        }
                        else if (_external is IWindowExternal)
                        {
                            (_external as IWindowExternal).ScriptObjectAvailable -= OnWindowExternalScriptObjectAvailable;
                        }
                        _external = null;
                    }

                    // stop screen capturing
                    EnableScreenCapturing(false);

                    try
                    {
                        _edgeControl?.Close();
                    }
                    catch (Exception)
                    {
                    }
                    _windowServices?.Dispose();

                    foreach (EdgeWindowServices frameWindowServices in _frameWindowServices.Values)
                    {
                        frameWindowServices.Dispose();
                    }

                    _frameWindowServices.Clear();

                    // Removing the last open instance marks session cookies as lost, since no
                    // control is left to hold the cookie store.
                    OpenEdgeInstances.Remove(this);

                    if (OpenEdgeInstances.Count == 0)
                        __sessionCookiesLost = true;

                    // Set before the remaining steps, so a second Dispose call does nothing.
                    _disposed = true;
                    _edgeControl = null;

                    IconImageRepository.Instance.UnregisterImageIconProvider(this);

                    _statusTooltip?.Close();
                    _statusTooltip?.Dispose();
                    _statusTooltip = null;
                }
            }
        }

        public void DisposeRemoteInstance()
        {
        }

        public override IJavascriptResponse
            EvaluateScript(string name, object[] parameters)
        {
            using (new Footprint<Browser>())
            {
                // Fire-and-forget. The result returned here is always success with a null value,
                // whatever the script returns.
                var t = EvaluateScriptAsync(name, parameters);

                return new JavascriptResponse(true, null);
            }
        }

        public override async Task<IJavascriptResponse>
            EvaluateScriptAsync(string name, object[] parameters)
        {
            using (new Footprint<Browser>())
            {
                String script = "";
                // A named function call is built as name(arg1, arg2) with each argument serialized
                // to JSON. For example name "f" with {"x", 2} becomes f("x", 2).
                if (name != null && name.Length > 0 && name != "eval")
                {
                    script += name + "(";
                    var first = true;
                    if (parameters != null)
                    {
                        foreach (var param in parameters)
                        {
                            if (!first)
                            {
                                script += ", ";
                            }

                            if (param is string)
                            {
                                script += new JavaScriptSerializer().Serialize(param);
                            } 
                            else
                            {
                                // This serialization seems dopey, but when you let it substitute parameters like "arg0", "arg1",
                                // it does add missing quotes, which we need for inputting strings.
                                String replacedParam = new JavaScriptSerializer().Serialize(param);
                                script += replacedParam;
                            }
                            first = false;
                        }
                    }
                    script += ")";
                }
                else if (parameters.Length == 1)
                {
                    script += parameters[0]?.ToString();
                }

                if (script.Length > 0)
                {
                    return await SubmitScript(script);
                }

                // Also reached when parameters has a length other than 1 and no function name is
                // given.
                return new JavascriptResponse(false, "Invalid parameters.");
            }
        }

        public override void ExecuteScript(string script)
        {
            using (new Footprint<Browser>())
            {
                var t = SubmitScript(script);
            }
        }

        /// <summary>
        /// Searches for an specific text in the displayed text. 
        /// Does not work as the Activex only FindText method is deprecated in the current implementation.
        /// </summary>
        public override void Find(string searchText, List<MatchOptions> matchOptions, bool forward, bool findNext)
        {
        }

        /// <summary>
        /// Returns the HTML code of the current displayed HTML page. Only works for pages directly loaded into the browser (not in iframes)
        /// </summary>
        public override async Task<string> GetDocumentTextAsync()
        {
            using (new Footprint<Browser>())
            {
                // if the WebBrowser2 is used for connecting to the URL of the WebGUI,
                // the lastDocument is a local variable containing the last html document that had
                // been received. The WebGUI is sending mini pages with JavaScript
                // commands for defining if the next HTML page is a delta page, so the HTML
                // is not the complete one
                // that can be removed, if only the standard navigation mechanism is used
                if (UseWinInetForWebRequests && lastDocument != null)
                {
                    return lastDocument;
                }

                await _creatingEdgeControl;

                string documentText = "";

                if (_edgeControl?.CoreWebView2 != null)
                {
                    using (new Footprint<Browser>($"{nameof(GetDocumentTextAsync)} part 1: get document"))
                    {
                        try
                        {
                            // This call actually returns the whole DOM which is much more than you'd originally expect in the case of the plain GetDocument (depth = 1)
                            var response = await _edgeControl.CoreWebView2.CallDevToolsProtocolMethodAsync("DOM.getDocument", "{ \"depth\": -1 }");

                            var documentDictionary = new JavaScriptSerializer().DeserializeObject(response) as Dictionary<string, object>;
                            if (documentDictionary != null && documentDictionary.ContainsKey("root"))
                            {
                                var rootDictionary = documentDictionary["root"] as Dictionary<string, object>;
                                if (rootDictionary != null && rootDictionary.ContainsKey("nodeId"))
                                {
                                    var nodeId = rootDictionary["nodeId"];
                                    // Checked again because the control may have been disposed
                                    // during the await.
                                    if (_edgeControl?.CoreWebView2 != null)
                                    {
                                        using (new Footprint<Browser>($"{nameof(GetDocumentTextAsync)} part 2: get document text"))
                                        {
                                            var resultOuterData = await _edgeControl.CoreWebView2.CallDevToolsProtocolMethodAsync("DOM.getOuterHTML", "{ \"nodeId\": " + (nodeId?.ToString()) + " }");

                                            var resultOuterDictionary = new JavaScriptSerializer().DeserializeObject(resultOuterData) as Dictionary<string, object>;
                                            if (resultOuterDictionary != null && resultOuterDictionary.ContainsKey("outerHTML"))
                                            {
                                                documentText = resultOuterDictionary["outerHTML"] as string ?? "";
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log<Browser>.LogException(ex, $"{nameof(GetDocumentTextAsync)}()");
                        }
                    }

                }
                // Returns an empty string if the control is missing or any DevTools step fails.
                return documentText;
            }
        }

        /// <summary>
        /// Asynchronously executes a given method for a given JavaScript object contained (referenced) in a HTML of the current page  loaded in the EdgeBrowser control.
        /// </summary>
        public override async Task<IJavascriptResponse>
            InvokeJsObjectMethodAsync
            (
                object jsObject,
                string member,
                object[] methodParams
            )
        {
            using (new Footprint<Browser>($", {nameof(jsObject)} = {jsObject}, {nameof(member)} ={member}"))
            {
                await _creatingEdgeControl;

                // Collects every window-services object, at top level, per frame and nested in
                // frames, that has both invokers. Any that lacks one is skipped and logged.
                List<EdgeWindowServices> remainingWindowServices = [];

                if (_windowServices.MethodInvoker != null && _windowServices.GetPropertyInvoker != null)
                {
                    remainingWindowServices.Add(_windowServices);
                } 
                else
                {
                    Log.Verbose("_windowServices lacks MethodInvoker/GetPropertyInvoker. Skipping for invoke.");
                }
                foreach (var frameWindowServices in _frameWindowServices)
                {
                    if (frameWindowServices.Value.GetPropertyInvoker != null && frameWindowServices.Value.MethodInvoker != null)
                    {
                        remainingWindowServices.Add(frameWindowServices.Value);
                    }
                    else 
                    {
                        Log.Verbose($"WindowServices for frame id {frameWindowServices.Key} lacks MethodInvoker/GetPropertyInvoker. Skipping for invoke.");
                    }

                    foreach (var nestedWindowServices in frameWindowServices.Value.NestedWindowServices)
                    {
                        if (nestedWindowServices.Value.GetPropertyInvoker != null && nestedWindowServices.Value.MethodInvoker != null)
                        {
                            remainingWindowServices.Add(nestedWindowServices.Value);
                        }
                        else
                        {
                            Log.Verbose($"Nested WindowServices for frame id {frameWindowServices.Key}_{nestedWindowServices.Key} lacks MethodInvoker/GetPropertyInvoker. Skipping for invoke.");
                        }
                    }
                }

                return await InvokeJsObjectMethodAsync(jsObject, member, methodParams, remainingWindowServices);
            }
        }

        /// <summary>
        /// Same dispatch logic as the synchronous InvokeJsObjectMethod. The gathered
        /// window-services list is accepted but not read here.
        /// </summary>
        public async Task<IJavascriptResponse> InvokeJsObjectMethodAsyncInternal(
                object jsObject,
                string member,
                object[] methodParams,
                List<EdgeWindowServices> remainingWindowServices)
        {
            if (jsObject != null)
            {
                int flags = 1; // DISPATCH_METHOD

                if (methodParams == null)
                {
                    methodParams = new object[0];
                }

                // An unset name becomes null so the native call gets no member name.
                if (!member.IsSet())
                {
                    member = null;
                }

                // the ActiveX host expects or sets properties only as two methods which get either get_ or set_ as prefixes on the function name
                // so the "real" member will be extracted here.
                if (member != null)
                {
                    // A "get_" or "set_" prefix is removed and turned into the matching dispatch
                    // flag. For example "get_Title" becomes member "Title" with flag 2, while any
                    // other name keeps flag 1.
                    if (member.StartsWith("get_"))
                    {
                        flags = 2; // DISPATCH_PROPERTYGET
                        member = member.Substring("get_".Length);
                    }
                    else if (member.StartsWith("set_"))
                    {
                        flags = 4; // DISPATCH_PROPERTYSET
                        member = member.Substring("set_".Length);
                    }
                }

                try
                {
                    object result;

                    // Stupid... There's no NET call for this?
                    object[] args = new object[methodParams.Length];

                    // Javascript arguments need to be pushed in array in reverse order before calling native method
                    for (int i = 0; i < methodParams.Length; i++)
                    {
                        // Arguments are stored last-first, so methodParams {a, b, c} becomes args
                        // {c, b, a} before the native call.
                        args[(args.Length - 1) - i] = methodParams[i];
                    }

                    result = InvokeIDispatchMember(jsObject, member, flags, args);

                    return new JavascriptResponse(true, result);
                }
                catch (COMException cex)
                {
                    /// Specifies that there was an application call using IDispatch that was rejected as busy.
                    /// This happens in case of having sync mode being enabled in the other direction (throwing a dialog or doing other COM calls) 
                    /// so we need to retry it of course because otherwise we would miss events, so we just post into this biatch.
                    /// We need to switch to our main dispatcher, not the native one, because otherwise the WebView2 control
                    /// will crash with an access violation!
                    if (cex.HResult == unchecked((int)0x8007046B))
                    {
                        Log<Browser>.Verbose($"Webview is in COM call. Postponing {nameof(InvokeJsObjectMethod)}.");

                        __dispatcher?.BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                // The retry passes the arguments reversed, as the first attempt
                                // does. Its result is dropped, and the caller has already received
                                // success with a null value.
                                InvokeIDispatchMember(jsObject, member, flags, methodParams.Reverse().ToArray());
                            }
                            catch (Exception ex)
                            {
                                Log<Browser>.LogException(ex, $"{nameof(InvokeJsObjectMethod)} (BeginInvoke on UI thread)");
                            }
                        }));
                        // Success with a null value is returned right away, before the posted
                        // retry has run.
                        return new JavascriptResponse(true, null);
                    } 
                    else
                    {
                        Log<Browser>.LogException(cex, nameof(InvokeJsObjectMethod));
                        return new JavascriptResponse(false, cex.Message);
                    }
                }
                catch (Exception ex)
                {
                    Log<Browser>.LogException(ex, nameof(InvokeJsObjectMethod));
                    return new JavascriptResponse(false, ex.Message);
                }
            }
            else
            {
                // A null jsObject gives a null response rather than a failed one, so callers must
                // check for null.
                return null;
            }
        }
        
        public override IJavascriptResponse
            InvokeJsObjectMethod
                (
                object jsObject,
                string member,
                object[] methodParams
                )
        {
            if (jsObject != null)
            {
                int flags = 1; // DISPATCH_METHOD

                if (methodParams == null)
                {
                    methodParams = new object[0];
                }

                if (!member.IsSet())
                {
                    member = null;
                }

                // the ActiveX host expects or sets properties only as two methods which get either get_ or set_ as prefixes on the function name
                // so the "real" member will be extracted here.
                if (member != null)
                {
                    if (member.StartsWith("get_"))
                    {
                        flags = 2; // DISPATCH_PROPERTYGET
                        member = member.Substring("get_".Length);
                    }
                    else if (member.StartsWith("set_"))
                    {
                        flags = 4; // DISPATCH_PROPERTYSET
                        member = member.Substring("set_".Length);
                    }
                }

                try
                {
                    object result;

                    // Stupid... There's no NET call for this?
                    object[] args = new object[methodParams.Length];

                    // Javascript arguments need to be pushed in array in reverse order before calling native method
                    for (int i = 0; i < methodParams.Length; i++)
                    {
                        args[(args.Length - 1) - i] = methodParams[i];
                    }

                    result = InvokeIDispatchMember(jsObject, member, flags, args);

                    return new JavascriptResponse(true, result);
                }
                catch (COMException cex)
                {
                    /// Specifies that there was an application call using IDispatch that was rejected as busy.
                    /// This happens in case of having sync mode being enabled in the other direction (throwing a dialog or doing other COM calls) 
                    /// so we need to retry it of course because otherwise we would miss events, so we just post into this biatch.
                    /// We need to switch to our main dispatcher, not the native one, because otherwise the WebView2 control
                    /// will crash with an access violation!
                    if (cex.HResult == unchecked((int)0x8007046B))
                    {
                        Log<Browser>.Verbose("Webview is in COM call. Postponing InvokeJsObjectMethod.");

                        __dispatcher?.BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                InvokeIDispatchMember(jsObject, member, flags, methodParams.Reverse().ToArray());
                            }
                            catch (Exception ex)
                            {
                                Log<Browser>.LogException(ex, $"{nameof(InvokeJsObjectMethod)} (BeginInvoke on UI thread)");
                            }
                        }));
                        return new JavascriptResponse(true, null);
                    }
                    else
                    {
                        Log<Browser>.LogException(cex, nameof(InvokeJsObjectMethod));
                        return new JavascriptResponse(false, cex.Message);
                    }
                }
                catch (Exception ex)
                {
                    Log<Browser>.LogException(ex, nameof(InvokeJsObjectMethod));
                    return new JavascriptResponse(false, ex.Message);
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Loads a HTML document into the URL space of the Browser control.
        /// <see cref="Browser.Navigate(string urlString)"/>
        /// </summary>
        public override void Navigate(string urlString)
        {
            using (new Footprint<Browser>($", Url={urlString}"))
            {
                NavigateData navigateData = new NavigateData()
                {
                    Url = urlString
                };

                Navigate(navigateData);
            }
        }

        /// <summary>
        /// Loads a HTML document into the URL space of the Browser control.
        /// <see cref="Browser.Navigate(string urlString)"/>
        /// </summary>
        public override async void Navigate(INavigateData navData)
        {
            await
                StartOperation
                (
                    (tcs) =>
                    {
                        using (new Footprint<Browser>($", {nameof(navData)}={navData}"))
                        {
                            // Events are unregistered only when no window.external is set.
                            if (_external == null)
                            {
                                UnregisterEvents();
                            }

                            string addHeader = null;

                            if (navData.AdditionalHeaders != null)
                            {
                                foreach (var header in navData.AdditionalHeaders)
                                {
                                    addHeader += header.Name + ": " + header.Value + "\r\n";
                                }
                            }

                            // When navigating to local HTMLs providing a JS API, we need to disable the SW so the WebView doesn't use its cache.
                            // This is also partially why NWBC is unable to open two 'instances' of the same UR.
                            if (navData.Url.StartsWith("file://") && (_edgeControl?.CoreWebView2?.Settings is not null && _edgeControl.CoreWebView2.Settings.IsPasswordAutosaveEnabled))
                            {
                                _edgeControl.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
                            }

                            // if we wait for the control being created the browser history menu doesn't work -> Button "Back" not enabled
                            // so we open and explicitely update the cookie store now. Note that it is not guaranteed that the store is complete
                            // yet, so session cookies of the current site might be missing!
                            InternalUpdateCookiesAsync(true).Wait();

                            try
                            {
                                /// <see cref="https://bugs.chromium.org/p/chromium/issues/detail?id=1017446"/>
                                /// For some reason, 'persist' is not accepted as a parameter.
                                for (int i = 0; i < 3; i++)
                                {
                                    int charIdx = navData.Url.IndexOf("\0");
                                    if (charIdx > -1)
                                    {
                                        navData.Url = navData.Url.Substring(0, charIdx);
                                    }
                                }

                                navData.Url = UrlFilter.ResolveUrlShortcuts(new Uri(navData.Url)).OriginalString;

                                Log<Browser>.Hint($"Going to open url: {navData.Url}");

                                if (navData.PostData?.Length > 0 || navData.Headers.Count > 0)
                                    NavigateExtendedAsync(navData);
                                else
                                    _edgeControl?.CoreWebView2?.Navigate(navData.Url);

                            }
                            catch (Exception ex)
                            {
                                Log<Browser>.Error($"Got Exception while executing navigation for {Url}. Exception: {ex}");
                                // Only failure completes the operation here. A successful
                                // navigation leaves tcs to be completed somewhere else.
                                tcs.SetResult(false);
                            }

                            ButtonTimerEvent -= OnButtonTimer;
                        }
                    },
                    false
                );
        }

        public void NavigateToHistoryEntry(IHistoryEntry entry)
        {
            using (new Footprint<Browser>($", HistoryEntry.Id = {entry?.Id}, HistoryEntry.Url = {entry?.Url}, HistoryEntry.Title = {entry?.Title}"))
            {
                if (entry is not null && !_disposed)
                {
                    try
                    {
                        // Fire-and-forget. The try block catches only exceptions thrown
                        // synchronously, not a failure of the asynchronous call.
                        _edgeControl?.CoreWebView2?.CallDevToolsProtocolMethodAsync("Page.navigateToHistoryEntry", "{ \"entryId\": " + entry.Id.ToString() + " }");
                    }
                    catch (Exception ex)
                    {
                        Log<Browser>.LogException(ex, $"{nameof(CoreWebView2.CallDevToolsProtocolMethodAsync)}: Page.navigateToHistoryEntry({entry.Id})");
                    }
                }
            }
        }

        /// <summary>
        /// Reloads the current document in the Browser control.<br /><br />
        /// If <i>completely</i> is set to <i>true</i> :<br />
        ///     - Event handlers (OnJsScriptAvailable, <seealso cref="ExternalHandler"/>) are unregistered. 
        ///     This is to make sure that a reloaded document does not trigger these events multiple times.<br />
        ///     - The zoom level of the ActiveX control is set to 100%.<br />
        ///     - Calls Navigate(new NavigateData{Url = this.Url}) with the option "res://ieframe.dll/navcancl.htm#" + this.Url.<br /><br />
        ///  If <i>completely</i> is set to <i>false</i>, the Edge Control is refreshed.<br />
        ///  In all cases, the "ButtonTimerEvent" to check the state of the back button is restarted.
        /// </summary>
        /// <param name="completely"></param>
        public override async void Refresh(bool completely)
        {
            using (new Footprint<Browser>($", completely={completely}"))
            {
                if (completely)
                {
                    if (_external != null)
                    {
                        UnregisterEvents();
                    }

                    // When the font-size restore setting is on, the zoom is reset to 100% before
                    // the reload.
                    if (getRestoreFontsize())
                    {
                        // Resetting the zoom to 100% to assure a consistent return behavior.
                        if (_edgeControl?.ZoomFactor is not null)
                        {
                            _edgeControl.ZoomFactor = 1.0f;
                        }
                    }

                    // The page is reloaded by prefixing the current URL with the cancel-page
                    // address and then navigating to it.
                    Url = "res://ieframe.dll/navcancl.htm#" + Url;
                    Navigate(Url);
                }
                else
                {
                    await
                    StartOperation
                    (
                        (tcs) =>
                        {
                            _edgeControl?.CoreWebView2?.Reload();

                            ButtonTimerEvent -= OnButtonTimer;
                        },
                        false
                    );
                }
            }
        }

        /// <summary>
        /// Provides the native Automation Object of the HTML page (name of window.external) official name of attribute is BasePath.WINDOW_EXTERNAL.
        /// </summary>
        public override void SetExternal(object windowExternal)
        {
            SetWindowExternal(windowExternal);
        }

        private void OnWindowExternalScriptObjectAvailable(object sender, IScriptObjectAvailableEventArgs args)
        {
            using (new Footprint<Browser>())
            {
                // Only a top-level script object marks COM as working, so frame-level objects do
                // not set this flag.
                if (args.TopLevel)
                {
                    _comWorks = true;
                }

                ScriptObjectAvailable?.Invoke(this, args);
            }
        }

        /// <summary>
        /// Stops all operations on the "current document", before "blanking" this document.
        /// </summary>
        public override async void Stop()
        {
            await
            StartOperation
            (
                (tcs) =>
                {
                    using (new Footprint<Browser>())
                    {
                        _edgeControl?.CoreWebView2?.CallDevToolsProtocolMethodAsync("Page.stop", "{}");
                    }

                    ButtonTimerEvent -= OnButtonTimer;
                },
                true
            );
        }

        public override void StopFinding()
        {
        }

        /// <summary>
        /// Tries to leave the <i>current document</i> of the web browser.<br /><br />
        /// If the current location is empty, blank or a "res://" page, or the browser is disposed, crashed or not yet created,
        /// or the page is being closed by a script, the callback is called with <i>true</i>.<br />
        /// Otherwise the JavaScript dialog events of the page are registered (if no dialog handler is set) and
        /// "about:blank" is loaded, so that the beforeunload handler of the page can decide about leaving it.
        /// </summary>
        public override async void TryLeavePage(Action<bool> completedCallback)
        {
            using (new Footprint<Browser>())
            {
                try
                {
                    // Closing the open window such as the save page window
                    if (_edgeControl?.CoreWebView2?.IsDefaultDownloadDialogOpen == true)
                    {
                        _edgeControl.CoreWebView2.CloseDefaultDownloadDialog();
                    }
                }
                catch (Exception ex)
                {
                    completedCallback(true);
                    return;
                }

                // If current location is blank or browser is disposed, keep this method does silently nothing.
                if (LocationUrl == null || LocationUrl == "about:blank"
                        || LocationUrl.StartsWith("res://") || _disposed || _crashed || _edgeControl?.CoreWebView2 == null)
                {
                    completedCallback(true);
                    return;
                }

                // A page that a script is closing is left without the beforeunload check, but
                // cookies are collected first.
                if (_closingByScript)
                {
                    await InternalUpdateCookiesAsync();
                    completedCallback(true);
                    return;
                }

                // Current location is not blank, so it needs to be checked if the browser window can be "left" (navigated to another page).
                _leaving = true;
                _completedCallback = completedCallback;

                try
                {
                    // Added a flag as this can lead to issues otherwise.
                    if (JavascriptDialogRequested == null && !_beforeUnloadEventsRegistered)
                    {
                        RegisterDevToolsProtocolEvent("Page.javascriptDialogOpening");
                        RegisterDevToolsProtocolEvent("Page.javascriptDialogClosed");
                        await _edgeControl.CoreWebView2.CallDevToolsProtocolMethodAsync("Page.enable", "{}");
                        _beforeUnloadEventsRegistered = true;
                    }
                }
                catch (Exception ex)
                {
                    Log<Browser>.LogException(ex, $"Call DevToolsProtocolMethod Async 'Page.enable' during {nameof(TryLeavePage)}");
                    // If the DevTools setup fails, leaving goes ahead instead of blocking.
                    completedCallback(true);
                    return;
                }


                Navigate("about:blank");
            }
        }

        public Task UpdateCookiesAsync() { return EdgeCookieProvider.Instance.UpdateCookiesAsync(); }

        public Task ClearSessionCookiesAsync() { return EdgeCookieProvider.Instance.ClearSessionCookiesAsync(); }

        /// <summary>
        /// Map CoreWebView2WebErrorStatus to InetIErrorCode
        /// 
        /// CoreWebView2WebErrorStatus enum is not really fine-grained...
        /// This is a best-effort mapper. The enum can be refined in the future.
        /// 
        /// </summary>
        static Native.InetErrorCodes ConvertToInetErrorCode(CoreWebView2WebErrorStatus error)
        {
            switch (error)
            {
                case CoreWebView2WebErrorStatus.CannotConnect:
                    return Native.InetErrorCodes.CannotConnect;
                case CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect:
                    return Native.InetErrorCodes.CertCNInvalid;
                case CoreWebView2WebErrorStatus.ClientCertificateContainsErrors:
                    return Native.InetErrorCodes.CertErrors;
                case CoreWebView2WebErrorStatus.CertificateExpired:
                    return Native.InetErrorCodes.CertDateInvalid;
                case CoreWebView2WebErrorStatus.CertificateIsInvalid:
                    return Native.InetErrorCodes.CertInvalid;
                case CoreWebView2WebErrorStatus.CertificateRevoked:
                    return Native.InetErrorCodes.CertRevoked;
                case CoreWebView2WebErrorStatus.ConnectionAborted:
                    return Native.InetErrorCodes.ConnectionAborted;
                case CoreWebView2WebErrorStatus.ConnectionReset:
                    return Native.InetErrorCodes.ConnectionReset;
                case CoreWebView2WebErrorStatus.Disconnected:
                    return Native.InetErrorCodes.Disconnected;
                case CoreWebView2WebErrorStatus.HostNameNotResolved:
                    return Native.InetErrorCodes.NameNotResolved;
                case CoreWebView2WebErrorStatus.ErrorHttpInvalidServerResponse:
                    return Native.InetErrorCodes.HttpInvalidServerResponse;
                case CoreWebView2WebErrorStatus.OperationCanceled:
                    return Native.InetErrorCodes.OperationCancelled;
                case CoreWebView2WebErrorStatus.RedirectFailed:
                    return Native.InetErrorCodes.HttpRedirectFailed;
                case CoreWebView2WebErrorStatus.ServerUnreachable:
                    return Native.InetErrorCodes.ServerUnreachable;
                case CoreWebView2WebErrorStatus.Timeout:
                    return Native.InetErrorCodes.Timeout;
                // Credential and proxy authentication demands are reported as a pending dialog.
                case CoreWebView2WebErrorStatus.ValidAuthenticationCredentialsRequired:
                case CoreWebView2WebErrorStatus.ValidProxyAuthenticationRequired:
                    return Native.InetErrorCodes.DialogPending;
                // Unknown and every status without its own mapping become InternalError.
                case CoreWebView2WebErrorStatus.Unknown:
                default:
                    return Native.InetErrorCodes.InternalError;
            }
        }

        #region Methods

        internal static void RunOrBeginRun(Action action)
        {
            // Runs the action at once on the dispatcher thread, or when there is no dispatcher.
            // From any other thread it is posted and this method returns before it runs.
            if (__dispatcher is not null && Thread.CurrentThread != __dispatcher.Thread)
            {
                __dispatcher.BeginInvoke(action);
            }
            else
            {
                action();
            }
        }

        #region Internal Methods

        internal async Task<IJavascriptResponse>
            SubmitScript
            (
                string script
            )
        {
            using (new Footprint<Browser>($", {nameof(script)}={script}"))
            {
                await _creatingEdgeControl;
                try
                {
                    // Assumes the control was created successfully. A null control or CoreWebView2
                    // throws here and comes back as a failed response.
                    var scriptResponse = await _edgeControl.CoreWebView2.ExecuteScriptAsync(script);

                    Log<Browser>.Verbose($"Executing script \"{script}\" returned result {scriptResponse}");

                    return new JavascriptResponse(true, scriptResponse);
                }
                catch (Exception ex)
                {
                    Log<Browser>.LogException(ex, $"Executing script: {script}");
                    return new JavascriptResponse(false, ex.Message);
                }
            }
        }

        internal static async Task
            InternalUpdateCookiesAsync
            (
                bool initializing = false
            )
        {
            using (new Footprint<Browser>())
            {
                if (__dispatcher is not null)
                {
                    // An unstarted task acts as the completion signal. The run delegate starts it
                    // after the cookie loop, so the await below ends only when collection has
                    // finished, even when the work runs on the dispatcher.
                    var tcs = new Task(() => { });

                    Action run = async () =>
                    {
                        // try to find an open webview2 control, which can be used to access the cookie store
                        foreach (EdgeBrowserCtrl ctrl in EdgeBrowserCtrl.OpenEdgeInstances)
                        {
                            try
                            {
                                if (ctrl._disposed || ctrl._crashed)
                                    continue;

                                CoreWebView2CookieManager cookieManager = ctrl._edgeControl?.CoreWebView2?.CookieManager;
                                if (cookieManager is not null)
                                {
                                    // Passing null requests all cookies. OnCookiesCollected is
                                    // called before they are added, even when the list is empty.
                                    var cookies = await cookieManager.GetCookiesAsync(null); // null gives back all cookies
                                    // at least one webview2 control has the cookie store
                                    EdgeCookieProvider.Instance.OnCookiesCollected();
                                    foreach (CoreWebView2Cookie cookie in cookies)
                                    {
                                        EdgeCookieProvider.Instance.AddCookie(cookie.ToSystemNetCookie(), initializing);
                                    }

                                    // Only the first live control is read, because every control
                                    // shares the one cookie store of the profile.
                                    break;
                                }
                            }
                            catch (InvalidOperationException)
                            {
                                //InvalidOperationException: Cannot get cookies for a closed CookieManager.
                            }
                            catch (Exception ex)
                            {
                                Log<Browser>.LogException(ex, $"Using using Webview2 {nameof(Cookie)} Manager to extract cookies.");
                            }
                        }
                        // Reached whether or not any control delivered cookies. With no usable
                        // instance the store is left as it was, but the awaiting caller is still
                        // released.
                        tcs.Start();
                    };

                    if (__dispatcher.Thread != Thread.CurrentThread)
                    {
                        __dispatcher.BeginInvoke(run);
                    }
                    else
                    {
                        run();
                    }
                    // When the dispatcher thread runs this method through a blocking Wait, the
                    // awaited task can only finish if run() ran inline on this thread. A call
                    // posted with BeginInvoke would wait behind the blocked thread.
                    await tcs;
                }
            }
        }
        #endregion Internal Methods

        #region Private Methods

        private void RegisterDevToolsProtocolEvent(string eventName)
        {
            using (new Footprint<Browser>($", {nameof(eventName)}={eventName}"))
            {
                try
                {
                    if (!_devtoolsEventReceivers.ContainsKey(eventName))
                    {
                        // https://go.microsoft.com/fwlink/?linkid=2139212
                        var receiver = _edgeControl?.CoreWebView2?.GetDevToolsProtocolEventReceiver(eventName);
                        if (receiver == null)
                        {
                            // Without a CoreWebView2 the event is not registered and only logged.
                            Log<Browser>.Error($"Could not register Edge Devtools event '{eventName}'.");
                            return;
                        }

                        System.EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs> Receiver = (sender, args) =>
                        {
                            OnDevtoolsEvent(eventName, args.ParameterObjectAsJson);
                        };

                        receiver.DevToolsProtocolEventReceived += Receiver;

                        // Stores the native receiver together with the handler so the subscription
                        // can later be removed. The key check above means each event name gets at
                        // most one handler, however often this is called.
                        _devtoolsEventReceivers.Add(eventName, new(receiver, Receiver));
                        return;
                    }
                    Log<Browser>.Verbose($"Devtools event '{eventName}' already registered.");
                }
                catch (Exception ex)
                {
                    Log<Browser>.LogException(ex, $"Registering devtools event '{eventName}'.");
                }
            }
        }
        #endregion
        #endregion Methods

        #region Properties

        public void RegisterJavascriptDialogHandler(EventHandler<IJavascriptDialogEventArgs> handler)
        {
            JavascriptDialogRequested += handler;

            // disable event on browser if handler is set
            if (_edgeControl?.CoreWebView2?.Settings != null)
            {
                _edgeControl.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = false;
            }
        }

        #endregion Properties
    }
}
