/*
 * Handles the WebView2 events of one browser control and serves some web requests from inside the
 * program. OnWebViewCreated sets up each new WebView once: it captures the dispatcher, applies
 * settings, builds the user agent strings on first use, exposes host objects, adds request filters
 * and registers the instance in OpenEdgeInstances. OnNavigationStartingInternal raises
 * NavigationStarting. An abort message it stores in _blockedNavigations is later served by
 * IsBlockedByWhiteList as the page body. OnNewWindowRequested and OpenIsolatedWindow hand new
 * windows to NewWindowRequested listeners, existing named window proxies or cross-browser
 * controls. The Provide*Content methods answer extension API and embedded resource URLs through
 * CreateWebResponse, which needs __environment to be set.
 */
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.cookiestore;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;
using com.sap.nw.nwbc.util.win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Threading;

namespace com.sap.nw.nwbc.browser.edge
{
    public partial class EdgeBrowserCtrl : SapBrowser, ICookieProvider,                      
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
        /// <summary>
        /// With isTopLevel false, the SAML error page rule, the failure reset, the capture of a
        /// child's first navigation id and the user agent switch are all skipped. Cookie restore,
        /// permission checks and the NavigationStarting event still run.
        /// </summary>
        void OnNavigationStartingInternal(object sender, CoreWebView2NavigationStartingEventArgs e, bool isTopLevel = true)
        {
            using (var ff = new Footprint<Ambits.Browser>(null, ", Uri=", e.Uri, ", Toplevel=", isTopLevel))
            {
                // The setting is rewritten on every navigation, so it reflects only the latest
                // one. A top-level URI containing "saml2/idp" in any letter case turns the
                // built-in error page off, and any other navigation turns it back on.
                if (isTopLevel && e.Uri.ToLowerInvariant().Contains("saml2/idp"))
                {
                    // We do this here to support SAML2 login
                    _edgeControl.CoreWebView2.Settings.IsBuiltInErrorPageEnabled = false;
                }
                else
                {
                    _edgeControl.CoreWebView2.Settings.IsBuiltInErrorPageEnabled = true;
                }

                // Runs before NavigationStarting listeners see the navigation.
                CheckPermissions();

                // The script-close marker is cleared for every navigation, including non-top-level
                // ones.
                _closingByScript = false;
                if (isTopLevel)
                {
                    _currentTopLevelNavigationFailed = false;
                }
                // The flag is cleared after one attempt even if some cookies failed or no cookie
                // manager existed yet. A lost session is therefore restored at most once. A
                // failing cookie is logged and the loop moves on to the next one.
                if (__sessionCookiesLost)
                {
                    var ok = true;
                    var cookieManager = _edgeControl?.CoreWebView2?.CookieManager;
                    if (cookieManager != null)
                    {
                        foreach (var c in EdgeCookieProvider.Instance.SessionCookies.Values)
                        {
                            try
                            {
                                cookieManager.AddOrUpdateCookie(cookieManager.CreateCookieWithSystemNetCookie(c));
                            }
                            catch (Exception ex)
                            {
                                ok = false;
                                Log<Ambits.Browser>.LogException(ex, "Restoring session cookie Name=" + c.Name + ", Domain=" + c.Domain + ", Path=" + c.Path);
                            }
                        }
                    }
                    else
                    {
                        ok = false;
                    }
                    Log<Ambits.Browser>.Verbose("Restored Edge session cookies, success=", ok);
                    __sessionCookiesLost = false;
                }

                // Called on every navigation start, after any session cookie restore.
                EdgeCookieProvider.Instance.Initialize();

                Uri currentUri = null;
                Uri.TryCreate(e.Uri, UriKind.Absolute, out currentUri);

                // Only a child window created through OnNewWindowRequested (and not from a blob:
                // URL) has _isUnNavigatedChild set. Its first top-level navigation other than
                // about:blank has its id recorded here.
                if (_isUnNavigatedChild && isTopLevel && e.Uri != "about:blank")
                {
                    _firstChildNavigationId = e.NavigationId;
                }
                NavigateData ev = new NavigateData { Url = e.Uri};

                var args = new NavigationStartingEventArgs(ev, isTopLevel);

                // Listeners may set Cancel, set an AbortMessage, rewrite the URL, add headers or
                // ask to hide the client marker in the user agent.
                NavigationStarting?.Invoke(this, args);
                // A cancel has three outcomes. With an abort message the WebView navigation is not
                // cancelled; the message is stored under the URI and later returned as the page
                // body. With a changed URL or extra headers the request is redirected or recorded
                // for modification. Otherwise the navigation is simply cancelled.
                if (args.Cancel)
                {
                    if (args.AbortMessage.IsSet())
                    {
                        if (!_blockedNavigations.ContainsKey(e.Uri))
                        {
                            // Only the first abort message per URI is kept until
                            // IsBlockedByWhiteList consumes it.
                            _blockedNavigations.Add(e.Uri, args.AbortMessage);
                        }
                    }
                    else if (args.NavigationData.Url != e.Uri || args.NavigationData.Headers.Count > 0)
                    {
                        if (!args.NavigationData.Url.StartsWith("http", StringComparison.InvariantCultureIgnoreCase))
                        {
                            e.Cancel = true;
                            // Navigate is queued instead of called inside the event handler. The
                            // guard drops it if the control crashed or was disposed in the
                            // meantime.
                            __dispatcher?.BeginInvoke((Action)(() =>
                            {
                                if (!_crashed && !_disposed)
                                {
                                    Navigate(args.NavigationData);
                                }
                            }));
                        }
                        else
                        {
                            _navUrlForModify = e.Uri;
                            _modifyData = args.NavigationData;
                            _navIdForModify = e.NavigationId; ;
                        }
                    }
                    else
                    {
                        e.Cancel = true;
                    }
                }
                else if (isTopLevel)
                {
                    // Both strings exist only after OnWebViewCreated has built them.
                    // HideNwbcInUseragent picks the string without the client marker; otherwise
                    // the patched string is used.
                    if (__customUserAgent.IsSet() && __patchedUserAgent.IsSet())
                    {
                        if (_edgeControl?.CoreWebView2?.Settings != null)
                        {
                            _edgeControl.CoreWebView2.Settings.UserAgent = args.HideNwbcInUseragent ? __customUserAgent : __patchedUserAgent;
                        }
                    }
                    // Reset for every accepted top-level navigation.
                    _comWorks = false;
                }
            }
        }
        /// <summary>
        /// Only BrowserProcessExited counts as a crash; other failure kinds are only traced.
        /// Because _crashed is set once, InstanceCrashed is raised at most once per instance. It is
        /// queued on the dispatcher, so it is not raised when no dispatcher was captured, although
        /// the flag is still set.
        /// </summary>
        void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            using (new Footprint<Ambits.Browser>(null, ",InstanceLocation=", LocationUrl, ", FailureKind=", e.ProcessFailedKind, ", Reason=", e.Reason, ", ProcessDescription=", e.ProcessDescription, ", ExitCode=", e.ExitCode))
            {
                if (!_crashed && e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
                {
                    _crashed = true;
                    if (InstanceCrashed != null)
                    {
                        __dispatcher?.BeginInvoke((Action)(() => InstanceCrashed?.Invoke(this, new EventArgs())));
                    }
                }        
            }
        }

