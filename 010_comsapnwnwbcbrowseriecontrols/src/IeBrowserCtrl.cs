/*
 * Hosts the Internet Explorer ActiveX browser behind the shared browser-control interface. It
 * turns native events into the base class's cancellable events and keeps state such as ready
 * state, current URLs, file-download progress and page-leave requests. A new control waits for its
 * first BeforeNavigate2 before wiring all its handlers, and a popup first loads about:blank before
 * its real target is replayed. The process-wide HTTP interception handlers are static and report
 * to whichever instance was last made active, so request, response, certificate and emulation-mode
 * callbacks act on that control. A shared 300 ms timer drives UpdateReadystate, which polls for
 * changes the native control does not report.
 */
using com.sap.nw.nwbc.browser_com.implementation.cookies;
using com.sap.nw.nwbc.browser.ie.util;
using com.sap.nw.nwbc.model.api.windowexternal;
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.cookiestore;
using com.sap.nw.nwbc.util.info;
using com.sap.nw.nwbc.util.win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Windows.Forms;
using com.sap.nw.nwbc.util.trace;
using static com.sap.nw.nwbc.util.trace.ambit.Ambits;

namespace com.sap.nw.nwbc.browser.ie.controls
{
    /// <summary>
    /// Browser control hosting Internet Explorer through AxNativeBrowser.
    /// </summary>
    public class IeBrowserCtrl : SapBrowser, IRemotableWebBrowserCtrl, IEmulationModeHandler, IPopupResizeHandler
    {
        /// <summary>
        /// The native ActiveX control. Every navigation, script call and native event passes
        /// through it, and it is returned as both Control and ActiveX.
        /// </summary>
        private readonly AxBrowserUtil.AxNativeBrowser _axBrowserCtrl;
        private IeWebDebugTools _debugTools;
        /// <summary>
        /// Created lazily by IInternetSecurityManagerInstance and shared by all instances.
        /// </summary>
        private static IInternetSecurityManager __internetSecurityManager;

        /// <summary>
        /// Registry views on the current-user and local-machine hives, read by
        /// IsDomainConfiguredForCompatibilityModeinIE.
        /// </summary>
        private static Registry __hkcu = new Registry(Microsoft.Win32.Registry.CurrentUser, false, null);
        private static Registry __hklm = new Registry(Microsoft.Win32.Registry.LocalMachine, false, null);
        /// <summary>
        /// host:port keys of https hosts that have already been preconnected. The set is static and
        /// no entry is ever removed, so each host is preconnected at most once per process.
        /// </summary>
        private static HashSet<string> _connectedHosts = new HashSet<string>();
        /// <summary>
        /// Maps a target frame name to the control that first navigated under it, so later popups
        /// aimed at the same name are sent there. An entry is removed only by its owner's Dispose.
        /// </summary>
        private static Dictionary<string, IWebBrowserCtrl> _namedFrames = new Dictionary<string, IWebBrowserCtrl>();

        /// <summary>
        /// Win32 system-command value that asks a window to close. HttpInterceptorResponse posts it
        /// to dialog windows of the PDF reader process.
        /// </summary>
        private const int SC_CLOSE = 0xF060;

        /// <summary>
        /// Only OnFirstBeforeNavigate2 is hooked here; RegisterEventHandlers attaches the full
        /// handler set once the first navigation has been examined. StartHttpInterception returns
        /// at once after its first run, so only the first instance subscribes the interceptor. Each
        /// new instance becomes the one the static interceptor callbacks report to.
        /// </summary>
        public IeBrowserCtrl()
        {
            _axBrowserCtrl = new AxBrowserUtil.AxNativeBrowser();
            _axBrowserCtrl.BeforeNavigate2 += new AxBrowserUtil.INativeBrowserEvents_BeforeNavigate2EventHandler(OnFirstBeforeNavigate2);
            StartHttpInterception();
            _activeBrowserControl = this;
        }

        #region Control overrides

        public override String BrowserEngine { get { return "Internet Explorer"; } }

        public override String BrowserVersion { get { return BasicSystemInformation.InstalledInternetExplorer; } }

        public override object Control { get { return this._axBrowserCtrl; } }
        public override object ActiveX { get { return this._axBrowserCtrl; } }

        public override bool DisplayDeveloperTools { get; set; }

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

        public override event EventHandler<IBasicAuthenticationRequestedEventArgs> BasicAuthenticationRequested;

        public override event EventHandler<EventArgs> UserNewWindow;

        public override event EventHandler<IRefreshEventArgs> UserRefresh;

        public override event EventHandler<IResourceDownloadEventArgs> ResourceDownloadStarting;

        public override event EventHandler<IResourceDownloadEventArgs> ResourceDownloaded;

        public override event EventHandler<ITabOutEventArgs> UserTabOut;

        public override event EventHandler<IOpenUrlWithTargetDispositionEventArgs> OpenUrlWithTargetDisposition;

        public override event EventHandler<ICertificateIssueEventArgs> CertificateIssue;

        public override event EventHandler<IJsBeforeUnloadEventArgs> JsBeforeUnload;

        /// <summary>
        /// Raised by HttpInterceptorRequest for each http request of the active control. Every
        /// cookie it returns is written into the WinInet cookie store for that request's URL.
        /// </summary>
        public event Func<String, List<Cookie>> SyncLocalCookies;

        /// <summary>
        /// Consulted by OnFirstBeforeNavigate2 for popups that name a target frame. Returning true
        /// cancels the navigation in this control.
        /// </summary>
        public event Func<INavigateData, bool> TryNavigateInExistingFrame;

        public event Action<String> JavascriptError;

        public event EventHandler<IPopupResizeEventArgs> PopupResize;

        /// <summary>
        /// Builds the argument array for a trace footprint: a leading null, the label and name,
        /// then one label/value pair per parameter. The size is 2n+3. For example, two parameters
        /// give 7 slots: null, " ,Script=", name, " ,Param1=", p0, " ,Param2=", p1. A null
        /// parameter array yields only the first three slots.
        /// </summary>
        private object[] GetScriptFootprintParams(String label, String name, object[] parameters)
        {
            var list = new object[(parameters?.Length ?? 0) * 2 + 3];
            list[0] = null;
            list[1] = " ," + label + "=";
            list[2] = name;
            if (parameters != null)
                for (int i = 0; i < parameters.Length; i++)
                {
                    list[2 * i + 3] = " ,Param" + (i + 1) + "=";
                    list[2 * i + 4] = parameters[i];
                }

            return list;
        }

        /// <summary>
        /// Runs the synchronous EvaluateScript on a thread-pool task. The footprint here is
        /// disposed when this method returns, not when the task finishes.
        /// </summary>
        public override Task<IJavascriptResponse> EvaluateScriptAsync(string name, object[] parameters)
        {
            using var p = new Footprint<Browser>(GetScriptFootprintParams("Script", name, parameters));
            return Task.Run<IJavascriptResponse>(() =>
            {
                return this.EvaluateScript(name, parameters);
            });
        }

        /// <summary>
        /// Calls a global script function by name through the native control. Any exception becomes
        /// a failed response that carries the exception message instead of propagating. A
        /// successful call wraps whatever value the function returned.
        /// </summary>
        public override IJavascriptResponse EvaluateScript(string name, object[] parameters)
        {
            using var p = new Footprint<Browser>(GetScriptFootprintParams("Script", name, parameters));
            object responseValue;
            try
            {
                responseValue = this._axBrowserCtrl.InvokeScript(name, parameters);
            }
            catch (Exception e)
            {
                return new JavascriptResponse(false, e.Message);
            }

            return new JavascriptResponse(true, responseValue);
        }

        /// <summary>
        /// Executes script text in the page. A failure is only logged, so the caller gets no signal
        /// that the script did not run.
        /// </summary>
        public override void ExecuteScript(string script)
        {
            using var p = new Footprint<Browser>(new object[] { null, ", Script=", script });
            try
            {
                this._axBrowserCtrl.ExecScript(script);
            }
            catch (Exception e)
            {
                Log<Browser>.LogException(e, "IeBrowserCtrl.ExecuteScript()");
            }
        }

        /// <summary>
        /// Calls a method on a script object through late-bound reflection. jsObject must not be
        /// null, because GetType is called on it for the footprint before the try block. The
        /// footprint label is built before a null methodName is replaced by an empty string.
        /// </summary>
        public override IJavascriptResponse InvokeJsObjectMethod(object jsObject, string methodName, object[] methodParams)
        {
            using var p = new Footprint<Browser>(GetScriptFootprintParams("Method Call", jsObject.GetType().Name + "." + methodName, methodParams));
            if (methodName == null) methodName = "";
            try
            {
                return new JavascriptResponse(true, jsObject.GetType().InvokeMember(methodName, BindingFlags.InvokeMethod, null, jsObject, methodParams));
            }
            catch (Exception e)
            {
                return new JavascriptResponse(false, e.Message);
            }
        }

        /// <summary>
        /// Created on first access and then cached. It stays null while the control runs in a
        /// remote context, so callers must handle null.
        /// </summary>
        public override IWebDebugTools DebugTools {
            get {
                if (_debugTools == null && !IsRunningInRemoteContext) _debugTools = new IeWebDebugTools(this); 
                return _debugTools; 
            }
        }

        /// <summary>
        /// The steps run in this order: base cleanup, detaching the native handlers, disposing the
        /// native control, then removing this instance from the static routing state. The instance
        /// stops being the active control only if it still is, and it releases its frame name only
        /// if the registry entry still points to it. Last, the debug tools lose their document
        /// reference.
        /// </summary>
        public override void Dispose()
        {
            using var p = new Footprint<Browser>();
            base.Dispose();
            UnregisterEventHandlers();
            this._axBrowserCtrl.Dispose();
            if (_activeBrowserControl == this)
                _activeBrowserControl = null;

            if (_frameName != null && _namedFrames.ContainsKey(_frameName) && _namedFrames[_frameName] == this)
            {
                _namedFrames.Remove(_frameName);
            }

            if (DebugTools != null)
            {
                DebugTools.NativeDocument = null;
                DebugTools.InvalidateDocument();
            }
        }

        /// <summary>
        /// Reads the document text synchronously on the calling thread and only wraps the result in
        /// a task. On failure the exception is logged and the task yields an empty string.
        /// </summary>
        public override Task<string> GetDocumentTextAsync()
        {
            using var p = new Footprint<Browser>();
            string documentText = "";
            try
            {
                documentText = this._axBrowserCtrl.GetDocumentText();
            }
            catch (Exception e)
            {
                Log<Browser>.LogException(e, "IeBrowserCtrl.GetDocumentTextAsync()");
            }
            return Task.Run<String>(() =>
            {
                return documentText;
            });
        }
        
        public override object JavascriptObject
        {
            get { return _javascriptObject;  }
        }


        #endregion

        #region Internal members

        private bool _isRunningInRemoteContext;

        /// <summary>
        /// Switching to true publishes the native control under a moniker name, exposed as
        /// NativeBrowserMonikerName, for access from another process; switching back keeps the old
        /// name. The flag turns off debug tools and external-object wiring. It turns on
        /// preconnects, user-agent adaptation and closing of PDF reader dialogs.
        /// </summary>
        public bool IsRunningInRemoteContext 
        {  
            get { return _isRunningInRemoteContext; } 
            set {
                if(value != _isRunningInRemoteContext)
                {
                    _isRunningInRemoteContext = value;
                    if(_isRunningInRemoteContext)
                    {
                        _nativeBrowserMonikerName = Native.GetMonikerNameForRemotableObject(_axBrowserCtrl);
                    }
                }
            } 
        }

        /// <summary>
        /// If set to <c>true</c> the Original OS provided user agent will be used for the client's standards mode.
        /// Otherwise the client's standards mode will cause a user agent replacement so that the document can see
        /// the requested IE version through the user agent string.
        /// </summary>
        public bool UseOriginalUserAgentForStandardmodes { get; set; }

        private string _nativeBrowserMonikerName;
        public string NativeBrowserMonikerName { get { return _nativeBrowserMonikerName; } }

        /// <summary>
        /// Set by MakeJavascriptObjectAvailable after each non-blank navigation while running
        /// remotely. It holds the name of the last document published that way.
        /// </summary>
        private string _documentMonikerName;
        public string DocumentMonikerName { get { return _documentMonikerName; } }