        /// <summary>
        /// Returns the current capture once it has completed, else the last successful one. Returns
        /// null when neither exists.
        /// </summary>
        public System.Drawing.Image GetScreenCapture()
        {
            if (_currentScreenCapture?.Completed ?? false)
            {
                return _currentScreenCapture.GetImage();
            }
            else
            {
                return _lastSuccessfulScreenCapture?.GetImage();
            }
        }

        /// <summary>
        /// No command is acted on here. Any parsed message logs its "command" value as unknown, and
        /// a message that fails to parse is logged raw.
        /// </summary>
        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            using (new Footprint<Ambits.Browser>(null, ", Uri=", e.Source, ", MessageAsJson=", e.WebMessageAsJson))
            {
                try
                {
                    var jsonDocument = JsonDocument.Parse(e.WebMessageAsJson);

                    var command = jsonDocument.RootElement.TryGetChildNodeAsString("command", "");
                    Log.Verbose("Received unknown command '" + command + "'.");
                }
                catch (Exception)
                {
                    Log.Verbose("Received unexpected WebMessage '" + e.WebMessageAsJson + "'.");
                }
            }
        }

        /// <summary>
        /// Parses a window.open-style feature string. Example: "width=800px, height=600,left=10"
        /// gives width 800 and height 600, popupWindow becomes true and "left" is ignored. Keys are
        /// matched case-sensitively after trimming; the "px" suffix is matched in any case.
        /// </summary>
        internal void OpenIsolatedWindow(string url, string windowFeatures)
        {
            using (new Footprint<Ambits.Browser>(null, ", Url=", url, ", WindowFeatures=", windowFeatures))
            {
                int windowWidth = 0;
                int windowHeight = 0;
                bool popupWindow = false;

                if (windowFeatures.IsSet())
                {
                    var args = windowFeatures.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var feat in args)
                    {
                        // Only entries that split into exactly two parts count. "width=" yields
                        // one part and "a=b=c" yields three, so both are ignored.
                        var val = feat.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                        if (val.Length == 2)
                        {
                            if (val[0].Trim().Equals("width"))
                            {
                                string value = val[1].Trim();
                                if (value.EndsWith("px", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    value = value.Substring(0, value.Length - 2);
                                }

                                // A value that fails to parse leaves windowWidth at 0 and does not
                                // change popupWindow.
                                if (Int32.TryParse(value, out windowWidth))
                                {
                                    popupWindow = true;
                                }
                            }
                            else if (val[0].Trim().Equals("height"))
                            {
                                string value = val[1].Trim();
                                if (value.EndsWith("px", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    value = value.Substring(0, value.Length - 2);
                                }

                                if (Int32.TryParse(value, out windowHeight))
                                {
                                    popupWindow = true;
                                }
                            }
                        }
                    }
                }

                // Raised synchronously; a listener supplies the target control through
                // NewWebBrowserCtrl. The arguments pass popupWindow twice and height before width,
                // matching the constructor order. With no listener nothing is opened.
                if (NewWindowRequested != null)
                {
                    var esv = new NewWindowRequestedEventArgs(url, popupWindow, null, popupWindow, windowHeight, windowWidth, true, false);
                    NewWindowRequested(this, esv);

                    var newEdgeControl = esv.NewWebBrowserCtrl as EdgeBrowserCtrl;
                    if (!esv.Cancel)
                    {
                        if (newEdgeControl != null)
                        {
                            // Unlike OnNewWindowRequested, the new control is navigated directly
                            // rather than adopting a WebView2 NewWindow.
                            newEdgeControl.Navigate(new NavigateData { Url = url });
                        }
                        else if (esv.IsCrossBrowser && esv.NewWebBrowserCtrl is ICrossBrowserSupport)
                        {
                            (esv.NewWebBrowserCtrl as ICrossBrowserSupport).Navigate(url);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The kind argument is not passed on; listeners only receive empty EventArgs.
        /// </summary>
        internal void NotifyUserInteraction(string kind)
        {
            UserInteraction?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Builds script text that sets two globals from the flags, for example "var
        /// preventTextDrop = true;\nnwbcObserveFontsizeChanges = false;\n".
        /// </summary>
        string SettingsScript
        {
            get
            {
                var script =
                    "var preventTextDrop = " + (__preventTextDrop ? "true" : "false") + ";\n" +
                    "nwbcObserveFontsizeChanges = " + (__restoreFontsize ? "true" : "false") + ";\n";

                return script;
            }
        }

        void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            using (new Footprint<Ambits.Browser>(null, ", Uri=", e.Uri, ", WindowName=", e.Name, ", WindowFeatures=", e.WindowFeatures))
            {
                string url = e.Uri;
                if (url.StartsWith("res://"))
                {
                    e.Handled = true;
                    return;
                }

                int windowWidth = 0;
                int windowHeight = 0;
                bool popupWindow = false;

                // A size makes the window a popup with that size. A position alone also makes it a
                // popup, but width and height stay 0.
                if (e.WindowFeatures.HasSize)
                {
                    windowWidth = (int)e.WindowFeatures.Width;
                    windowHeight = (int)e.WindowFeatures.Height;
                    popupWindow = true;
                }
                else if (e.WindowFeatures.HasPosition)
                {
                    popupWindow = true;
                }

                // The loop keeps the last proxy with a matching name but stops at the first match
                // whose Peer is null, so an unpaired proxy is preferred. A matching proxy gets the
                // request through the pending fields and no new WebView is created.
                if (e.Name.IsSet())
                {
                    IWindowProxy proxy = null;

                    foreach (var wproxy in WindowProxy.OpenWindowProxies)
                    {
                        if (wproxy.name == e.Name)
                        {
                            proxy = wproxy;
                            if (wproxy.Peer == null)
                                break;
                        }
                    }
                    if (proxy != null)
                    {
                        _pendingCrossBrowserCtrl = proxy.Ctrl;
                        _pendingCrossBrowserCtrlUrl = e.Uri;
                        _pendingCrossBrowserCtrlName = e.Name;

                        _existingWindowProxy = proxy;

                        e.Handled = true;
                        return;
                    }
                }
                // With no listener the event is left unhandled and WebView2 applies its default
                // behavior. Otherwise a deferral lets the decision complete later on the
                // dispatcher.
                if (NewWindowRequested != null)
                {
                    var deferToken = e.GetDeferral();

                    __dispatcher.BeginInvoke((Action)(() =>
                   {
                       var esv = new NewWindowRequestedEventArgs(url, popupWindow, null, popupWindow, windowHeight, windowWidth, true, false);
                       NewWindowRequested(this, esv);

                       var newEdgeControl = esv.NewWebBrowserCtrl as EdgeBrowserCtrl;
                       if (!esv.Cancel)
                       {
                           if (newEdgeControl != null)
                           {
                               if (!url.StartsWith("blob:"))
                               {
                                   // blob: URLs are not marked, so no first navigation id is
                                   // recorded for their child.
                                   newEdgeControl._isUnNavigatedChild = true;
                               }
                               newEdgeControl._originalWindowOpenUrl = url;

                               // The deferral for a new control completes only inside this
                               // handler, once the child's CoreWebView2 exists. The handler also
                               // requires this control to be neither disposed nor crashed.
                               // Assigning NewWindow makes the opened page load in the child's
                               // WebView.
                               newEdgeControl.WebViewCreated += (edgeControl, ev) =>
                               {
                                   if (!_disposed && !_crashed)
                                   {
                                       e.NewWindow = newEdgeControl._edgeControl.CoreWebView2;
                                       e.Handled = true;
                                       deferToken.Complete();
                                   }
                               };
                           }
                           else if (esv.IsCrossBrowser && esv.NewWebBrowserCtrl is ICrossBrowserSupport)
                           {
                               // The pending fields take esv.Url, which a listener may have
                               // changed from the requested URL.
                               _pendingCrossBrowserCtrl = esv.NewWebBrowserCtrl as ICrossBrowserSupport;
                               _pendingCrossBrowserCtrlUrl = esv.Url;
                               _pendingCrossBrowserCtrlName = e.Name;
                               e.Handled = true;
                               deferToken.Complete();
                               return;
                           }
                           else
                           {
                               // Handled without a NewWindow means no window opens; the same
                               // applies when a listener cancels.
                               e.Handled = true;
                               deferToken.Complete();
                           }
                       }
                       else
                       {
                           e.Handled = true;
                           deferToken.Complete();
                       }
                   }));
                }
            }
        }

        /// <summary>
        /// The dispatcher is captured only once, from the thread that first creates a WebView, and
        /// the screen capture timer is started with it. Settings are applied to every new WebView.
        /// </summary>
        private void OnWebViewCreated()
        {
            using (new Footprint<Ambits.Browser>())
            {
                if (__dispatcher == null)
                {
                    __dispatcher = Dispatcher.FromThread(Thread.CurrentThread);
                    SetupScreenCaptureTimer();
                }

                var coreWebView2Settings = _edgeControl?.CoreWebView2?.Settings;
                if (coreWebView2Settings != null)
                {
                    coreWebView2Settings.IsStatusBarEnabled = false;
                    coreWebView2Settings.IsPasswordAutosaveEnabled = __enablePasswordAutosave;
                    coreWebView2Settings.IsGeneralAutofillEnabled = __enableAutofill;
                    coreWebView2Settings.IsZoomControlEnabled = !__disableZoomControl;
                    coreWebView2Settings.IsBuiltInErrorPageEnabled = true;
                }

                // The user agent strings are built only while __originalUserAgent is unset, so the
                // first WebView decides them for later instances. Example: original "A (X; Y) B"
                // with segment "S" becomes "A (X; Y; S) B". A segment ";S" is inserted without the
                // extra "; ", giving "A (X; Y;S) B".
                if (!__originalUserAgent.IsSet())
                {
                    __originalUserAgent = _edgeControl?.CoreWebView2?.Settings.UserAgent;
                    if (__originalUserAgent.IsSet())
                    {
                        __customUserAgent = __originalUserAgent;

                        if (__customUseragentSegment.IsSet())
                        {
                            var pos = __customUserAgent.IndexOf(")", StringComparison.Ordinal);
                            if (pos > 0)
                            {
                                __customUserAgent = __customUserAgent.Insert(pos, (__customUseragentSegment.StartsWith(";") ? "" : "; ") + __customUseragentSegment);
                            }
                        }

                        // The client marker goes before the first ")" of the custom string unless
                        // it is already present. A string with no ")" stays unpatched and only a
                        // warning is logged.
                        __patchedUserAgent = __customUserAgent;
                        if (!__patchedUserAgent.Contains("SAP NetWeaverBusinessClient"))
                        {
                            var pos = __patchedUserAgent.IndexOf(")", StringComparison.Ordinal);
                            if (pos > 0)
                                __patchedUserAgent = __patchedUserAgent.Insert(pos, "; SAP NetWeaverBusinessClient");
                        }

                        if (!__patchedUserAgent.Contains("SAP NetWeaverBusinessClient"))
                        {
                            Log<Ambits.Browser>.Warn("Could not patch original useragent '" + __originalUserAgent + "', no suitable place for 'SAP NetWeaverBusinessClient' found");
                        }
                    }
                }

                // Host objects are added before WebViewCreated is raised. A child window whose
                // deferral completes in that event therefore already exposes them to its page.
                _edgeControl?.CoreWebView2?.AddHostObjectToScript("nwbc_window_services", _windowServices);
                if (_openerProxy != null)
                {
                    _edgeControl?.CoreWebView2?.AddHostObjectToScript("OpenerProxy", _openerProxy);
                }

                WebViewCreated?.Invoke(this, new EventArgs());

                // Filter breadth decides which requests reach the resource handlers. Tracing,
                // WinInet requests or extensions need every context. Otherwise only documents and
                // images are filtered, plus media, fonts and scripts when the security check in
                // IsBlockedByWhiteList is on.
                if (IsHttpTraceEnabled || UseWinInetForWebRequests || __enableBrowserExtensions)
                {
                    _edgeControl?.CoreWebView2?.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                }
                else
                {
                    _edgeControl?.CoreWebView2?.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.Document);
                    _edgeControl?.CoreWebView2?.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.Image);

                    if (__isHttpSecurityCheckEnabled)
                    {
                        _edgeControl?.CoreWebView2?.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.Media);
                        _edgeControl?.CoreWebView2?.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.Font);
                        _edgeControl?.CoreWebView2?.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.Script);
                    }
                }
                // Registration makes the instance findable by the queryTabs lookup in
                // ProvideExtensionContent.
                OpenEdgeInstances.Add(this);
                _locationUrl = "about:blank";
                _webviewCreated = true;

                // An extension sync requested before any WebView existed runs here, once.
                if (__SyncBrowserExtensionsPending)
                {
                    __SyncBrowserExtensionsPending = false;
                    QueryBrowserExtensions();
                }
            }
        }

        private string ToHeaderString(CoreWebView2HttpRequestHeaders headers)
        {
            string ret = "";
            foreach (var h in headers)
            {
                if (ret.IsSet())
                {
                    ret += "\n";
                }
                ret += h.Key + ": " + h.Value;
            }

            return ret;
        }
        /// <summary>
        /// A document request is answered with a stored abort message as a 200 page. The entry is
        /// then removed, so the next request for that URI loads normally. Non-document requests are
        /// checked only when the security check is on and a listener exists, and a cancel returns
        /// an empty 403. Documents never go to ResourceDownloadStarting.
        /// </summary>
        private bool IsBlockedByWhiteList(CoreWebView2WebResourceRequestedEventArgs e)
        {
            string uri = e.Request.Uri;
            CoreWebView2WebResourceContext ctxt = e.ResourceContext;

            bool isBlocked = false;

            // This is how we send white list error messages
            if (ctxt == CoreWebView2WebResourceContext.Document)
            {
                if (_blockedNavigations.ContainsKey(uri))
                {
                    e.Response = CreateWebResponse(200, "OK", "", _blockedNavigations[uri]);
                    _blockedNavigations.Remove(uri);
                    isBlocked = true;
                }
            }
            else
            if (__isHttpSecurityCheckEnabled && ResourceDownloadStarting != null)
            {
                var rdse = new ResourceDownloadEventArgs(uri, ToHeaderString(e.Request.Headers));
                ResourceDownloadStarting(this, rdse);

                if (rdse.Cancel)
                {
                    e.Response = CreateWebResponse(403, "Forbidden", "", "");
                    isBlocked = true;
                }
            }
            if (isBlocked)
            {
                Log<Ambits.Browser>.Verbose("Edge webrequest to url '" + uri + "' blocked by whitelist.");
            }
            return isBlocked;
        }

        /// <summary>
        /// Answers two virtual https hosts. The launcher host gets an empty 200. On the API host
        /// the first path segment picks the action. true is returned for any path on that host,
        /// even when neither action matched and no response was set.
        /// </summary>
        private bool ProvideExtensionContent(CoreWebView2WebResourceRequestedEventArgs e)
        {
            Uri vUri = new Uri(e.Request.Uri);
            if (vUri.Scheme == "https")
            {
                if (vUri.Host == "nwbc-extension-launcher")
                {
                    e.Response = CreateWebResponse(200, "Ok", "", "");
                    return true;
                }
                else if (vUri.Host == "nwbc-extension-api" && vUri.Segments.Length > 1)
                {
                    string ctrl = vUri.Segments[1];
                    if (ctrl == "updateTabId/")
                    {
                        _extensionTabId = vUri.Segments[2];
                        e.Response = CreateWebResponse(200, "Ok", "Access-Control-Allow-Headers: *\nAccess-Control-Allow-Origin: *", "");
                    }

                    // Expects a JSON body with an optional "filter" object and an "allTabs" array.
                    // Each kept tab is copied as raw JSON into the result array. If parsing fails,
                    // the tabs gathered so far are returned, with the error logged.
                    if (ctrl == "queryTabs/")
                    {
                        string res = "[";
                        bool bFilterActive = false;
                        bool bFilterCurrentWindow = false;

                        try
                        {
                            string payload = new StreamReader(e.Request.Content).ReadToEnd();
                            var jsonDocument = JsonDocument.Parse(payload);

                            JsonElement filter;
                            if (jsonDocument.RootElement.TryGetProperty("filter", out filter))
                            {
                                foreach (var opt in filter.EnumerateObject())
                                {
                                    // A filter applies only when its value is true; false values
                                    // and other keys are ignored.
                                    if (opt.Name == "active")
                                    {
                                        if (opt.Value.GetBoolean())
                                        {
                                            bFilterActive = true;
                                            continue;
                                        }
                                    }
                                    if (opt.Name == "currentWindow")
                                    {
                                        if (opt.Value.GetBoolean())
                                        {
                                            bFilterCurrentWindow = true;
                                        }
                                    }
                                }
                            }

                            JsonElement tabs;
                            if (jsonDocument.RootElement.TryGetProperty("allTabs", out tabs))
                            {
                                foreach (var tab in tabs.EnumerateArray())
                                {
                                    JsonElement urlElem;
                                    if (tab.TryGetProperty("url", out urlElem))
                                    {
                                        string url = urlElem.ToString();
                                        if (url.StartsWith("chrome-extension://"))
                                        {
                                            continue;
                                        }
                                    }
                                    string tabId = tab.GetProperty("id").ToString();

                                    if (bFilterActive || bFilterCurrentWindow)
                                    {
                                        var edge = OpenEdgeInstances.FirstOrDefault(edgeCtrl => edgeCtrl._extensionTabId == tabId);

                                        // A tab with no matching open instance fails every active
                                        // filter, because a null edge makes both checks fail.
                                        // Example: with "active" true, a tab is kept only if the
                                        // instance holding that tab id reports IsActiveTab.
                                        if ((bFilterActive && !(edge?.IsActiveTab == true))
                                            || (bFilterCurrentWindow && !(edge?.IsInLastUsedShellWindow == true)))
                                            continue;
                                    }

                                    string tabStr = tab.GetRawText();
                                    res += (res.Length > 1 ? "," : "") + tabStr;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log<Ambits.Browser>.LogException(ex, "Creating response for nwbc-extension-api/queryTabs");
                        }
                        res += "]";

                        e.Response = CreateWebResponse(200, "Ok", "Access-Control-Allow-Headers: *\nAccess-Control-Allow-Origin: *", res);
                    }
                    return true;
                }
            }
            return false;
        }

        private bool ProvideResContent(CoreWebView2WebResourceRequestedEventArgs e)
        {
            const string resPrefix = "res://nwbc.exe/";
            if (e.Request.Uri.StartsWith(resPrefix))
            {
                string resource = e.Request.Uri.Substring(resPrefix.Length);
                int pos = resource.IndexOf('?');
                if (pos > 0)
                {
                    resource = resource.Substring(0, pos);
                }

                byte[] buffer = null;
                try
                {
                    buffer = Native.FindResource("NWBC.exe", resource, Native.Win32ResourceType.RT_HTML);
                }
                catch (Exception ex)
                {
                    Log<Ambits.Browser>.LogException(ex, "Loading embedded resource " + e.Request.Uri);
                }
                if (buffer != null)
                {
                    var mstream = new MemoryStream(buffer);
                    mstream.Seek(0, SeekOrigin.Begin);

                    // The response declares the type as HTML with the buffer length as content
                    // length.
                    var response1 = __environment?.CreateWebResourceResponse(mstream, 200, "Ok", "content-type: text/html\ncontent-length: " + buffer.Length);
                    e.Response = response1;
                }
                else
                {
                    var mstream = new MemoryStream();
                    var response = __environment?.CreateWebResourceResponse(mstream, 404, "Not found.", "");
                    e.Response = response;
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Null content becomes an empty body. The text is sent as UTF-8 and headers are passed
        /// through unchanged as "\n"-separated lines. The result is null when __environment has not
        /// been set.
        /// </summary>
        private CoreWebView2WebResourceResponse CreateWebResponse(int statusCode, string reasonPhrase, string headers, string content)
        {
            if (content == null)
            {
                content = "";
            }
            byte[] bytes = Encoding.UTF8.GetBytes(content);
            var mstream = new MemoryStream(bytes);
            var response = __environment?.CreateWebResourceResponse(mstream, statusCode, reasonPhrase, headers);
            return response;
        }
    }
}