        /// <summary>
        /// The post data is decoded as UTF-8 into postBody, which is used for tracing and for the
        /// long-URL rewrite below. Navigation flags are passed only when navData is an
        /// IeNavigateData; otherwise null is passed.
        /// </summary>
        public override void Navigate(INavigateData navData)
        {
            var postBody = new Postbody("");
            if((navData.PostData != null) && (navData.PostData.Length > 0))
                postBody.Append(System.Text.Encoding.UTF8.GetString(navData.PostData));

            using var p = new Footprint<Browser>(new object[] { null, ", Url=", navData.Url, ", PostBody=", postBody, ", Headers=", navData.HeaderString, ", TargetFrameName=", navData.TargetFrameName });
            object url = navData.Url;
            object postData = navData.PostData;
            object headers = navData.HeaderString;
            object targetFrameName = navData.TargetFrameName;

            if (navData.Url.Length > 2048)
            {
                var uri = new Uri(navData.Url);
                var urlBuilder = uri.AbsoluteUri;
                int indexOfParams = urlBuilder.IndexOf('?');
                if (indexOfParams >= 0)
                    urlBuilder = urlBuilder.Substring(0, indexOfParams);

                var query = new UrlQueryString(uri.Query);
                postBody.Append(query);

                var unprotectedurl = uri.AbsoluteUri;
                // Both strings are passed by reference, so urlBuilder may be changed here. The
                // value after this call is both navigated to and cached.
                BaseUrlUtil.AddIntentIfNeeded(ref urlBuilder, ref unprotectedurl);

                url = urlBuilder;
                postData = System.Text.Encoding.UTF8.GetBytes(postBody.AsStringQuery);

                var navD = new NavigateData();
                navD.AddHeaders(navData.HeaderString);
                // Any existing Content-Type header is overwritten, because the body is now
                // form-urlencoded in every case.
                if (!navD.Headers.ContainsKey("Content-Type"))
                    navD.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                else navD.Headers["Content-Type"] = "application/x-www-form-urlencoded";

                headers = navD.HeaderString;

                _cachedPostData = new KeyValuePair<string, byte[]>(urlBuilder, (byte[])postData);
                Log<Browser>.Verbose("Url length exceeds limit of 2048 chars. We need to shorten URL and translate to POST request: Url=" + urlBuilder + ", PostBody=" + postBody + ", Headers=" + navD.HeaderString + ", TargetFrameName=" + navData.TargetFrameName);
            }

            object flags = (navData as IeNavigateData)?.Flags;

            this._axBrowserCtrl.Navigate2(ref url, ref flags, ref targetFrameName, ref postData, ref headers);
        }

        /// <summary>
        /// A null URL is ignored. A long URL goes through the INavigateData overload so the POST
        /// conversion applies; a shorter one calls Navigate2 with only the URL.
        /// </summary>
        public override void Navigate(string urlString)
        {
            using var p = new Footprint<Browser>(new object[] { null, ", Url=", urlString });
            if (urlString == null) return;
            if (urlString.Length > 2048)
            {
                var navD = new IeNavigateData
                {
                    Url = urlString
                };

                Navigate(navD);
            } else {
                object url = urlString;
                _axBrowserCtrl.Navigate2(ref url);
            }
        }

        /// <summary>
        /// Base URL and POST body of the last long-URL conversion. HandleDocumentComplete consumes
        /// and clears it when a top-level document with that base URL completes.
        /// </summary>
        private KeyValuePair<string, byte[]> _cachedPostData;

        /// <summary>
        /// Also makes this control the target of the static interceptor callbacks. Passing
        /// completely=true sends the complete-refresh flag; false sends the normal one.
        /// </summary>
        public override void Refresh(bool completely)
        {
            using var p = new Footprint<Browser>();
            _activeBrowserControl = this;

            object flags = completely ? (int)E_REFRESH_FLAGS.CompleteRefresh : (int)E_REFRESH_FLAGS.NormalRefresh;
            this._axBrowserCtrl.Refresh2(ref flags);
        }

        /// <summary>
        /// Any exception from GoBack is swallowed. CanGoBack tells whether the native control
        /// currently enables going back.
        /// </summary>
        public override void Back()
        {
            using var p = new Footprint<Browser>();
            try
            {
                _axBrowserCtrl?.GoBack();
            }
            catch (Exception) { }
        }

        #endregion

        public Type DebugToolsType
        {
            get { return typeof(IeWebDebugTools); }
        }

        /// <summary>
        /// Write-only. The enum's integer value is sent as the native zoom command's argument
        /// without prompting the user, and nothing is read back.
        /// </summary>
        public override FontSize FontSize
        {
            set
            {
                object zoomValue = (int)value;
                object optionValue = null;
                _axBrowserCtrl?.ExecWB(BrowserUtil.OLECMDID.OLECMDID_ZOOM, BrowserUtil.OLECMDEXECOPT.OLECMDEXECOPT_DONTPROMPTUSER, ref zoomValue, ref optionValue);
            }
        }

        /// <summary>
        /// Guards StartHttpInterception so the static handlers are subscribed once per process.
        /// _activeBrowserControl is set by the constructor, Refresh and BeforeNavigate2 handling,
        /// and it is cleared only when that same instance is disposed.
        /// </summary>
        private static Boolean _httpInterceptionStarted = false;
        private static IeBrowserCtrl _activeBrowserControl = null;

        /// <summary>
        /// Starts the cookie handler's interception and subscribes the four static interceptor
        /// handlers. Any later call returns immediately.
        /// </summary>
        public static void StartHttpInterception()
        {
            if(_httpInterceptionStarted)
                return;
            _httpInterceptionStarted = true;

            CookieHandler.Instance.StartHttpInterception();
            HttpInterceptor.Instance.HttpInterceptorRequest += HttpInterceptorRequest;
            HttpInterceptor.Instance.HttpInterceptorResponse += HttpInterceptorResponse;
            HttpInterceptor.Instance.HttpInterceptorEmulationModeMissing += HttpInterceptorEmulationModeMissing;
            HttpInterceptor.Instance.HttpInterceptorSecurityIssue += HttpInterceptorSecurityIssue;
        }

        /// <summary>
        /// Acts only when the active control has CertificateIssue subscribers. If a subscriber
        /// cancels while the control shows about:blank, a res: page or the failing URL itself,
        /// navigation is stopped and the control loads about:blank. In every other case only the
        /// intercepted request is cancelled and the current page stays.
        /// </summary>
        private static void HttpInterceptorSecurityIssue(object sender, HttpInterceptor.HttpInterceptorSecurityIssueArgs e)
        {
            if (_activeBrowserControl?.CertificateIssue != null)
            {
                using var p = new Footprint<Browser>(new object[] { null, ", CurrentTopLevelUrl=", _activeBrowserControl?._currentTopLevelUrl, ", Url=", e.Url });
                var args = new CertificateIssueEventArgs(e.Url, 524288u, true);
                _activeBrowserControl.CertificateIssue(sender, args);
                if (args.Cancel)
                {
                    if (_activeBrowserControl._axBrowserCtrl.LocationURL == "about:blank" || _activeBrowserControl._axBrowserCtrl.LocationURL == e.Url || _activeBrowserControl._axBrowserCtrl.LocationURL.StartsWith("res:"))
                    {
                        _activeBrowserControl.Stop();
                        _activeBrowserControl.Navigate("about:blank");
                    }
                    else e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Creates the COM security manager from its CLSID on first use and reuses that single
        /// instance for all later calls.
        /// </summary>
        private static IInternetSecurityManager IInternetSecurityManagerInstance
        {
            get
            {
                if (__internetSecurityManager == null)
                {
                    Type type = Type.GetTypeFromCLSID(Guids.CLSID_InternetSecurityManager);
                    object o = Activator.CreateInstance(type);
                    __internetSecurityManager = (IInternetSecurityManager)o;
                }
                return __internetSecurityManager;
            }
        }

        /// <summary>
        /// Returns true when either of two registry checks asks for compatibility mode. First, for
        /// an intranet-zone URL, an IntranetCompatibilityMode value of 1 is looked up in HKCU. HKLM
        /// is read only when HKCU has no such value, so an HKCU value other than 1 overrides HKLM.
        /// Second, the user's stored domain list is parsed, and the URL's host is matched against
        /// each domain and its subdomains.
        /// </summary>
        private static bool IsDomainConfiguredForCompatibilityModeinIE(string url)
        {
            using var p = new Footprint<Browser>(new object[] { null, ", Url=", url });
            uint zoneValue;
            IInternetSecurityManagerInstance.MapUrlToZone(url, out zoneValue, 0);
            if (zoneValue == (uint)URLZONE.URLZONE_INTRANET)
            {
                Log.Verbose("Uri is in intranet zone. Checking IntranetCompatibilityMode setting.");
                object regValue;
                if(__hkcu.TryGetValue(@"SOFTWARE\Microsoft\Internet Explorer\BrowserEmulation", "IntranetCompatibilityMode", out regValue))
                {
                    if((int) regValue == 1)
                    {
                        Log.Verbose("IntranetCompatibilityMode is enabled in HKCU. --> Apply compatibility mode.");
                        return true;
                    }
                }
                else  if (__hklm.TryGetValue(@"SOFTWARE\Microsoft\Internet Explorer\BrowserEmulation", "IntranetCompatibilityMode", out regValue))
                {
                    if ((int)regValue == 1)
                    {
                        Log.Verbose("IntranetCompatibilityMode is enabled in HKLM. --> Apply compatibility mode.");
                        return true;
                    }
                }
            }

            Log.Verbose("Checking user-defined compatibility mode domains.");
            object value;
            // The list is a binary blob. Parsing starts at byte 24. Each entry stores its
            // character count as a little-endian 16-bit value at entry offsets 16 and 17, followed
            // by that many UTF-16 characters from offset 18. For example, count bytes 0x0B, 0x00
            // give 11 characters, which is 22 bytes of text, so the next entry starts 18 + 22 = 40
            // bytes later. The loop stops when 18 or fewer bytes remain.
            if (__hkcu.TryGetValue(@"SOFTWARE\Microsoft\Internet Explorer\BrowserEmulation\ClearableListData", "UserFilter", out value))
            {
                var source = (byte[])value;
                var domains = new List<string>();
                int index = 24;
                while (index + 18 < source.Length)
                {
                    int length = source[index + 16] + (source[index + 17] << 8);
                    var domain = System.Text.Encoding.Unicode.GetString(source, index + 18, length * 2);
                    Log.Verbose("Found user-defined compatibility mode domain '" + domain + "'.");
                    domains.Add(domain);
                    index += 18 + length * 2;
                }
                if(domains.Count > 0)
                {
                    Uri uri = TryParseUri(url);
                    if (uri != null)
                    {
                        var host = uri.Host;
                        foreach (var domain in domains)
                        {
                            if (CookieStore.IsEqualOrSubDomain(domain, host))
                            {
                                Log.Verbose("Host '" + host + "' is contained in domain '" + domain + ". --> Apply compatibility mode.");
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        private static string RemoveAnchor(string url)
        {
            var actUrl = url;
            if (actUrl != null)
            {
                var anchorIdx = actUrl.IndexOf('#');
                if (anchorIdx > 0)
                    actUrl = actUrl.Substring(0, anchorIdx);
            }

            return actUrl;
        }

        /// <summary>
        /// Answers which emulation mode to inject into a response that has none. The default mode
        /// is returned only for the active control's top-level document. That requires no frame
        /// navigation in progress, injection enabled, a response URL equal to the current URL
        /// without its anchor, and a value supplied by SetDefaultEmulationMode. Every other case
        /// gets "none". With no active control, EmulationMode is left untouched.
        /// </summary>
        private static void HttpInterceptorEmulationModeMissing(object sender, HttpInterceptor.HttpInterceptorEmulationModeMissingArgs e)
        {
            if (_activeBrowserControl != null)
            {
                using var p = new Footprint<Browser>(new object[] { null, ", CurrentTopLevelUrl=", _activeBrowserControl._currentTopLevelUrl, ", Url=", e.Url, ", IsNavigatingInFrame=", _activeBrowserControl._isNavigatingInFrame });

                if (_activeBrowserControl._isNavigatingInFrame || !HttpInterceptor.Instance.EmulationModeInjectionEnabled || RemoveAnchor(_activeBrowserControl._currentUrl) != e.Url || _activeBrowserControl._defaultEmulationMode == null)
                {
                    e.EmulationMode = "none";
                    return;
                }
                e.EmulationMode = _activeBrowserControl._defaultEmulationMode;

            }
        }

        /// <summary>
        /// Returns null for an empty string or an unparsable URL. If parsing fails and the URL has
        /// a '?' after position 0, it is retried without its query, so a malformed query can still
        /// yield a host. Only the final failure is logged as a warning.
        /// </summary>
        private static Uri TryParseUri(string url)
        {
            if (url.IsSet())
            {
                try
                {
                    return new Uri(url);
                }
                catch (UriFormatException)
                {
                    int index = url.IndexOf('?');
                    if (index > 0)
                    {
                        Log.Verbose("Url string '" + url + "' is not wellformed. Evaluating url without query.");
                        url = url.Substring(0, index);
                        try
                        {
                            return new Uri(url);
                        }
                        catch (UriFormatException) { }
                    }
                }
                Log.Warn("Url string '" + url + "' is not wellformed. Cannot construct URI!");
            }
            return null;
        }

        /// <summary>
        /// Runs for each intercepted request on behalf of the active control, in three steps. First
        /// comes an optional HTTPS preconnect. Next, ResourceDownloadStarting is raised and its
        /// Cancel is copied back to the request. Last, cookies are synced. An unparsable URL skips
        /// the preconnect and the cookie sync but still raises the event.
        /// </summary>
        private static void HttpInterceptorRequest(object sender, HttpInterceptor.HttpInterceptorRequestArgs e)
        {
            using var p = new Footprint<Browser>(new object[] { null, ", Url=", e.Url, ", Headers=", e.Headers });
            if (_activeBrowserControl != null)
            {
                string url = e.Url;
                Uri uri = TryParseUri(url);
                if (uri == null)
                {
                    Log.Warn("Skipping cookie sync for url '" + url + "'!");
                }

                if (HttpInterceptor.Instance.PreconnectCrossSites && _activeBrowserControl.IsRunningInRemoteContext)
                {
                    if (uri?.Scheme == "https")
                    {
                        string host = uri.Host + ":" + uri.Port;
                        Log.Verbose("Checking connection to host '" + host + "'.");
                        if (!_connectedHosts.Contains(host))
                        {
                            Log.Verbose("Host '" + host + "' is not connected yet.");
                            _connectedHosts.Add(host);

                            if (url != _activeBrowserControl._currentUrl)
                            {
                                Log.Verbose("Sending HEAD request to Url '" + url + "' to establish connection.");
                                // The active control's window handle is stored in a static
                                // property of WinInetHttpRequest before the HEAD request is
                                // created. The request is sent without cookies.
                                WinInetHttpRequest.ActiveWindowHandle = _activeBrowserControl._axBrowserCtrl.Handle;
                                WinInetHttpRequest request = new WinInetHttpRequest(uri, "HEAD");
                                request.Flags.Add(Native.InetRequestFlags.INTERNET_FLAG_NO_COOKIES);
                                request.Send(10000, false);
                            }
                            else
                            {
                                Log.Verbose("Url '" + url + "' is main document --> Let protocol handler establish the connection.");
                            }
                        }
                    }
                }

                if (_activeBrowserControl.ResourceDownloadStarting != null)
                {
                    var args = new ResourceDownloadEventArgs(e.Url, e.Headers);
                    _activeBrowserControl.ResourceDownloadStarting(sender, args);
                    e.Cancel = args.Cancel;
                }

                if(_activeBrowserControl.SyncLocalCookies != null && uri != null)
                {
                    // Cookies are synced only when the scheme is empty or starts with http, which
                    // covers http and https.
                    if(!(uri.Scheme.IsSet()) || uri.Scheme.StartsWith("http", StringComparison.InvariantCultureIgnoreCase))
                    {
                        var localCookies = _activeBrowserControl.SyncLocalCookies(url);
                        if(localCookies != null)
                        {
                            foreach (var syncCookie in localCookies)
                            {
                                Log.Verbose("Setting WinInet cookie for Url=" + url + ", Name=" + syncCookie.Name + ", Value=" + syncCookie.Value + ", Path=" + syncCookie.Path + ", Expired=" + syncCookie.Expired);
                                WinInetHelper.SetCookie(uri, syncCookie);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// First lets ResourceDownloaded subscribers inspect and cancel the response. Then, in a
        /// remote context, a non-cancelled response with a content-type header line containing
        /// application/pdf starts one background task. The break ends the header scan after the
        /// first match, so each response starts at most one task.
        /// </summary>
        private static void HttpInterceptorResponse(object sender, HttpInterceptor.HttpInterceptorResponseArgs e)
        {
            using var p = new Footprint<Browser>(new object[] { null, ", Url=", e.Url, ", ResponseHeaders=", e.Response });
            if(_activeBrowserControl?.ResourceDownloaded != null)
            {
                var args = new ResourceDownloadEventArgs(e.Url, e.Response);
                _activeBrowserControl.ResourceDownloaded(sender, args);
                e.Cancel = args.Cancel;
            }

            if ((_activeBrowserControl?.IsRunningInRemoteContext ?? false) && !e.Cancel && e.Response.IsSet())
            {
                var headers = e.Response.Split(new char[]{'\n', '\r'});
                foreach (var header in headers)
                {
                    if (header.ToLowerInvariant().Contains("content-type:") && header.ToLowerInvariant().Contains("application/pdf"))
                    {
                        Log<Browser>.Verbose("PDF download detected. Trying to auto-close acrobat reader warning dialog.");
                        var scanStart = DateTime.Now;
                        // The task polls every 100 ms for up to 5 seconds, looking only at reader
                        // processes started at or after the response time. The first window of the
                        // standard dialog class found in any of their threads is sent the close
                        // command, which ends the polling. Every exception is caught and logged,
                        // so the task does not fault.
                        Task.Run(async () =>
                        {
                            try
                            {
                                bool acrobatDialogFound = false;
                                while(DateTime.Now - scanStart < TimeSpan.FromSeconds(5) && !acrobatDialogFound)
                                {
                                    await Task.Delay(100);
                                    var arProcs = Process.GetProcessesByName("AcroRd32");

                                    foreach (var process in arProcs)
                                    {
                                        if (!process.HasExited && process.StartTime >= scanStart)
                                        {
                                            Log<Browser>.Verbose("Scanning for Dialog windows in acrobat reader process #" + process.Id);
                                            foreach (ProcessThread thread in process.Threads)
                                            {
                                                Native.EnumThreadWindows((uint)thread.Id, (hwnd, lParam) => {
                                                    try {
                                                        var classname = Native.GetWindowClassName(hwnd);
                                                        if (classname == "#32770") {
                                                            Log<Browser>.Verbose("Found dialog window with HWND " + hwnd.ToString("X") + " for Thread " + thread.Id + " in Process " + process.Id + ". Sending SC_CLOSE command.");
                                                            acrobatDialogFound = true;
                                                            Native.PostMessage(hwnd, Native.WM.WM_SYSCOMMAND, new IntPtr(SC_CLOSE), IntPtr.Zero);
                                                            return false;
                                                        }
                                                    } catch(Exception ex) {
                                                        Log<Browser>.Verbose("Exception in Native.EnumThreadWindows for Thread " + thread.Id + " in Process " + process.Id + ": " + ex.Message);
                                                    }
                                                    return true; 
                                                }, IntPtr.Zero);
                                            }
                                        }
                                    }
                                }
                            } catch(Exception ex) {
                                Log<Browser>.Verbose("Exception when scanning for dialog windows in acrobat reader processes: " + ex.Message);
                            }
                        }
                        );
                        break;
                    }
                }
            }
        }

        #region IEBrowserCtrl members

        /// <summary>
        /// Script object of the current document, refreshed by MakeJavascriptObjectAvailable after
        /// each non-blank navigation. If GetScript throws, the previous value stays.
        /// </summary>
        private object _javascriptObject = null;

        #endregion

        #region Events declaration

        /// <summary>
        /// A popup navigation held back by OnFirstBeforeNavigate2 until an about:blank document has
        /// loaded. OnSecondDocumentComplete replays it and then clears it.
        /// </summary>
        private NavigateData _postPonedNavigation;

        /// <summary>
        /// Set when a NavigationStarting subscriber cancels a navigation and its URL differs from
        /// the original. UpdateReadystate starts it once ReadyState reaches Complete.
        /// </summary>
        private NavigateData _scheduledNavigation;

        /// <summary>
        /// Injected by ScanDocumentForFavicon. It scans link elements whose rel contains "icon" at
        /// once and then every 2 s. While nothing has been found, it calls the callback after each
        /// scan, even with an empty list. The first scan after links were found clears the timer,
        /// and the fifth scan stops it in any case. The callback argument exposes getCount and
        /// getElement, which FavIconCallback.call reads through late binding.
        /// </summary>
        private static string _scanFavIconScript = @"nwbcFavIconScanner = { 
    FavIconLinks: [],
    ScanCount: 0,
    Scan: function() {
      nwbcFavIconScanner.ScanCount++;
      if(nwbcFavIconScanner.FavIconLinks.length == 0) {
        var links = document.getElementsByTagName('link');
        for(var i = 0; i < links.length; i++) {
          if((links[i].rel.toLowerCase() == 'icon') || (links[i].rel.toLowerCase().indexOf('icon') >= 0)) {
            nwbcFavIconScanner.FavIconLinks.push({""rel"": links[i].rel, ""href"": links[i].href, ""type"": links[i].type, ""sizes"": links[i].sizes});
          }
        }
        nwbcFavIconScanner.Callback.call({elements: nwbcFavIconScanner.FavIconLinks, getCount: function() {return nwbcFavIconScanner.FavIconLinks.length;}, getElement: function(index) {return nwbcFavIconScanner.FavIconLinks[index];}});
      }
      else
        clearInterval(nwbcFavIconScanner.Timer);
      if(nwbcFavIconScanner.ScanCount == 5)
        clearInterval(nwbcFavIconScanner.Timer);
    },
    Start: function() {
      this.Timer = setInterval(this.Scan, 2000);
      this.Scan();
    },
    Timer: null,
    Callback: {call: function(value){}},
    SetCallback: function(cb) {this.Callback = cb;}
  }";

        /// <summary>
        /// IconPixels holds the area (width × height) of the declared size closest to
        /// preferredIconPixels, which is 1024 (32×32). A value of 0 means no size could be parsed.
        /// </summary>
        private class FavIconLink
        {
            internal string Purpose;
            internal string Url;
            internal string MimeType;
            internal int IconPixels;
            internal int preferredIconPixels = 1024;
        }

        /// <summary>
        /// Marked COM-visible so the page script can call its call method as the scanner callback.
        /// Each instance keeps the document URL it was created for. Each call turns the script's
        /// link list into FavIconLink objects and passes them to OnFavIconsScanned.
        /// </summary>
        [ClassInterface(ClassInterfaceType.AutoDual)]
        [Guid("A5A40C9F-5EA6-414F-AC68-4A6516A209BF")]
        [ComVisible(true)]
        public class FavIconCallback
        {
            private IeBrowserCtrl _parent;
            private String _docUri;

            internal FavIconCallback(IeBrowserCtrl parent, String docUri)
            {
                _parent = parent;
                _docUri = docUri;
            }

            /// <summary>
            /// A failed getCount returns without notifying the parent, while a failed element is
            /// logged and skipped. Links without href or rel are dropped. OnFavIconsScanned is
            /// called even with an empty list, and in that case it falls back to /favicon.ico.
            /// </summary>
            public void call(object value)
            {
                if (value != null)
                {
                    Type t = value.GetType();
                    int count = 0;
                    try
                    {
                        count = (int)t.InvokeMember("getCount", BindingFlags.InvokeMethod, null, value, new object[] { });
                    }
                    catch (Exception e)
                    {
                        Log.LogException(e, "FavIconCallback get Array length");
                        return;
                    }
                    var favIconLinks = new List<FavIconLink>();
                    if (count > 0)
                    {
                        for (int i = 0; i < count; i++)
                        {
                            try
                            {
                                object link = t.InvokeMember("getElement", BindingFlags.InvokeMethod, null, value, new object[] { i });
                                if (link != null)
                                {
                                    FavIconLink favIconLink = new FavIconLink();
                                    favIconLink.Url = ReadLinkProperty(link, "href");
                                    favIconLink.Purpose = ReadLinkProperty(link, "rel");
                                    favIconLink.MimeType = ReadLinkProperty(link, "type");
                                    var size = ReadLinkProperty(link, "sizes");
                                    if (size.IsSet())
                                    {
                                        // sizes is a space-separated list such as "16x16 32x32
                                        // 64x64". Among the parsable entries, the area nearest
                                        // 1024 wins. Here 256 is off by 768, 1024 by 0 and 4096 by
                                        // 3072, so 1024 is kept. Entries such as "any" are
                                        // ignored.
                                        var sizes = size.Split(' ');
                                        foreach (var s in sizes)
                                        {
                                            var pixels = s.ToLowerInvariant().Split('x');
                                            int x, y;
                                            if (pixels.Length == 2 && Int32.TryParse(pixels[0], out x) && Int32.TryParse(pixels[1], out y))
                                            {
                                                int pix = x * y;
                                                if (favIconLink.IconPixels == 0 || Math.Abs(pix - favIconLink.preferredIconPixels) < Math.Abs(favIconLink.IconPixels - favIconLink.preferredIconPixels))
                                                {
                                                    favIconLink.IconPixels = pix;
                                                }
                                            }
                                        }
                                    }

                                    if (favIconLink.Url.IsSet() && favIconLink.Purpose.IsSet())
                                    {
                                        Log.Verbose("Favicon link found: " + favIconLink.Url);
                                        favIconLinks.Add(favIconLink);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Log.LogException(e, "FavIconCallback get Array element");
                            }
                        }
                    }
                    _parent?.OnFavIconsScanned(favIconLinks, _docUri);
                }
            }

            /// <summary>
            /// Reads a property by a late-bound get. Any failure, including a value that is not a
            /// string, yields null.
            /// </summary>
            private String ReadLinkProperty(object link, string name)
            {
                Type t = link.GetType();
                try
                {
                    return (string)t.InvokeMember(name, BindingFlags.GetProperty, null, link, new object[] { });
                }
                catch (Exception) { }
                return null;
            }
        }

        private void OnFavIconsScanned(List<FavIconLink> favIconLinks, string docUri)
        {
            using var p = new Footprint<Browser>(new object[] {null, ", url=", docUri, ", links:" + favIconLinks.Count});
            try
            {
                string faviconUrl = "";
                FavIconLink best = null;
                foreach (var link in favIconLinks)
                {
                    if (link.MimeType?.ToLowerInvariant().Contains("/svg") ?? false)
                        continue;
                    if (best == null)
                    {
                        best = link;
                    }
                    else
                    {
                        int valuePurpose = EvaluateFavicon(link.Purpose);
                        int bestPurpose = EvaluateFavicon(best.Purpose);
                        if (valuePurpose > bestPurpose)
                        {
                            best = link;
                        }
                        else if (valuePurpose == bestPurpose)
                        {
                            if (best.IconPixels > 0)
                            {
                                if (link.IconPixels == 0 || Math.Abs(link.IconPixels - link.preferredIconPixels) < Math.Abs(best.IconPixels - best.preferredIconPixels))
                                {
                                    best = link;
                                }
                            }
                        }
                    }
                }

                if (best != null)
                    faviconUrl = best.Url;
                if (faviconUrl == "")
                    faviconUrl = "/favicon.ico";
                if (Uri.IsWellFormedUriString(faviconUrl, UriKind.Relative) && Uri.IsWellFormedUriString(docUri, UriKind.Absolute))
                {
                    if (docUri.StartsWith("http"))
                        faviconUrl = new Uri(new Uri(docUri), faviconUrl).AbsoluteUri;
                }
                if (Uri.IsWellFormedUriString(faviconUrl, UriKind.Absolute) && FaviconUrlChanged != null)
                {
                    _axBrowserCtrl.BeginInvoke((Action)(() =>
                    {
                        FaviconUrlChanged?.Invoke(this, new WebResourceEventArgs(faviconUrl, true));
                    }));
                }
            }
            catch (Exception e)
            {
                Log.LogException(e, "OnFavIconsScanned()");
            }
        }

        /// <summary>
        /// Scores a rel value: 1 for containing "icon", plus 2 for exactly "icon" or plus 1 for
        /// exactly "shortcut icon". So "icon" scores 3, "shortcut icon" 2 and "apple-touch-icon" 1.
        /// Null and other values score 0.
        /// </summary>
        private int EvaluateFavicon(String purpose)
        {
            int value = 0;
            if (purpose.IsSet())
            {
                purpose = purpose.ToLowerInvariant().Trim();
                if (purpose.Contains("icon"))
                    value++;
                if (purpose == "shortcut icon")
                    value++;
                else if (purpose == "icon")
                    value += 2;
            }
            return value;
        }

        /// <summary>
        /// Evaluates the scanner script with eval, whose result is the scanner object assigned by
        /// the script. The object then gets a new callback bound to docUri and is started. Nothing
        /// is done for about:blank.
        /// </summary>
        protected void ScanDocumentForFavicon(string docUri)
        {
            if (!"about:blank".Equals(docUri))
            {
                object favIconScanner = EvaluateScript("eval",new object[] { _scanFavIconScript }).Result;
                InvokeJsObjectMethod(favIconScanner, "SetCallback", new object[] { new FavIconCallback(this, docUri) });
                InvokeJsObjectMethod(favIconScanner, "Start", new object[] { });
            }
        }

        #endregion

        #region WebControl overrides

        /// <summary>
        /// Fetches the document's script object after a navigation; a failure is swallowed and
        /// leaves the previous object. In a remote context the current document is also published
        /// under a moniker name. Returns whether a script object is now present.
        /// </summary>
        private bool MakeJavascriptObjectAvailable()
        {
            using var p = new Footprint<Browser>();

            try
            {
                _javascriptObject = _axBrowserCtrl.GetScript();
            }
            catch (Exception) { }

            if (IsRunningInRemoteContext)
            {
                try
                {
                    if (_axBrowserCtrl.document != null)
                    {
                        _documentMonikerName = Native.GetMonikerNameForRemotableObject(_axBrowserCtrl.document);
                    }
                }
                catch (Exception e)
                {
                    Log.LogException(e, "MakeJavascriptObjectAvailable");
                }
            }

            return _javascriptObject != null;
        }
        #endregion

        #region Events

        /// <summary>
        /// Set once RegisterEventHandlers has run. Until then UnregisterEventHandlers does nothing
        /// and TryLeavePage completes at once.
        /// </summary>
        private bool _registerComplete;

        /// <summary>
        /// Attaches every regular native handler and the shared timer tick, then enables
        /// RegisterAsBrowser. Only OnFirstBeforeNavigate2 or OnSecondBeforeNavigate2 calls it, and
        /// each detaches itself before doing so, so it runs at most once per control.
        /// </summary>
        private void RegisterEventHandlers()
        {
            using var p = new Footprint<Browser>();
            _axBrowserCtrl.BeforeNavigate2 += new AxBrowserUtil.INativeBrowserEvents_BeforeNavigate2EventHandler(OnBeforeNavigate2);
            _axBrowserCtrl.DocumentComplete += new AxBrowserUtil.INativeBrowserEvents_DocumentCompleteEventHandler(OnDocumentComplete);
            _axBrowserCtrl.FileDownload += new AxBrowserUtil.INativeBrowserEvents_FileDownloadEventHandler(OnFileDownload);
            _axBrowserCtrl.NavigateComplete2 += new AxBrowserUtil.INativeBrowserEvents_NavigateComplete2EventHandler(OnNavigateComplete2);
            _axBrowserCtrl.NavigateError += new AxBrowserUtil.INativeBrowserEvents_NavigateErrorEventHandler(OnNavigateError);
            _axBrowserCtrl.NewWindow3 += new AxBrowserUtil.INativeBrowserEvents_NewWindow3EventHandler(OnNewWindow3);
            _axBrowserCtrl.OnUserNewWindow += new EventHandler(OnUserNewWindow);
            _axBrowserCtrl.OnUserRefresh += new EventHandler(OnUserRefresh);
            _axBrowserCtrl.OnUserRefreshCompletely += new EventHandler(OnUserRefreshCompletely);
            _axBrowserCtrl.SetSecureLockIcon += new AxBrowserUtil.INativeBrowserEvents_SetSecureLockIconEventHandler(OnSetSecureLockIcon);
            _axBrowserCtrl.TitleChange += new AxBrowserUtil.INativeBrowserEvents_TitleChangeEventHandler(OnTitleChange);
            _axBrowserCtrl.WindowClosing += new AxBrowserUtil.INativeBrowserEvents_WindowClosingEventHandler(OnWindowClosing);
            _axBrowserCtrl.OnScriptError += new AxBrowserUtil.INativeBrowserEvents_OnScriptErrorEventHandler(OnScriptError);
            _axBrowserCtrl.DownloadBegin += new EventHandler(OnDownloadBegin);
            _axBrowserCtrl.DownloadComplete += new EventHandler(OnDownloadComplete);
            _axBrowserCtrl.OnUserZoomChanged += new EventHandler(OnUserZoomChanged);
            _axBrowserCtrl.CommandStateChange += new AxBrowserUtil.INativeBrowserEvents_CommandStateChangeEventHandler(OnCommandStateChange);
            DatabindingTimer.Instance.Tick += new EventHandler(UpdateReadystate);
            _axBrowserCtrl.RegisterAsBrowser = true;
            _registerComplete = true;
        }

        /// <summary>
        /// Removing newly created delegates works because delegate equality compares target and
        /// method. Removing the timer tick lowers the shared timer's listener count and may stop
        /// the timer.
        /// </summary>
        private void UnregisterEventHandlers()
        {
            using var p = new Footprint<Browser>();
            if (!_registerComplete)
                return;
            _axBrowserCtrl.BeforeNavigate2 -= new AxBrowserUtil.INativeBrowserEvents_BeforeNavigate2EventHandler(OnBeforeNavigate2);
            _axBrowserCtrl.DocumentComplete -= new AxBrowserUtil.INativeBrowserEvents_DocumentCompleteEventHandler(OnDocumentComplete);
            _axBrowserCtrl.FileDownload -= new AxBrowserUtil.INativeBrowserEvents_FileDownloadEventHandler(OnFileDownload);
            _axBrowserCtrl.NavigateComplete2 -= new AxBrowserUtil.INativeBrowserEvents_NavigateComplete2EventHandler(OnNavigateComplete2);
            _axBrowserCtrl.NavigateError -= new AxBrowserUtil.INativeBrowserEvents_NavigateErrorEventHandler(OnNavigateError);
            _axBrowserCtrl.NewWindow3 -= new AxBrowserUtil.INativeBrowserEvents_NewWindow3EventHandler(OnNewWindow3);
            _axBrowserCtrl.OnUserNewWindow -= new EventHandler(OnUserNewWindow);
            _axBrowserCtrl.OnUserRefresh -= new EventHandler(OnUserRefresh);
            _axBrowserCtrl.OnUserRefreshCompletely -= new EventHandler(OnUserRefreshCompletely);
            _axBrowserCtrl.SetSecureLockIcon -= new AxBrowserUtil.INativeBrowserEvents_SetSecureLockIconEventHandler(OnSetSecureLockIcon);
            _axBrowserCtrl.TitleChange -= new AxBrowserUtil.INativeBrowserEvents_TitleChangeEventHandler(OnTitleChange);
            _axBrowserCtrl.WindowClosing -= new AxBrowserUtil.INativeBrowserEvents_WindowClosingEventHandler(OnWindowClosing);
            _axBrowserCtrl.OnScriptError -= new AxBrowserUtil.INativeBrowserEvents_OnScriptErrorEventHandler(OnScriptError);
            _axBrowserCtrl.DownloadBegin -= new EventHandler(OnDownloadBegin);
            _axBrowserCtrl.DownloadComplete -= new EventHandler(OnDownloadComplete);
            _axBrowserCtrl.OnUserZoomChanged -= new EventHandler(OnUserZoomChanged);
            _axBrowserCtrl.CommandStateChange -= new AxBrowserUtil.INativeBrowserEvents_CommandStateChangeEventHandler(OnCommandStateChange);
            DatabindingTimer.Instance.Tick -= new EventHandler(UpdateReadystate);
        }

        /// <summary>
        /// A frame's dispatch object differs from the control's Application object, so equality
        /// with Application marks the top-level document.
        /// </summary>
        private bool IsTopLevel(object pDisp)
        {
            return pDisp == _axBrowserCtrl.Application;
        }

        /// <summary>
        /// Frames accept any non-empty URL; top-level documents accept only http:, https:, res: and
        /// about:, compared case-insensitively. An unsupported top-level URL skips script access,
        /// NavigationCompleted and DomContentLoaded.
        /// </summary>
        private bool IsProtocolSupported(string url, bool topLevel)
        {
            if (!url.IsSet())
                return false;
            if (!topLevel)
                return true;
            return url.StartsWith("http:", StringComparison.InvariantCultureIgnoreCase)
                || url.StartsWith("https:", StringComparison.InvariantCultureIgnoreCase)
                || url.StartsWith("res:", StringComparison.InvariantCultureIgnoreCase)
                || url.StartsWith("about:", StringComparison.InvariantCultureIgnoreCase);
        }

        private bool _canGoBack;

        /// <summary>
        /// Keeps the latest back-command enable state reported by the native control. CanGoBack
        /// returns it, and it starts as false.
        /// </summary>
        private void OnCommandStateChange(object sender, AxBrowserUtil.INativeBrowserEvents_CommandStateChangeEvent e)
        {
            if((int)BrowserUtil.CommandStateChangeFlags.CSC_NAVIGATEBACK == e.command)
            {
                _canGoBack = e.enable;
            }
        }

        public override bool CanGoBack {  get { return _canGoBack; } }

        #region File Download support

        #region Blendend file download support

        /// <summary>
        /// Download state shared by OnFileDownload and UpdateReadystate. It holds the start time
        /// (null when no download is tracked), whether the download opened inside the browser, and
        /// whether the native control is between DownloadBegin and DownloadComplete. It also holds
        /// the id of the thread showing save dialogs, 0 when none is known.
        /// </summary>
        private DateTime? _fileDownLoadStarted;
        private bool _fileDownloadOpenedInplace;
        private bool _downloading;
        private int _dialogThreadId;

        /// <summary>
        /// For a download that is not the active document, subscribers get FileDownload with
        /// progress 0 and may cancel it; otherwise its start time is recorded for UpdateReadystate
        /// to follow. A later active-document event while a download is tracked marks it as opened
        /// in place. With no FileDownload subscribers, nothing is tracked.
        /// </summary>
        private void OnFileDownload(object sender, AxBrowserUtil.INativeBrowserEvents_FileDownloadEvent ev)
        {
            using var p = new Footprint<Browser>(new object[] { null, ", ActiveDocument=", ev.activeDocument });
            UpdateReadystate();
            if (FileDownload != null)
            {
                if (!ev.activeDocument)
                {
                    var args = new FileDownloadEventArgs(_currentUrl, null, 0);
                    FileDownload(this, args);
                    if (args.Cancel) ev.cancel = true;
                    else _fileDownLoadStarted = DateTime.Now;
                }
                else if (_fileDownLoadStarted != null)
                {
                    _fileDownloadOpenedInplace = true;
                }
            }
        }

        private void OnDownloadBegin(object sender, EventArgs ev)
        {
            using var p = new Footprint<Browser>();
            _downloading = true;
        }

        /// <summary>
        /// Finishes a page leave that TryLeavePage put off because a download was running, and
        /// syncs LocationUrl. IgnoreScriptErrors and EnableElementEvents are pushed to the native
        /// control only when they differ, so changes to them take effect at this point.
        /// </summary>
        private void OnDownloadComplete(object sender, EventArgs ev)
        {
            using var p = new Footprint<Browser>();
            _downloading = false;
            if (_leavingWhileBusyRequested != null)
                LeavePageRegularly();
            base.LocationUrl = _axBrowserCtrl.LocationURL;
            if (IgnoreScriptErrors != _axBrowserCtrl.IgnoreScriptErrors)
                _axBrowserCtrl.IgnoreScriptErrors = IgnoreScriptErrors;
            if (EnableElementEvents != _axBrowserCtrl.EnableElementEvents)
                _axBrowserCtrl.EnableElementEvents = EnableElementEvents;
        }

        #endregion

        #endregion

        /// <summary>
        /// A.k.a OnBeforeNavigate2
        /// </summary>
        /// <remarks>Event handler for event id 250 of AxNativeBrowser (BeforeNavigate2).
        /// Registered in the constructor. After the navigation data is evaluated,
        /// the regular event handlers get registered by RegisterEventHandlers.</remarks>
#pragma warning disable IDE1006 // Naming Styles
        private void OnFirstBeforeNavigate2(object sender, AxBrowserUtil.INativeBrowserEvents_BeforeNavigate2Event ev)
#pragma warning restore IDE1006 // Naming Styles
        {
            // Unhooks itself at once, so it handles only the first navigation. For a control
            // without an Opener, the regular handlers are attached directly and this event is
            // passed on.
            _activeBrowserControl = this;
            _axBrowserCtrl.BeforeNavigate2 -= OnFirstBeforeNavigate2;

            // A popup (Opener set) with a named target first tries TryNavigateInExistingFrame,
            // then any control already registered for that name; either one cancels here.
            // Otherwise this control claims the name.
            if (Opener != null)
            {
                var navData = new IeNavigateData();

                
                navData.Url = ev.uRL as string;
                navData.Flags = ev.flags;
                navData.TargetFrameName = ev.targetFrameName as string;
                navData.PostData = (byte[])(ev.postData);
                navData.AddHeaders(ev.headers as string);

                if (navData.TargetFrameName != null)
                {
                    // try first to navigate in existing frame of the browser application.
                    if ((TryNavigateInExistingFrame?.Invoke(navData)).GetValueOrDefault(false))
                    {
                        ev.cancel = true;
                        return;
                    }

                    if (_namedFrames.ContainsKey(navData.TargetFrameName))
                    {
                        // Actually, this should not injure. We have already tried to navigate inside that frame.
                        IWebBrowserCtrl webBrowser = _namedFrames[navData.TargetFrameName];

                        webBrowser.Navigate(navData);
                        // After the registered control is sent the navigation, NavigationFailed is
                        // raised with that control as its payload, and this navigation is
                        // cancelled.
                        NavigationFailed?.Invoke(this, new NavigationFailedEventArgs(navData.Url, IsTopLevel(ev.pDisp), webBrowser));
                        ev.cancel = true;
                        return;
                    }

                    _frameName = navData.TargetFrameName;
                    _namedFrames.Add(_frameName, this);
                }

                // Outside a remote context, a popup's first non-blank URL is cancelled and
                // postponed. The control waits for its current document, then
                // OnFirstDocumentComplete loads about:blank and OnSecondDocumentComplete replays
                // the saved navigation. OnSecondBeforeNavigate2 then registers the regular
                // handlers.
                if (!"about:blank".Equals(navData.Url, StringComparison.InvariantCultureIgnoreCase) && !IsRunningInRemoteContext)
                {
                    ev.cancel = true;
                    _postPonedNavigation = navData;
                    _axBrowserCtrl.DocumentComplete += OnFirstDocumentComplete;
                    return;
                }
            }

            RegisterEventHandlers();
            OnBeforeNavigate2(sender, ev);
        }

        private string _frameName;

        /// <summary>
        /// Swaps itself for OnSecondDocumentComplete before navigating, so that the about:blank
        /// completion reaches the next step. No BeforeNavigate2 handler is attached during this
        /// about:blank load.
        /// </summary>
        private void OnFirstDocumentComplete(object sender, AxBrowserUtil.INativeBrowserEvents_DocumentCompleteEvent ev)
        {
            _axBrowserCtrl.DocumentComplete -= OnFirstDocumentComplete;
            _axBrowserCtrl.DocumentComplete += new AxBrowserUtil.INativeBrowserEvents_DocumentCompleteEventHandler(OnSecondDocumentComplete);

            Navigate("about:blank");
        }


        /// <summary>
        /// Hooks OnSecondBeforeNavigate2 before replaying, because Navigate raises BeforeNavigate2
        /// for the postponed request.
        /// </summary>
        private void OnSecondDocumentComplete(object sender, AxBrowserUtil.INativeBrowserEvents_DocumentCompleteEvent ev)
        {
            _axBrowserCtrl.DocumentComplete -= OnSecondDocumentComplete;
            _axBrowserCtrl.BeforeNavigate2 += new AxBrowserUtil.INativeBrowserEvents_BeforeNavigate2EventHandler(OnSecondBeforeNavigate2);

            Navigate(_postPonedNavigation);
            _postPonedNavigation = null;
        }

        /// <summary>
        /// Detaches itself, registers the regular handlers, then passes the replayed navigation
        /// straight to OnBeforeNavigate2.
        /// </summary>
        private void OnSecondBeforeNavigate2(object sender, AxBrowserUtil.INativeBrowserEvents_BeforeNavigate2Event ev)
        {
            _axBrowserCtrl.BeforeNavigate2 -= OnSecondBeforeNavigate2;

            RegisterEventHandlers();
            OnBeforeNavigate2(sender, ev);
        }

        /// <summary>
        /// Maps each frame's dispatch object to an id of the form frame_1, frame_2, and so on. The
        /// map is cleared on every top-level navigation, but frameCounter keeps counting, so ids
        /// are not reused during the control's life.
        /// </summary>
        private Dictionary<object, string> _frameIds = new Dictionary<object, string>();
        private int frameCounter;
        /// <summary>
        /// Time of the last top-level NavigateComplete2 that has not yet been followed by a
        /// DocumentComplete. UpdateReadystate uses it to supply a missing top-level
        /// DocumentComplete.
        /// </summary>
        private DateTime? _pendingtopLevelDocumentComplete;

        /// <summary>
        /// Handles every navigation start. Navigations are ignored while a page leave is in
        /// progress. Otherwise it builds the navigation data, lets NavigationStarting cancel or
        /// redirect it, and records URLs, frame state and timing for later events.
        /// </summary>
        private void OnBeforeNavigate2(object sender, AxBrowserUtil.INativeBrowserEvents_BeforeNavigate2Event ev)
        {
            using var p = new Footprint<Browser>(new object[] { null, ", Url=", ev.uRL as string, ", TargetFrameName=", ev.targetFrameName as string, ", Leaving=", _leaving });
            _activeBrowserControl = this;
            UpdateReadystate();
            if(_leaving)
                return;
            bool topLevel = IsTopLevel(ev.pDisp);
            string url = ev.uRL as string;
            string frameId = null;
            if (topLevel)
            {
                _pendingtopLevelDocumentComplete = null;
                _frameIds.Clear();
            }
            else
            {
                if (!_frameIds.ContainsKey(ev.pDisp))
                {
                    _frameIds.Add(ev.pDisp, "frame_" + (++frameCounter));
                }

                frameId = _frameIds[ev.pDisp];
            }

            var navData = new IeNavigateData();
            navData.Url = url;
            navData.Flags = ev.flags;
            navData.TargetFrameName = ev.targetFrameName as string;
            navData.PostData = (byte[])(ev.postData);
            navData.AddHeaders(ev.headers as string);

            var args = new NavigationStartingEventArgs(navData, topLevel, _hideNwbcInUserAgent, frameId);


            if (NavigationStarting != null)
            {
                NavigationStarting(this, args);
                ev.cancel = args.Cancel;
                // A cancelled navigation with an abort message shows about:<message> instead, so
                // "denied" gives about:denied. For the top level, Stop and Navigate are posted to
                // run after this event returns. A frame calls Navigate2 on its own dispatch
                // object. Without a message, a changed URL schedules navData for UpdateReadystate.
                if (args.Cancel)
                {
                    Log.Verbose("Navigation to '" + url + "' cancelled!");
                    if (args.AbortMessage.IsSet())
                    {
                        string abortUrl = "about:" + args.AbortMessage;
                        if (topLevel)
                        {
                            _axBrowserCtrl.BeginInvoke((Action)(() =>
                            {
                                Stop();
                                Navigate(abortUrl);
                            }));
                            
                        }
                        else
                        {
                            ev.pDisp.GetType().InvokeMember("Navigate2", BindingFlags.InvokeMethod, null, ev.pDisp, new Object[] { abortUrl });
                        }
                    }
                    else if (url != args.NavigationData.Url)
                    {
                        Log.Verbose("Scheduling Navigation to '" + args.NavigationData.Url + "'.");
                        _scheduledNavigation = navData;
                    }
                }
            }
            // When a navigation proceeds at the top level, frame state is reset. In a remote
            // context the user agent is set back to the original, since no document mode is given.
            // Any window.external object passed to SetExternal is then applied. A frame navigation
            // only sets _isNavigatingInFrame. The start time is used by FindDialogThread.
            if (!args.Cancel)
            {
                _currentUrl = navData.Url;
                if (topLevel)
                {
                    if (IsRunningInRemoteContext)
                    {
                        _hideNwbcInUserAgent = args.HideNwbcInUseragent;
                        AdaptUserAgent(null);
                    }
                    _currentTopLevelUrl = _currentUrl;
                    _isNavigatingInFrame = false;

                    if (_pendingExternal != null)
                    {
                        _axBrowserCtrl.SetExternal(_pendingExternal);
                        Log<Browser>.Verbose("Called AxNativeBrowser.SetExternal() with non-null param.");
                        _pendingExternal = null;
                    }
                }
                else
                {
                    _isNavigatingInFrame = true;
                }
                _navigationStarted = DateTime.Now;
            }
        }

        private string _currentUrl;
        private string _currentTopLevelUrl;

        private bool _isNavigatingInFrame = false;

        private DateTime? _navigationStarted;

        /// <summary>
        /// The completion that follows LeavePageRegularly's about:blank load ends the leave: Busy
        /// is cleared and the callback gets true. Otherwise LocationUrl is synced and a top-level
        /// completion starts the DocumentComplete watchdog. For supported URLs, the script object
        /// is refreshed, except for about:blank, and then NavigationCompleted is raised.
        /// </summary>
        private void OnNavigateComplete2(object sender, AxBrowserUtil.INativeBrowserEvents_NavigateComplete2Event ev)
        {
            using var p = new Footprint<Browser>(new object[] { null, ", Url=", ev.uRL as string });
            if (_leaving)
            {
                _leaving = false;
                base.Busy = false;
                _leftCallback?.Invoke(true);
                return;
            }
            base.LocationUrl = _axBrowserCtrl.LocationURL;
            string url = ev.uRL as string;
            bool topLevel = IsTopLevel(ev.pDisp);
            if (topLevel)
            {
                _pendingtopLevelDocumentComplete = DateTime.Now;
            }
            if (!IsProtocolSupported(url, topLevel))
            {
                UpdateReadystate();
                return;
            }
            if (!url.Equals("about:blank", StringComparison.InvariantCultureIgnoreCase))
            {
                MakeJavascriptObjectAvailable();
            }
            UpdateReadystate();
            NavigationCompleted?.Invoke(this, new WebResourceEventArgs(url, topLevel));
        }

        /// <summary>
        /// INET_E_UNKNOWN_PROTOCOL is reported as the string UNKNOWN_PROTOCOL; every other status
        /// code is passed on as its raw value.
        /// </summary>
        private void OnNavigateError(object sender, AxBrowserUtil.INativeBrowserEvents_NavigateErrorEvent ev)
        {
            using var p = new Footprint<Browser>(new object[] { null, ", Url=", ev.uRL.ToString() });
            UpdateReadystate();
            const int INET_E_UNKNOWN_PROTOCOL = unchecked((int)0x800C000D);
            object statusCode = (int)ev.statusCode == INET_E_UNKNOWN_PROTOCOL ? "UNKNOWN_PROTOCOL" : ev.statusCode;
            NavigationFailed?.Invoke(this, new NavigationFailedEventArgs(ev.uRL.ToString(), IsTopLevel(ev.pDisp), statusCode));
        }

        /// <summary>
        /// Any DocumentComplete, top-level or frame, clears the watchdog timestamp before
        /// processing.
        /// </summary>
        private void OnDocumentComplete(object sender, AxBrowserUtil.INativeBrowserEvents_DocumentCompleteEvent ev)
        {
            bool topLevel = IsTopLevel(ev.pDisp);
            string url = ev.uRL as string; 
            using var p = new Footprint<Browser>(new object[] { null, ", Url=", url, ", TopLevel=", topLevel });
            _pendingtopLevelDocumentComplete = null;
            HandleDocumentComplete(topLevel, url);
        }

        /// <summary>
        /// Shared by the native event and the timer fallback in UpdateReadystate. For a supported
        /// HTML document it raises DomContentLoaded with the body's scroll size, starts the favicon
        /// scan for the top level when subscribed, and retries a pending zoom change. A non-HTML
        /// document gets size 0 and a layout nudge one second later. Top-level documents are also
        /// handed to the debug tools.
        /// </summary>
        private void HandleDocumentComplete(bool topLevel, string url)
        {
            using (new Footprint<Browser>(new object[] { null, ", Url=", url, ", TopLevel=", topLevel }))
            {
                UpdateReadystate();
                if (topLevel && "about:blank".Equals(url, StringComparison.InvariantCultureIgnoreCase))
                {
                    base.DocumentTitle = url;
                }

                if (!IsProtocolSupported(url, topLevel))
                {
                    if (DebugTools != null)
                    {
                        DebugTools.NativeDocument = null;
                        DebugTools.InvalidateDocument();
                    }
                }
                else
                {
                    if (_axBrowserCtrl.document is mshtml.IHTMLDocument2 doc)
                    {
                        // An event that arrives while readyState is loading and no body exists is
                        // not passed on. Listeners get DomContentLoaded only once a body exists or
                        // loading is over.
                        if (doc.body == null && doc.readyState.Equals("loading", StringComparison.InvariantCultureIgnoreCase))
                        {
                            Log<Browser>.Verbose("DocumentComplete event was fired while body is still loading. Will not propagate event to listeners.");
                        }
                        else
                        {
                            int documentHeight = (doc.body as mshtml.IHTMLElement2)?.scrollHeight ?? 0;
                            int documentWidth = (doc.body as mshtml.IHTMLElement2)?.scrollWidth ?? 0;
                            byte[] postData = null;
                            var tempurl = "";
                            if (url != null && url.Contains("?"))
                            {
                                int indexOfQuestionMark = url.IndexOf("?", StringComparison.InvariantCulture);
                                tempurl = url.Substring(0, indexOfQuestionMark);
                            }
                            else
                            {
                                tempurl = url;
                            }
                            

                            Log<Browser>.Verbose("Check for cached postbody for urls: " +
                                "\ncachedurl: " + _cachedPostData.Key +
                                "\n targetUrl: " + tempurl);
                            if (topLevel && url != null && _cachedPostData.Key.IsSet() && tempurl.Equals(_cachedPostData.Key))
                            {
                                postData = _cachedPostData.Value;
                                Log<Browser>.Verbose("Postdata was set by cached postdata: " + postData);
                                _cachedPostData = new KeyValuePair<string, byte[]>(null, null);
                                url = tempurl;
                            }

                            DomContentLoaded?.Invoke(this, new DomContentLoadedEventArgs(url, topLevel, documentHeight, documentWidth,postData));
                            if (topLevel && FaviconUrlChanged != null)
                            {
                                ScanDocumentForFavicon(url);
                            }

                            if (_browserZoomChangePending)
                            {
                                UpdateBrowserZoom();
                            }
                        }
                    }
                    else
                    {
                        DomContentLoaded?.Invoke(this, new DomContentLoadedEventArgs(url, topLevel, 0, 0));
                        _requestPageLayoutUpdate = DateTime.Now + TimeSpan.FromSeconds(1);
                    }

                    if (DebugTools != null && topLevel)
                    {
                        DebugTools.NativeDocument = _axBrowserCtrl.document;
                        DebugTools.InvalidateDocument();
                    }
                }
            }
        }

        /// <summary>
        /// Time after which UpdateReadystate shrinks the control by one pixel and restores its
        /// height to force a relayout. It is set for non-HTML documents.
        /// </summary>
        private DateTime? _requestPageLayoutUpdate;

        /// <summary>
        /// Most native handlers call this with no arguments. The shared 300 ms timer calls it with
        /// a sender, which keeps it running when no events arrive. Each call syncs ReadyState and
        /// Busy, advances pending page leaves, starts a scheduled navigation and tracks file
        /// downloads. The missing-DocumentComplete fallback runs only on timer ticks. An exception
        /// in the main block completes any pending leave with true.
        /// </summary>
        private void UpdateReadystate(object sender = null, EventArgs ev = null)
        {
            #region While databinding, we don't get any events, so lets update some things...
            try
            {
                if(_requestPageLayoutUpdate != null && _requestPageLayoutUpdate < DateTime.Now)
                {
                    _requestPageLayoutUpdate = null;
                    Log<Browser>.Verbose("Updating page layout as requested.");
                    int height = _axBrowserCtrl.CtlHeight;
                    _axBrowserCtrl.CtlHeight = height - 1;
                    _axBrowserCtrl.CtlHeight = height;
                }
            }
            catch (Exception) { }
            try
            {
                var oldReadyState = base.ReadyState;
                base.ReadyState = _axBrowserCtrl.ReadyState;
                if (oldReadyState != base.ReadyState)
                {
                    Log<Browser>.Verbose($"ReadyState changed from {oldReadyState.ToString()} to {base.ReadyState.ToString()}.");
                }
                // Busy is true only while the page is Loading or Loaded and a download is under
                // way. For example, Loading after DownloadComplete gives false.
                base.Busy = ((base.ReadyState == WebBrowserReadyState.Loading || base.ReadyState == WebBrowserReadyState.Loaded) && _downloading);

                // A leave put off by a running download is forced after 5 seconds.
                if (_leavingWhileBusyRequested != null)
                {
                    DateTime now = DateTime.Now;
                    var ts = now - _leavingWhileBusyRequested;
                    if (ts.Value.TotalSeconds >= 5)
                        LeavePageForcefully();
                }

                // LeavePageOp can only be cancelled at the Loading ReadyState
                if (_leaving)
                {
                    // While leaving, a busy native control marks the leave as under way. If the
                    // control later goes idle with ReadyState back at Loading, the about:blank
                    // navigation was cancelled and the callback gets false.
                    if (_axBrowserCtrl.Busy)
                        _busyLeaving = true;
                    else if (_busyLeaving && base.ReadyState == WebBrowserReadyState.Loading)
                    {
                        _leaving = false;
                        _leftCallback?.Invoke(false);
                    }
                }
                // Cleared before it is posted, so each scheduled navigation runs once. BeginInvoke
                // makes Navigate run after the current handler returns.
                if (_scheduledNavigation != null && base.ReadyState == WebBrowserReadyState.Complete)
                {
                    var navData = _scheduledNavigation;
                    _scheduledNavigation = null;
                    _axBrowserCtrl.BeginInvoke((Action)(() =>
                    {
                        Log<Browser>.Verbose("Starting scheduled navigation to '" + navData.Url + "'.");
                        Navigate(navData);
                    }));
                }

                // Fallback for a top-level DocumentComplete that never arrived. On a timer tick
                // more than 500 ms after NavigateComplete2, with ReadyState Complete, it is
                // handled using the current LocationUrl.
                if (_pendingtopLevelDocumentComplete != null && base.ReadyState == WebBrowserReadyState.Complete && sender != null && DateTime.Now - _pendingtopLevelDocumentComplete > TimeSpan.FromMilliseconds(500))
                {
                    Log<Browser>.Verbose("Toplevel DocumentComplete not fired?! Firing...");
                    _pendingtopLevelDocumentComplete = null;
                    HandleDocumentComplete(true, base.LocationUrl);
                }

                // Cross check for download finished
                if (FileDownload != null && _fileDownLoadStarted != null)
                {
                    // Progress reported is 0 from OnFileDownload, then 50 when save dialogs appear
                    // or when none appeared 1.5 s after downloading stopped, then 100. The
                    // download counts as finished when the dialog thread has no windows left, when
                    // it opened in place, or after that 1.5 s timeout. While downloading, the
                    // start time is moved forward, so the timeout counts from the last update seen
                    // during the download.
                    bool notifyDownloadFinished = false;

                    if (_dialogThreadId == 0)
                    {
                        _dialogThreadId = FindDialogThread();
                        if (_dialogThreadId > 0)
                        {
                            Log<Browser>.Verbose("File dialogs have been opened.");
                            FileDownload(this, new FileDownloadEventArgs(_currentUrl, null, 50));
                        }
                    }
                    else if (GetThreadWindowCount(_dialogThreadId, true) == 0)
                    {
                        Log<Browser>.Verbose("File dialogs have been closed.");
                        _dialogThreadId = 0;
                        notifyDownloadFinished = true; // if other dialogs are still open, they will open shortly...
                    }
                    if(!notifyDownloadFinished)
                    {
                        if (_fileDownloadOpenedInplace)
                        {
                            Log<Browser>.Verbose("File Download was opened inplace.");
                            notifyDownloadFinished = true; // don't have to wait for the download to finish since the document complete comes after the download complete...
                        }
                        else
                        {
                            if (_downloading)
                            {
                                _fileDownLoadStarted = DateTime.Now;
                            }
                            else
                            {
                                if (_dialogThreadId == 0 && DateTime.Now - _fileDownLoadStarted > TimeSpan.FromMilliseconds(1500))
                                {
                                    Log<Browser>.Verbose("No file dialogs have been opened in time after download ended.");
                                    FileDownload(this, new FileDownloadEventArgs(_currentUrl, null, 50));
                                    notifyDownloadFinished = true; 
                                }
                            }
                        }
                    }

                    if (notifyDownloadFinished)
                    {
                        Log<Browser>.Verbose("Notify file download finished.");
                        _fileDownLoadStarted = null;
                        _dialogThreadId = 0;
                        _fileDownloadOpenedInplace = false;
                        FileDownload(this, new FileDownloadEventArgs(_currentUrl, null, 100));
                    }
                }
            }
            catch (Exception) { _leftCallback?.Invoke(true); }
            #endregion
        }

        /// <summary>
        /// Returns the id of a thread of this process that started after the last navigation began
        /// and owns more than two windows. Returns 0 when no thread qualifies or no navigation has
        /// started.
        /// </summary>
        private int FindDialogThread()
        {
            foreach (ProcessThread thread in Process.GetCurrentProcess().Threads)
            {
                if (_navigationStarted != null && thread.StartTime > _navigationStarted)
                {
                    var winCount = GetThreadWindowCount(thread.Id);
                    if (winCount > 2) // only observed for non amodal dialogs yet..
                    {
                        Log.Verbose("Amodal save dialog thread: Id: " + thread.Id.ToString("X") + " Window Count: " + winCount + " Started: " + thread.StartTime);
                        return thread.Id;
                    };
                }
            }
            return 0;
        }

        /// <summary>
        /// Counts all windows of the thread and returns 0 for a threadId of 0 or less. With
        /// ensureForeGround it also brings one dialog forward, at most once per call. That dialog
        /// must be owned by another dialog, have no enabled popup of its own, and not already be
        /// the foreground window.
        /// </summary>
        private int GetThreadWindowCount(int threadId, bool ensureForeGround = false)
        {
            int numThreadWindows = 0;
            bool pushedToForeGround = false;
            if (threadId > 0)
            {
                Native.EnumThreadWindows((uint)threadId, (hwnd, lParam) =>
                {
                    try
                    {
                        if (ensureForeGround && !pushedToForeGround)
                        {
                            var classname = Native.GetWindowClassName(hwnd);

                            if (classname == "#32770") // Dialog class name
                            {
                                var ownerHwnd = Native.GetWindow(hwnd, GetWindowCmd.GW_OWNER); // Owner
                                var ghostHwnd = Native.GetWindow(hwnd, GetWindowCmd.GW_ENABLEDPOPUP); // Ghost
                                if (ownerHwnd != IntPtr.Zero && ghostHwnd == IntPtr.Zero)
                                {
                                    var ownerClassname = Native.GetWindowClassName(ownerHwnd);
                                    if (ownerClassname == "#32770")
                                    {
                                        var foreGroundHWND = Native.GetForegroundWindow();
                                        if (hwnd.ToInt32() != foreGroundHWND)
                                        {
                                            Log<Browser>.Verbose("Found stacked dialog window with HWND " + hwnd.ToString("X") + " and owner HWND " + ownerHwnd.ToString("X") + " that is not in foreground. Pushing it forward.");
                                            Native.SetForegroundWindow(hwnd);
                                            pushedToForeGround = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log<Browser>.Verbose("Exception when pushing save dialog to foreground: " + e.Message);
                    }
                    numThreadWindows++;
                    return true;
                }, IntPtr.Zero);
            }
            return numThreadWindows;
        }

        /// <summary>
        /// The last window.external object passed to SetExternal, or null.
        /// </summary>
        private IWindowExternal _external;
        internal IWindowExternal WindowExternal => _external;

        private object _pendingExternal;

        /// <summary>
        /// The object is stored and installed at the next top-level BeforeNavigate2. Passing null
        /// installs an empty external at once, wired to window-opening, script-object and
        /// popup-resize notifications. If that COM object is invalid, the method returns before
        /// updating _external. A non-null external is wired the same way outside a remote context.
        /// In both cases the window.open wrapper becomes the script to run in scope.
        /// </summary>
        public override void SetExternal(object windowExternal)
        {
            using var p = new Footprint<Browser>();
            _pendingExternal = windowExternal;
            if (windowExternal == null)
            {
                try
                {
                    var emptyExtenal = new EmptyWindowExternal();
                    _axBrowserCtrl.SetExternal(emptyExtenal);
                    Log<Browser>.Verbose("Called AxNativeBrowser.SetExternal(new EmptyWindowExternal()).");
                    emptyExtenal.WindowOpening += this.OnWindowOpening;
                    emptyExtenal.ScriptObjectAvailable += (sender, args) =>
                    {
                        ScriptObjectAvailable?.Invoke(this, args);
                        args.ScriptToExecuteInScope = EnhanceWindowOpenScript;
                    };
                    emptyExtenal.PopupResize += this.OnPopupResize;
                }
                catch (InvalidComObjectException) { return; }
            }
            _external = windowExternal as IWindowExternal;
            if(_external != null && !IsRunningInRemoteContext) {
                _external.ScriptObjectAvailable += (sender, args) =>
                {
                    ScriptObjectAvailable?.Invoke(this, args);
                    args.ScriptToExecuteInScope = EnhanceWindowOpenScript;
                };
                _external.WindowOpening += this.OnWindowOpening;
                _external.PopupResize += this.OnPopupResize;
            }
        }

        private void OnPopupResize(Object sender, IPopupResizeEventArgs e)
        {
            using var p = new Footprint<Browser>(new object[] { null, ", Width=", e.Width, ", Height=", e.Height });
            PopupResize?.Invoke(this, e);
        }
        
        /// <summary>
        /// Stores the features string of the window.open call. OnNewWindow3 reads width and height
        /// from it and then clears it.
        /// </summary>
        private void OnWindowOpening(Object sender, IWindowOpeningEventArgs e)
        {
            using var p = new Footprint<Browser>(new object[] { null, ", WindowId=", e.WindowId, ", Features=", e.Features });
            _newWindowFeatures = e.Features;
        }

        private string _newWindowFeatures;
        /// <summary>
        /// Wraps window.open once per window; the openInternal check prevents wrapping it twice. A
        /// missing name becomes ChildWindow plus a timestamp, the features are reported to
        /// external.windowOpening, and the original function runs with or without features. In the
        /// top window, resizeTo is redirected to external.resizeNwbcPopup, which arrives here as
        /// PopupResize.
        /// </summary>
        private const string EnhanceWindowOpenScript = @"if(typeof window.openInternal == 'undefined'){
  window.openInternal = window.open;
  window.open = function(url, windowName, features){
    if(typeof windowName == 'undefined') { windowName = ""ChildWindow"" + Date.now()};
    try {window.external.windowOpening(windowName, ""nevermind"", features, undefined);}catch(e){};
    return (typeof features != 'undefined') ? this.openInternal(url, windowName, features) : this.openInternal(url, windowName);
  };
}
if(window == window.top) { window.resizeTo = function(width,height){window.external.resizeNwbcPopup(width,height);}}
";

        /// <summary>
        /// Taken from the last top-level NavigationStarting in a remote context. When true,
        /// OriginalUserAgent drops a fixed product token.
        /// </summary>
        private bool _hideNwbcInUserAgent = false;

        private static string _originalUserAgent = null;

        /// <summary>
        /// urlmon session option that selects the user agent, used with UrlMkSetSessionOption.
        /// </summary>
        private const int URLMON_OPTION_USERAGENT = 0x10000001;


        /// <summary>
        /// The OS-provided agent is read once per process and cached statically. The per-instance
        /// hide flag is applied on each read and removes the token together with its trailing "; ".
        /// </summary>
        private string OriginalUserAgent
        {
            get
            {
                if(_originalUserAgent == null) {
                    _originalUserAgent = BasicSystemInformation.GetOriginalUserAgent();
                }

                if(!_hideNwbcInUserAgent)
                    return _originalUserAgent;
                else
                    return _originalUserAgent.Replace("SAP NetWeaverBusinessClient; ","");
            }
        }

        private string _currentlUserAgent = null;

        /// <summary>
        /// Starts as OriginalUserAgent. An empty value is ignored and an identical value is
        /// skipped. Any other value is applied to the process's urlmon session. It is stored only
        /// if the call did not return a positive status, so a failed set keeps the old value.
        /// </summary>
        private string CurrentUserAgent
        {
            get
            {
                if (_currentlUserAgent == null)
                    _currentlUserAgent = OriginalUserAgent;
                return _currentlUserAgent;
            }
            set {
                if(value.IsSet()) {
                    if(_currentlUserAgent == value) {
                        Log.Verbose("Skip setting of identical user agent.");
                        return;
                    }
                    else {
                        var status = UrlMkSetSessionOption(URLMON_OPTION_USERAGENT, value, value.Length, 0);
                        if(status > 0) {
                            Log<Browser>.Error("Could not set user agent: status= ", status, ", agentToSet= ", value);
                        }
                        else {
                            _currentlUserAgent = value;
                        }
                    }
                }
            }
        }

        [DllImport("urlmon.dll", CharSet = CharSet.Ansi)]
        static extern int UrlMkSetSessionOption(int dwOption, string pBuffer, int dwBufferLength, int dwReserved);

        /// <summary>
        /// Rewrites the original agent to match a requested document mode such as "IE=EmulateIE8"
        /// or "IE=9; IE=8". The highest version after the EmulateIE or IE= prefix is used; edge
        /// counts as 11 and values below 7 are raised to 7. With null or no version, the original
        /// agent is set.
        /// </summary>
        public void AdaptUserAgent(string documentMode)
        {
            using var p = new Footprint<Browser>(new object[] { null, ", documentMode=" + documentMode });
            string agent = OriginalUserAgent;
            int docModeVersion = 0;
            if (documentMode.IsSet())
            {
                documentMode = documentMode.Trim();

                string verPrefix = "EmulateIE";
                int verIdx = documentMode.IndexOf(verPrefix, StringComparison.InvariantCultureIgnoreCase);
                if (verIdx < 0)
                {
                    verPrefix = "IE=";
                    verIdx = documentMode.IndexOf(verPrefix, StringComparison.InvariantCultureIgnoreCase);
                }
                if(verIdx >= 0)
                {
                    var rest = documentMode.Substring(verIdx + verPrefix.Length);
                    var versions = rest.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach(var versionString in versions)
                    {
                        int version = 0;
                        if(versionString.Trim().Equals("edge", StringComparison.InvariantCultureIgnoreCase)) {
                            version = 11;
                        }
                        else {
                            int.TryParse(versionString, out version);
                        }
                        if (version > docModeVersion)
                        {
                            docModeVersion = version;
                        }
                    }
                    // Modes up to 8 change Mozilla/5.0 to 4.0. Modes below 11 add compatible and
                    // MSIE tokens, drop the rv: token, and cut off text after the last ')' when
                    // Gecko appears. For mode 8, "Mozilla/5.0 (A; B; rv:11.0) like Gecko" becomes
                    // "Mozilla/4.0 (compatible; MSIE 8.0; A; B)". For mode 9 or higher with
                    // UseOriginalUserAgentForStandardmodes set, the original agent is used
                    // instead.
                    if (docModeVersion > 0)
                    {
                        if(docModeVersion < 7)
                            docModeVersion = 7;
                        if (docModeVersion <= 8)
                        {
                            agent = agent.Replace("Mozilla/5.0", "Mozilla/4.0", StringComparison.InvariantCultureIgnoreCase);
                        }
                        if (docModeVersion < 11)
                        {
                            if(!agent.ToLowerInvariant().Contains("compatible"))
                            {
                                agent = agent.Replace("(", "(compatible; ", StringComparison.InvariantCultureIgnoreCase);
                            }
                            if (!agent.ToLowerInvariant().Contains("msie"))
                            {
                                agent = agent.Replace("compatible;", "compatible; MSIE " + docModeVersion + ".0;", StringComparison.InvariantCultureIgnoreCase);
                            }
                            else 
                            {
                                // An existing MSIE token gets a new version up to the next ';', so
                                // "MSIE 11.0;" becomes "MSIE 9.0;" for mode 9.
                                int msieIndex = agent.IndexOf("MSIE", StringComparison.InvariantCultureIgnoreCase);
                                var afterMsie = agent.IndexOf(';', msieIndex);
                                if (afterMsie > msieIndex)
                                {
                                    agent = agent.Substring(0, msieIndex + "MSIE".Length) + " " + docModeVersion + ".0;" + agent.Substring(afterMsie + 1);
                                }
                            }

                            int rvIdx = agent.IndexOf("rv:", StringComparison.InvariantCultureIgnoreCase);
                            if (rvIdx > 0)
                            {
                                // .e.g Gecko/20100101 Firefox/46.0 rv:33
                                int start = rvIdx;
                                int end = rvIdx;
                                while (agent[start] != ';') start--;
                                while (agent[end] != ';' && agent[end] != ')') end++;
                                agent = agent.Substring(0, start) + agent.Substring(end);
                            }
                            if (agent.ToLowerInvariant().Contains("gecko"))
                            {
                                agent = agent.Substring(0, agent.LastIndexOf(')') + 1);
                            }
                        }

                        agent = agent.Replace("( ", "(").Replace(";  ", "; ");
                        if (docModeVersion >= 9 && UseOriginalUserAgentForStandardmodes)
                        {
                            agent = OriginalUserAgent;
                            Log.Verbose("Setting original user agent '" + OriginalUserAgent + "' for documents requested standards mode (IE" + docModeVersion + ")");
                        }
                        else
                        {
                            Log.Verbose("Replaced original user agent '" + OriginalUserAgent + "' by '" + agent + "' to meet requested document mode of IE" + docModeVersion);
                        }
                    }
                }

            }

            CurrentUserAgent = agent;
        }

        #region Single page nativation support

        /// <summary>
        /// True from LeavePageRegularly until the next NavigateComplete2 or a detected
        /// cancellation. While it is set, OnBeforeNavigate2 ignores navigations.
        /// </summary>
        private bool _leaving;

        public override void Stop()
        {
            using var p = new Footprint<Browser>();
            _axBrowserCtrl.Stop();
        }

        private bool _busyLeaving = false;

        private DateTime? _leavingWhileBusyRequested = null;

        private Action<bool> _leftCallback;

        /// <summary>
        /// Completes at once with true when the handlers are not registered yet, or the top-level
        /// page is unknown or a res: page. Otherwise the callback is stored and the page is left by
        /// loading about:blank. That happens at once, or, while a download runs, on
        /// DownloadComplete or by force after 5 seconds. Only one callback is kept, so a second
        /// request replaces the first.
        /// </summary>
        public override void TryLeavePage(Action<bool> completedCallback)
        {
            using var p = new Footprint<Browser>();
            if (!_registerComplete || (_currentTopLevelUrl?.StartsWith("res:") ?? true))
            {
                completedCallback?.Invoke(true);
            }
            else
            {
                _leftCallback = completedCallback;
                if (_downloading)
                    _leavingWhileBusyRequested = DateTime.Now;
                else LeavePageRegularly();
            }
        }

        private void LeavePageRegularly()
        {
            using var p = new Footprint<Browser>();
            try
            {
                _leavingWhileBusyRequested = null;
                Stop();
                _leaving = true;
                _busyLeaving = false;
                Navigate("about:blank");
            }
            catch (Exception) { _leftCallback?.Invoke(true); }
        }

        /// <summary>
        /// Replaces the document with a fixed message instead of navigating, and reports true even
        /// when that fails.
        /// </summary>
        private void LeavePageForcefully()
        {
            using var p = new Footprint<Browser>();
            try
            {
                _leavingWhileBusyRequested = null;
                base.Busy = false;
                _axBrowserCtrl.SetDocumentText("Leaving page timed out. Closing tab forcefully.");
            }
            catch (Exception) { }
            _leftCallback?.Invoke(true);
        }

        #endregion

        #region Zoom support & devicePixel to zoomPercent Mapping

        private bool _browserZoomChangePending;

        private double _dpiScaleFactor = 1d;

        /// <summary>
        /// Native zoom is the logical OpticalZoom times DpiScaleFactor, so 100 at 1.5 gives 150;
        /// OnUserZoomChanged divides back, 150 / 1.5 = 100. If setting it fails, the change stays
        /// pending and HandleDocumentComplete retries it.
        /// </summary>
        private void UpdateBrowserZoom()
        {
            _browserZoomChangePending = true;
            try
            {
                _axBrowserCtrl.OpticalZoom = (int)(OpticalZoom * DpiScaleFactor);
                _browserZoomChangePending = false;
            }
            catch (Exception) { }
        }

        public override double DpiScaleFactor
        {
            get { return _dpiScaleFactor; }
            // Equal values are ignored. A change goes through OnPropertyChanged, which applies the
            // zoom again before notifying the base class.
            set
            {
                if (_dpiScaleFactor == value)
                    return;
                _dpiScaleFactor = value;
                OnPropertyChanged(this, new PropertyChangedEventArgs(nameof(DpiScaleFactor)));
            }
        }

        protected override void OnPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            using var p = new Footprint<Browser>(new object[] { null, ", Property=", args.PropertyName });

            switch (args.PropertyName)
            {
                case nameof(OpticalZoom):
                case nameof(DpiScaleFactor):
                    UpdateBrowserZoom();
                    break;
            }

            base.OnPropertyChanged(sender, args);
        }

        #endregion

        #region New window handling

        /// <summary>
        /// Bits of NewWindow3's dwFlags argument; only Forcewindow and Suggestwindow are read here.
        /// </summary>
        private enum NewWindow3Flags
        {
            Unloading = 0x00000001,
            Userinited = 0x00000002,
            First = 0x00000004,
            Overridekey = 0x00000008,
            Showhelp = 0x00000010,
            Htmldialog = 0x00000020,
            Fromdialogchild = 0x00000040,
            Userrequested = 0x00000080,
            Userallowed = 0x00000100,
            Forcewindow = 0x00010000,
            Forcetab = 0x00020000,
            Suggestwindow = 0x00040000,
            Suggesttab = 0x00080000,
            Inactivetab = 0x00100000,
        };

        /// <summary>
        /// With no NewWindowRequested subscribers, the native control handles the new window
        /// itself. Width and height come from the features captured by the window.open wrapper, so
        /// "width=400,height=300" gives 400 and 300. Missing or unparsable values stay 0, and the
        /// features are used up by this event.
        /// </summary>
        private void OnNewWindow3(object sender, AxBrowserUtil.INativeBrowserEvents_NewWindow3Event ev)
        {
            using var p = new Footprint<Browser>(new object[] { null, ", Url=", ev.bstrUrl, ", Context=", ev.bstrUrlContext, ", Flags=", ev.dwFlags });
            UpdateReadystate();
            if (NewWindowRequested != null)
            {
                if (ev.bstrUrl.IsSet() && ev.bstrUrl.StartsWith("javascript:void(0)")) // intercept DestroyWindow scripts from special wizards (window.external.asyncEvent -> J2EEHTMLServer.callInBackground())
                    return;

                int width = 0;
                int height = 0;
                if (_newWindowFeatures.IsSet())
                {
                    var features = _newWindowFeatures.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var feature in features)
                    {
                        var kvPair = feature.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                        if (kvPair.Length == 2)
                        {
                            if (kvPair[0].Trim().Equals("width"))
                                Int32.TryParse(kvPair[1].Trim(), out width);
                            else if (kvPair[0].Trim().Equals("height"))
                                Int32.TryParse(kvPair[1].Trim(), out height);
                        }
                    }
                    _newWindowFeatures = null;
                }

                var args = new NewWindowRequestedEventArgs(ev.bstrUrl, ev.dwFlags.IsFlagSet(NewWindow3Flags.Forcewindow), ev.bstrUrlContext, ev.dwFlags.IsFlagSet(NewWindow3Flags.Suggestwindow), height, width, false, false);

                NewWindowRequested(this, args);

                ev.cancel = args.Cancel;
                // A control supplied by the subscriber receives the new window: its native
                // Application object is returned as ppDisp. When NewWebBrowserCtrl is an
                // IWebBrowserCtrl, its Control is cast to the native type; otherwise Application
                // is read by reflection. A failure is only logged.
                if (args.NewWebBrowserCtrl != null)
                {
                    try
                    {
                        if (args.NewWebBrowserCtrl is IWebBrowserCtrl)
                        {
                            ev.ppDisp = ((AxBrowserUtil.AxNativeBrowser)args.NewWebBrowserCtrl.Control).Application;
                        }
                        else
                        {
                            Type t = args.NewWebBrowserCtrl.Control.GetType();
                            ev.ppDisp = t.InvokeMember("Application", BindingFlags.GetProperty, null, args.NewWebBrowserCtrl.Control, new Object[] { });
                        }
                    }
                    catch (Exception e)
                    {
                        Log.LogException(e, "NewWindowRequested: Get Application object of new window");
                    }
                }
            }
        }

        #endregion

        #region Document mode support

        /// <summary>
        /// See https://msdn.microsoft.com/de-de/library/ie/hh869301(v=vs.85).aspx
        /// </summary>
        public string EmulationMode
        {
            get { return _emulationMode; }
            // In a remote context, setting any mode other than "none" also rewrites the user agent
            // through AdaptUserAgent.
            set {
                _emulationMode = value;
                if(IsRunningInRemoteContext && value != "none") {
                    AdaptUserAgent(value);
                }
            }
        }

        private string _emulationMode = null;

        /// <summary>
        /// Read by HttpInterceptorEmulationModeMissing for top-level responses that lack a mode.
        /// With null it answers "none".
        /// </summary>
        public void SetDefaultEmulationMode(string mode)
        {
            _defaultEmulationMode = mode;
        }

        private string _defaultEmulationMode = null;

        #endregion

        #region Scripterrors

        /// <summary>
        /// pVal holds alternating names and values, so ["line", "3", "msg", "x"] logs "line=3,
        /// msg=x, ". Before logging, the error is passed to the debug tools document and to
        /// JavascriptError. The log level is Error unless IgnoreScriptErrors is set.
        /// </summary>
        private void OnScriptError(object sender, AxBrowserUtil.INativeBrowserEvents_OnScriptErrorEvent ev)
        {
            (DebugTools?.Document as IeHtmlDocument)?.OnScriptError(sender, ev);
            JavascriptError?.Invoke(new ScriptErrorMessage(ev.pVal).ToString());
            using var p = new Footprint<Browser>();
            var paramStringBuilder = new StringBuilder();
            bool value = false;
            foreach (var param in ev.pVal)
            {
                paramStringBuilder.Append(param);
                paramStringBuilder.Append(value ? ", " : "=");
                value = !value;
            }
            if (!IgnoreScriptErrors)
                Log<Browser>.Error("ScriptError: ", paramStringBuilder);
            else Log<Browser>.Verbose("ScriptError: ", paramStringBuilder);
        }

        #endregion

        #region Secure lock icon handling

        /// <summary>
        /// Only values defined in SecurityEncryptionLevel are applied; any other value leaves
        /// SecurityLevel unchanged.
        /// </summary>
        private void OnSetSecureLockIcon(object sender, AxBrowserUtil.INativeBrowserEvents_SetSecureLockIconEvent ev)
        {
            using var p = new Footprint<Browser>();
            UpdateReadystate();
            if (Enum.IsDefined(typeof(SecurityEncryptionLevel), ev.secureLockIcon))
            {
                base.SecurityLevel = (SecurityEncryptionLevel)ev.secureLockIcon;
            }
        }

        #endregion

        #region Misc. events

        /// <summary>
        /// The about:blank title from blank loads is not passed on as the document title.
        /// </summary>
        private void OnTitleChange(object sender, AxBrowserUtil.INativeBrowserEvents_TitleChangeEvent ev)
        {
            using var p = new Footprint<Browser>(new object[] { null, ", Title=", ev.text });
            UpdateReadystate();
            if (!"about:blank".Equals(ev.text))
            {
                base.DocumentTitle = ev.text;
            }
        }

        /// <summary>
        /// Converts the native zoom back to logical zoom by dividing by DpiScaleFactor.
        /// </summary>
        private void OnUserZoomChanged(object sender, EventArgs eventArgs)
        {
            using var p = new Footprint<Browser>();
            OpticalZoom = (int)(_axBrowserCtrl.OpticalZoom / DpiScaleFactor);
        }

        private void OnUserRefresh(object sender, EventArgs args)
        {
            using var p = new Footprint<Browser>();
            UpdateReadystate();
            UserRefresh?.Invoke(this, new RefreshEventArgs());
        }

        private void OnUserRefreshCompletely(object sender, EventArgs args)
        {
            using var p = new Footprint<Browser>();
            UpdateReadystate();
            UserRefresh?.Invoke(this, new RefreshEventArgs(true));
        }

        private void OnUserNewWindow(object sender, EventArgs args)
        {
            using var p = new Footprint<Browser>();
            UpdateReadystate();
            UserNewWindow?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Closing subscribers can stop the native window from closing by setting Cancel.
        /// </summary>
        private void OnWindowClosing(object sender, AxBrowserUtil.INativeBrowserEvents_WindowClosingEvent ev)
        {
            using var p = new Footprint<Browser>();
            UpdateReadystate();
            if (Closing != null)
            {
                var cancelArgs = new CancellableEventArgs();
                Closing(this, cancelArgs);

                ev.cancel = cancelArgs.Cancel;
            }
        }

        #endregion
        #endregion

        #region Browser Search embedded

        /// <summary>
        /// Search is not offered here: the search bar is hidden, no search features are listed, and
        /// Find and StopFinding do nothing.
        /// </summary>
        public override Boolean DisplaySearchBar
        {
            get { return false;}
        }

        public override List<SearchFeatures> SearchFeatures
        {
            get {  return null; }
        }

        public override void Find(string searchText, List<MatchOptions> matchOptions, bool forward, bool findNext)
        {
        }

        public override void StopFinding()
        {
        }

        public override event EventHandler<ISearchMatchCountEventArgs> MatchCountChanged;

        public override event EventHandler<ISearchSelectionChangedEventArgs> SelectionChanged;

        #endregion

        #region Databinding timer

        /// <summary>
        /// A single WinForms timer with a 300 ms interval, shared by all controls. Adding a tick
        /// handler starts it, and removing the last one, tracked by _listenerCounter, stops it.
        /// Ticks run on the thread that created the timer and call each registered control's
        /// UpdateReadystate with a sender.
        /// </summary>
        private class DatabindingTimer
        {
            private static DatabindingTimer _instance;
            private int _listenerCounter;
            private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Tag = "DatabindingTimer", Interval = 300 };

            internal static DatabindingTimer Instance
            {
                get
                {
                    if (_instance == null)
                        _instance = new DatabindingTimer();
                    return _instance;
                }
            }

            internal event EventHandler Tick
            {
                add
                {
                    _timer.Tick += value;
                    _listenerCounter++;
                    if (!_timer.Enabled)
                        _timer.Start();
                }
                remove
                {
                    _timer.Tick -= value;
                    _listenerCounter--;
                    if (_timer.Enabled && _listenerCounter == 0)
                        _timer.Stop();
                }
            }
        }

        #endregion
    }
}
