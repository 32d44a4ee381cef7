/*
 * Hosts a Chromium-based WebView2 browser inside a Windows Forms control and puts it behind the
 * SAP browser interfaces. Static fields hold state that every instance shares: the environment,
 * user-agent strings and the installed browser extensions. Extension requests always go through
 * the first open instance's profile; if no instance is open, the sync request is only marked as
 * pending. Each page and frame receives an injected script that links `window.external`,
 * `window.open`, `window.close`, postMessage and user-interaction reporting to host objects.
 * Properties such as zoom, font size and opener proxy push their values into the controller once
 * it exists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;


namespace com.sap.nw.nwbc.browser.edge
{
    public partial class EdgeBrowserCtrl : SapBrowser, com.sap.nw.nwbc.util.cookiestore.ICookieProvider, IRemoteInputGestureTransmitter, IScreenCaptureProvider, ICrossBrowserSupport, IWebBrowserCtrl, IControlWrapper, INotifyPropertyChanged, ISearchUiHandler, IWebResponseCapturer, IDownloadItemHandler, ISaveDialogRequester, IVisibilityRequester, IImageIconProvider, IPermissionRequester, IJavascriptDialogRequester, ISupportsExtensions, IHistoryAccess
    {
        /// <summary>
        /// Creation task for the WebView2 controller; the OpenerProxy setter checks IsCompleted so
        /// it registers the host object only after creation has finished.
        /// </summary>
        private Task _creatingEdgeControl;
        private const string EXTENSION_LAUNCH_URL_PREFIX = "https://nwbc-extension-launcher/";

        #region static stuff

        /// <summary>
        /// These static fields are shared by every instance of the control in the process, so a
        /// value set through one instance is seen by all the others.
        /// </summary>
        private static Microsoft.Web.WebView2.Core.CoreWebView2Environment __environment;
        private static string __originalUserAgent;
        private static string __customUserAgent;
        private static string __patchedUserAgent;
        private static string __browserExecutableFolder;
        private static string __commandlineArgs;
        private static string[] __notificationsWhitelist;
        private static System.Windows.Threading.DispatcherTimer __screenCaptureTimer;
        private static string __edgeUiLanguage;
        /// <summary>
        /// Extension data last handed to SyncBrowserExtensions; it is replaced as a whole on each
        /// call, including with null.
        /// </summary>
        private static Dictionary<string, InstalledEdgeExtensionData> __currentExtensions;
        private static string __messageDispatcherExtId;
        /// <summary>
        /// Fallback for BrowserVersion when no controller exists yet; that getter returns it
        /// without caching it.
        /// </summary>
        private static string _installedWebview2RuntimeVersion;
        private static bool __enableAutoExtensionExecution;
        private static string[] __autoExecutionExtensions;


        /// <summary>
        /// Syncs the browser extensions information to all relevant browser instances.
        /// </summary>
        public static void SyncBrowserExtensions(Dictionary<string, InstalledEdgeExtensionData> currentExtensions)
        {
            // Both extension entry points do nothing when browser extensions are disabled; this
            // one returns silently, while EnableBrowserExtension returns false.
            if (!__enableBrowserExtensions)
                return;

            // The dictionary is stored even when it is null, but a null value neither queries nor
            // sets the pending flag.
            __currentExtensions = currentExtensions;

            if (__currentExtensions != null)
            {
                // One instance is enough to run the query, so only the first open instance is
                // asked; with no instance open, the pending flag records that a sync still has to
                // happen.
                if (EdgeBrowserCtrl.OpenEdgeInstances.Count > 0)
                {
                    var firstInstance = System.Linq.Enumerable.First(EdgeBrowserCtrl.OpenEdgeInstances);
                    firstInstance.QueryBrowserExtensions();
                }
                else
                {
                    __SyncBrowserExtensionsPending = true;
                }
            }
        }

        /// <summary>
        /// Returns true only when a request could be started on the first open instance's profile,
        /// and false when extensions are disabled, no instance is open or that instance has no
        /// controller yet.
        /// </summary>
        public static bool EnableBrowserExtension(string id, bool enabled)
        {
            if (!__enableBrowserExtensions)
                return false;

            if (OpenEdgeInstances.Count > 0)
            {
                var firstInstance = OpenEdgeInstances.First();
                var profile = firstInstance._edgeControl?.CoreWebView2.Profile;
                if (profile != null)
                {
                    // only queue the current request yet
                    EnableBrowserExtension(profile, id, enabled);
                    // The async overload is started but not awaited, so true means the request was
                    // issued, not that it was applied; any errors are logged inside that overload
                    // and never reach this caller.
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Fetches every extension in the profile and applies the requested state to each one whose
        /// Id matches. If no Id matches, nothing changes and nothing is logged apart from the trace
        /// footprint.
        /// </summary>
        private static async Task EnableBrowserExtension(Microsoft.Web.WebView2.Core.CoreWebView2Profile profile, string id, bool enabled)
        {
            // The trace footprint records the extension id and the requested state for the whole
            // async run, including the awaited calls.
            using (new util.trace.Footprint<com.sap.nw.nwbc.util.trace.ambit.Ambits.Browser>(null, ", Extension Id=", id, ", Enabled=", enabled))
            {
                // iterate over all extensions in the profile and apply the enabled state
                var extensions = await profile.GetBrowserExtensionsAsync();
                foreach (var extension in extensions)
                {
                    if (extension.Id == id)
                    {
                        if (extension.IsEnabled == enabled)
                        {
                            com.sap.nw.nwbc.util.trace.Log<com.sap.nw.nwbc.util.trace.ambit.Ambits.Browser>.Verbose(
                                $"Extension with ID {id} was already in requested enabled state {enabled}, " +
                                $"skipping.");
                            // `continue` rather than `break`, so any further extension entries
                            // with the same Id are still checked.
                            continue;
                        }

                        // Each EnableAsync failure is caught and logged, so one failing extension
                        // does not stop the loop and the exception is not rethrown.
                        try
                        {
                            await extension.EnableAsync(enabled);
                            com.sap.nw.nwbc.util.trace.Log<com.sap.nw.nwbc.util.trace.ambit.Ambits.Browser>.Verbose(
                                $"Applied enabled state {enabled} to extension with ID {id}");
                        }
                        catch (Exception ex)
                        {
                            com.sap.nw.nwbc.util.trace.Log<com.sap.nw.nwbc.util.trace.ambit.Ambits.Browser>.LogException(
                                ex, $"Applying enabled state {enabled} to extension with ID {id}");
                        }
                    }
                }
            }
        }

        #endregion

        #region instance data

       

        
        /// <summary>
        /// Data for a cross-browser window that is waiting to be picked up;
        /// GetPendingCrossBrowserCtrl hands it out once and clears it.
        /// </summary>
        private ICrossBrowserSupport _pendingCrossBrowserCtrl;
        private string _pendingCrossBrowserCtrlUrl;
        private string _pendingCrossBrowserCtrlName;
        private IWindowProxy _existingWindowProxy;
        private bool _permissionsQueryPending;

        /// <summary>
        /// Read-and-clear hand-off: returns the pending control and fills name, url and existing
        /// proxy, then resets all four fields. A second call returns null with null outs until new
        /// pending data is stored.
        /// </summary>
        internal ICrossBrowserSupport GetPendingCrossBrowserCtrl(out string name, out string url, out IWindowProxy existingWindowProxy)
        {
            var ctrl = _pendingCrossBrowserCtrl;
            url = _pendingCrossBrowserCtrlUrl;
            name = _pendingCrossBrowserCtrlName;
            existingWindowProxy = _existingWindowProxy;

            // Clearing after reading makes the hand-off one-shot, so the same pending control
            // cannot be claimed twice.
            _pendingCrossBrowserCtrlUrl = null;
            _pendingCrossBrowserCtrlName = null;
            _pendingCrossBrowserCtrl = null;
            _existingWindowProxy = null;

            return ctrl;
        }

        
        /// <summary>
        /// Script run on document creation. It skips `blob:` pages and, inside pages under
        /// '/sap/fpa/ui' (checked up the parent chain), waits for DOMContentLoaded. A
        /// `nwbc_Script_loaded` flag stops it from running twice. Extension pages only get a
        /// `chrome.tabs.query` wrapper that posts to a host endpoint. Other pages wrap the
        /// `window_external` host object in proxies, trap `window.close`, `window.open`,
        /// beforeunload and message listeners, and report user interaction (every 1s at top level,
        /// 2s in frames), title changes and font-size changes. They also register eval, call and
        /// property-get callbacks through `nwbc_window_services.Update`.
        /// </summary>
        private const string DefaultScriptToExecuteOnDocumentCreated =
@"function InitNWBC(event)
{
if (typeof nwbc_Script_loaded == 'undefined') {
    nwbc_Script_loaded = true;
    nwbc_handles_workprotect = false;
    console.log('defaultScript called. Uri= ' + window.location.href + ', toplevel = ' + (window == window.top));
    if(location.protocol == ""chrome-extension:"")
    {
     if(chrome.tabs.queryInternal == undefined)
     {
      chrome.tabs.queryInternal = chrome.tabs.query;
      chrome.tabs.query = async function(filter, callback)
            {
                var unfilteredTabs = await chrome.tabs.queryInternal({});
                var response = await fetch(""https://nwbc-extension-api/queryTabs/"", {method: ""POST"", body: JSON.stringify({filter: filter, allTabs: unfilteredTabs})})
       var result = await response.json();
       if(callback != undefined)
        callback(result);
       else
       return result;
      }
     }
     return;
    }
    
    if (preventTextDrop) {
        window.addEventListener('drop', function(ev) {
            if (typeof (ev.dataTransfer.getData('text')) != 'undefined')
                ev.preventDefault();
        }, false);
    }
    var CreateObjectTypedProxy = function(proxy) {
        return new Proxy({
            wrapped: proxy
        },{
            get: function(target, property, receiver) {
                try {
                    target.wrapped[property];
                } catch (ex) {
                    return undefined;
                }
                return target.wrapped[property];
            },
            set: function(target, property, value, receiver) {
                target.wrapped[property] = value; return true;
            }
        });
    };
    if (location.href != 'about:blank') {
        try {
            window_external = window.chrome.webview.hostObjects.sync.window_external;
        } catch (e) {
            console.log('NWBC accesing local window.external: ' + e);
            try {
                window_external = window.parent.chrome.webview.hostObjects.sync.window_external;
            } catch (e) {
                console.log('NWBC accesing parent window.external: ' + e);
            }
        }
        nwbc_subscriptions = [];
        window.external = CreateObjectTypedProxy(new Proxy(window_external,{
            get: function(target, property, receiver) {
                if (property == ""epcm"")
                    return CreateObjectTypedProxy(new Proxy(target.epcm,{
                        get: function(target, property, receiver) {
                            if (property == ""toString"") {
                                return target.ToString;
                            } else if (property == ""subscribeEvent"") {
                                return function(nameSpace, name, parA, parB, parC) {
                                    if (typeof parA == 'object' && typeof parB == 'string') {
                                        let subscriptionId = ""nwbc_"" + Date.now() + Math.random();
                                        nwbc_subscriptions[subscriptionId] = {
                                            o: parA,
                                            f: parB
                                        };
                                        parA = {
                                            fnc: async function(ev) {
                                                let subscription = nwbc_subscriptions[this.Id];
                                                if (subscription == undefined)
                                                    throw new Error('WRONG_CONTEXT');
                                                let syncedEv = await ev.sync();
                                                return subscription.o[subscription.f](syncedEv);
                                            },
                                            Id: subscriptionId
                                        };
                                        parB = ""fnc"";
                                    } else {
                                        if (parA == window)
                                            parA = undefined;
                                        if (parB == window)
                                            parB = undefined;
                                        if (parC == window)
                                            parC = undefined;
                                    }
                                    if (nameSpace == 'urn:com.sapportals.portal:workprotect' && name == 'inquiryProtection')
                                        nwbc_handles_workprotect = true;
                                    return target.subscribeEvent(nameSpace, name, parA, parB, parC);
                                }
                            } else if (property == ""subscribeEventReliable"") {
                                return function(nameSpace, name, parA, parB, parC) {
                                    if (typeof parA == 'object' && typeof parB == 'string') {
                                        let subscriptionId = ""nwbc_"" + Date.now() + Math.random();
                                        nwbc_subscriptions[subscriptionId] = {
                                            o: parA,
                                            f: parB
                                        };
                                        parA = {
                                            fnc: async function(ev) {
                                                let subscription = nwbc_subscriptions[this.Id];
                                                if (subscription == undefined)
                                                    throw new Error('WRONG_CONTEXT');
                                                let syncedEv = await ev.sync();
                                                return subscription.o[subscription.f](syncedEv);
                                            },
                                            Id: subscriptionId
                                        };
                                        parB = ""fnc"";
                                    } else {
                                        if (parA == window)
                                            parA = undefined;
                                        if (parB == window)
                                            parB = undefined;
                                        if (parC == window)
                                            parC = undefined;
                                    }
                                    if (nameSpace == 'urn:com.sapportals.portal:workprotect' && name == 'inquiryProtection')
                                        nwbc_handles_workprotect = true;
                                    return target.subscribeEventReliable(nameSpace, name, parA, parB, parC);
                                }
                            }
                            return Reflect.get(...arguments);
                        }
                    }));
                if (property == ""lsapi"")
                    return CreateObjectTypedProxy(target.lsapi);
                if (property == ""DataContext"")
                    return new Proxy(target.DataContext,{
                        get: function(target, property, receiver) {
                            try {
                                target[property];
                            } catch (ex) {
                                return undefined;
                            }
                            if (property == ""toString"") {
                                return target.ToString;
                            }
                            return Reflect.get(...arguments);
                        }
                    });
                if (property == ""getPrivateEpcm"") {
                    if (typeof this.hasPrivateEpcm == 'undefined') {
                        try {
                            private_epcm = target.getPrivateEpcm();
                            this.hasPrivateEpcm = true;
                        } catch (ex) {
                            this.hasPrivateEpcm = false;
                        }
                    }
                    if (this.hasPrivateEpcm == true) {
                        return function() {
                            console.log('NWBC->getPrivateEpcm() called.');
                            return private_epcm;
                        }
                    } else
                        return undefined;
                }
                return Reflect.get(...arguments);
            }
        }));
        window_external = undefined;
        try {
            eval(window.external.scriptReady(location.href, top == self, ""edge""));
        } catch (e) {
            console.log('NWBC: ' + e);
        }
    }
    if (typeof window.openInternal == 'undefined') {
        if (window == window.top) {
            window.closeInternal = window.close;
            window.close = function() {
                var handled = false;
                try {
                    handled = window.chrome.webview.hostObjects.sync.nwbc_window_services.OnWindowClosingRequested();
                } catch (cex) {}
                if (!handled)
                    window.closeInternal();
            }
        }
        window.openInternal = window.open;
        if (typeof window.addEventListener != 'undefined' && typeof window.nwbcWindowMessageListeners == 'undefined') {
            window.addEventListenerInternal = window.addEventListener;
            window.removeEventListenerInternal = window.removeEventListener;
            window.nwbcWindowMessageListeners = [];
            window.addEventListener = function(type, listener, useCapture) {
                if (type == ""beforeunload"") {
                    this.addEventListenerInternal(type, function(event) {
                        if (!nwbc_handles_workprotect)
                            return this.oListener(event);
                    }
                    .bind({
                        oListener: listener
                    }), useCapture);
                    return;
                }
                if (type == ""message"")
                    this.nwbcWindowMessageListeners.push(listener);
                this.addEventListenerInternal(type, listener, useCapture);
            }
            window.removeEventListener = function(type, listener, useCapture) {
                if (type == ""message"") {
                    let iListener = nwbcWindowMessageListeners.indexOf(listener);
                    if (iListener > -1)
                        nwbcWindowMessageListeners.splice(iListener, 1);
                }
                this.removeEventListenerInternal(type, listener, useCapture);
            }
            dispatchMessage = function(message, origin, source) {
                try {
                    var oMessage = JSON.parse(message);
                    message = oMessage;
                } catch (e) {}
                source.setLocalProperty('postMessage', function(message, targetOrigin, transfer) {
                    this.dispatchMessage(JSON.stringify(message), targetOrigin);
                });
                try {
                    for (i = 0; i < nwbcWindowMessageListeners.length; i++) {
                        nwbcWindowMessageListeners[i]({
                            data: message,
                            origin: origin,
                            source: source
                        });
                    }
                } catch (e) {}
            }
        }
        new function() {
            try {
                var interaction = ""none"";
                window.addEventListener(""mousedown"", () => {
                    interaction = ""mouse"";
                }
                , null);
                window.addEventListener(""scroll"", () => {
                    interaction = ""scroll"";
                }
                , null);
                window.addEventListener(""wheel"", () => {
                    interaction = ""wheel"";
                }
                , null);
                window.addEventListener(""keydown"", () => {
                    interaction = ""keydown"";
                }
                , null);
                if (self == top) {
                    var document_title = document.title;
                    setInterval(function() {
                        if (interaction != ""none"" && nwbc_window_services != undefined) {
                            try {
                                nwbc_window_services.OnUserInteraction(interaction);
                            } catch (e) {
                                console.log('Could not access local nwbc_window_services: ' + e);
                                nwbc_window_services = undefined;
                            }
                            interaction = ""none"";
                        }
                        if (document_title != document.title && nwbc_window_services != undefined) {
                            document_title = document.title;
                            try {
                                nwbc_window_services.OnDocumentTitleChanged(document_title);
                            } catch (e) {
                                console.log('Could not access local nwbc_window_services: ' + e);
                                nwbc_window_services = undefined;
                            }
                        }
                        if (nwbcObserveFontsizeChanges) {
                            let fontObserverDiv = document.getElementById('NWBC_fontsize_observer');
                            if (fontObserverDiv == null) {
                                fontObserverDiv = document.createElement('div');
                                fontObserverDiv.id = 'NWBC_fontsize_observer';
                                fontObserverDiv.style.height = '0px';
                                fontObserverDiv.style.width = '1rem';
                                document.body.append(fontObserverDiv);
                                nwbcFontResizeObserverInitialEvent = true;
                                nwbcFontResizeObserver = new ResizeObserver(entries => {
                                    if (nwbcFontResizeObserverInitialEvent)
                                        nwbcFontResizeObserverInitialEvent = false;
                                    else
                                        window.chrome.webview.hostObjects.sync.nwbc_window_services.OnFontsizeChanged();
                                }
                                );
                                nwbcFontResizeObserver.observe(fontObserverDiv);
                            }
                        }
                    }, 1000);
                } else {
                    setInterval(function() {
                        if (interaction != ""none"" && nwbc_window_services != undefined) {
                            try {
                                nwbc_window_services.OnUserInteraction(interaction);
                            } catch (e) {
                                console.log('Could not access local nwbc_window_services: ' + e);
                                nwbc_window_services = undefined;
                            }
                        }
                        interaction = ""none"";
                    }, 2000);
                }
            } catch (e) {}
            ;
        }
        ();
        nwbc_window_services = undefined;
        try {
            nwbc_window_services = window.chrome.webview.hostObjects.sync.nwbc_window_services;
            nwbc_window_services.OnUserInteraction('none');
            if (self != top && nwbc_window_services.IsJouleWebClientWindow())
              setTimeout(function() {
                let body = document.getElementById('body');
                if (location.pathname == '/oauth2/authorize' && body != null && body.style.display == 'none')
                  body.style.display = '';
              }, 500);
        } catch (e) {
            console.log('Could not access local nwbc_window_services: ' + e);
            nwbc_window_services = undefined;
        }
        if (nwbc_window_services == undefined) {
            try {
                for (frameIndex = 0; frameIndex < window.parent.frames.length; frameIndex++) {
                    if (window.parent.frames[frameIndex] == window)
                        nwbc_window_services = window.parent.chrome.webview.hostObjects.sync.nwbc_window_services.GetNestedWindowService(frameIndex);
                }
            } catch (e) {
                console.log('Could not access parent nwbc_window_services: ' + e)
            }
        }
        try {
            nwbc_window_services.Update(window.location.href, function(script, resultWrapper) {
                try {
                    var rslt = eval(script);
                    resultWrapper.SetResult(true, rslt);
                } catch (e) {
                    resultWrapper.SetResult(false, e.message);
                }
            }, async function(o, resultWrapper, m, p1, p2, p3) {
                if (o == null || (m != null && 'function' != typeof o[m])) {
                    resultWrapper.SetResult(false, 'WRONG_CONTEXT');
                    return;
                }
                try {
                    var rslt = m == null ? o(p1, p2, p3) : o[m](p1, p2, p3);
                    resultWrapper.SetResult(true, await rslt);
                } catch (e) {
                    if (e.message != 'WRONG_CONTEXT')
                        console.log(e);
                    resultWrapper.SetResult(false, e.message);
                }
            }, function(o, resultWrapper, p) {
                if (o == null) {
                    resultWrapper.SetResult(false, 'WRONG_CONTEXT');
                    return;
                }
                try {
                    var rslt = o[p];
                    resultWrapper.SetResult(true, rslt);
                } catch (e) {
                    resultWrapper.SetResult(false, e.message);
                }
            }, dispatchMessage);
            if (typeof window.chrome.webview.hostObjects.sync.OpenerProxy != 'undefined') {
                opener = window.chrome.webview.hostObjects.sync.OpenerProxy;
                opener.setLocalProperty('postMessage', function(message, targetOrigin, transfer) {
                    this.dispatchMessage(JSON.stringify(message), targetOrigin);
                });
            }
            window.addEventListener('hashchange', function(event) {
                nwbc_window_services.Update(window.location.href, function(script, resultWrapper) {
                    try {
                        var rslt = eval(script);
                        resultWrapper.SetResult(true, rslt);
                    } catch (e) {
                        resultWrapper.SetResult(false, e.message);
                    }
                }, async function(o, resultWrapper, m, p1, p2, p3) {
                    if (o == null || (m != null && 'function' != typeof o[m])) {
                        resultWrapper.SetResult(false, 'WRONG_CONTEXT');
                        return;
                    }
                    try {
                        var rslt = m == null ? o(p1, p2, p3) : o[m](p1, p2, p3);
                        resultWrapper.SetResult(true, await rslt);
                    } catch (e) {
                        if (e.message != 'WRONG_CONTEXT')
                            console.log(e);
                        resultWrapper.SetResult(false, e.message);
                    }
                }, function(o, resultWrapper, p) {
                    if (o == null) {
                        resultWrapper.SetResult(false, 'WRONG_CONTEXT');
                        return;
                    }
                    try {
                        var rslt = o[p];
                        resultWrapper.SetResult(true, rslt);
                    } catch (e) {
                        resultWrapper.SetResult(false, e.message);
                    }
                }, dispatchMessage);
            });
        } catch (e) {}
        window.open = function(url, windowName, features) {
            if ((typeof features != 'undefined') && features != null && (features.indexOf('noopener') >= 0 || features.indexOf('noreferrer') >= 0) && url != null && (url.indexOf('/crm_ui_start/default.htm') >= 0)) {
                nwbc_window_services.OpenIsolatedWindow(url, features);
                return null;
            }
            var newWindow = this.openInternal(url, windowName, features);
            if (newWindow != null)
                return newWindow;
            try {
                newWindow = nwbc_window_services.GetPendingWindowProxy();
                if (newWindow != null)
                    newWindow.setLocalProperty('postMessage', function(message, targetOrigin, transfer) {
                        this.dispatchMessage(JSON.stringify(message), targetOrigin);
                    });
            } catch (e) {
                console.log(e);
            }
            return newWindow;
        }
    }
} else
    console.log('defaultscript already loaded');
}

function CheckSAC(w)
{
    let isSAC = false;
    try {isSAC = w.location.pathname.startsWith('/sap/fpa/ui');}catch(e){};
    if(!isSAC && w.self != w.parent)
        isSAC = CheckSAC(w.parent);
    return isSAC;
}
if(!window.location.href.startsWith('blob:'))
{
   isSAC = CheckSAC(window);

   if(isSAC)
       window.addEventListener('DOMContentLoaded', InitNWBC, true);
   else
       InitNWBC();
}
";
        #endregion

        /// <summary>
        /// Returns null while the top-level window services object has not been set.
        /// </summary>
        public IWindowProxy CreateWindowProxy()
        {
            return _windowServices?.CreateWindowProxy();
        }

        /// <summary>
        /// Tries the top-level window services first and then each frame's services; the first
        /// non-null copy wins. Returns null when none of them recognises the proxy.
        /// </summary>
        public IWindowProxy CopyWindowProxy(IWindowProxy existingProxy)
        {
            var proxy = _windowServices?.CopyWindowProxy(existingProxy);
            if (proxy != null)
                return proxy;

            foreach(var services in _frameWindowServices.Values)
            {
                proxy = services.CopyWindowProxy(existingProxy);
                if (proxy != null)
                    return proxy;
            }
            return null;
        }

        /// <summary>
        /// Only the proxy registered as this window's opener may close it; the close goes through
        /// the same handler as a script-initiated close, and any other peer gets false.
        /// </summary>
        public bool RequestClose(IWindowProxy peer)
        {
            if (OpenerProxy != null && OpenerProxy == peer)
            {
                OnWindowCloseRequested(null, new EventArgs());
                return true;
            }
            return false;
        }

        /// <summary>
        /// Setting the same value does nothing. A new value is stored and, once the controller
        /// exists, published as the host object "OpenerProxy", which the injected script picks up
        /// and gives a postMessage wrapper. A value set before creation completes is only stored
        /// here.
        /// </summary>
        public IWindowProxy OpenerProxy
        {
            get { return _openerProxy; }
            set
            {
                if (value != _openerProxy)
                {
                    _openerProxy = value;
                    if (_creatingEdgeControl.IsCompleted)
                    {
                        _edgeControl?.CoreWebView2?.AddHostObjectToScript("OpenerProxy", _openerProxy);
                    }
                }
            }
        }
        public override object ActiveX { get { return _edgeControl?.CoreWebView2; } }
        public override string BrowserEngine { get { return "Edge@Chromium"; } }
        /// <summary>
        /// Resolution order: the cached static version (unless it is "unknown"), then the live
        /// controller's environment, then the installed runtime version, then "unknown". A value
        /// read from the controller is cached for all instances; when that read gives null, the
        /// null is cached and returned, and the next call reads the controller again.
        /// </summary>
        public override string BrowserVersion
        {
            get
            {
                if(__browserVersion != null && __browserVersion != "unknown")
                    return __browserVersion;

                if(_edgeControl != null)
                {
                    __browserVersion = _edgeControl?.CoreWebView2?.Environment?.BrowserVersionString;
                    return __browserVersion;
                }

                if(_installedWebview2RuntimeVersion != null)
                    return _installedWebview2RuntimeVersion;

                return "unknown";
            }
        }

        /// <summary>
        /// Any exception from the underlying CoreWebView2 is swallowed and reported as false, just
        /// like a missing controller.
        /// </summary>
        public override bool CanGoBack
        {
            get
            {
                try
                {
                    return _edgeControl?.CoreWebView2?.CanGoBack ?? false;
                }
                catch (System.Exception)
                { }
                return false;
            }
        }
        public override object Control { get { return _hostControl; } }
        public override IWebDebugTools DebugTools { get { return null; } }
        /// <summary>
        /// The getter always reports false; setting true opens the DevTools window each time, and
        /// setting false has no effect.
        /// </summary>
        public override bool DisplayDeveloperTools
        {
            get
            {
                return false;
            }
            set
            {
                if (value == true)
                    _edgeControl?.CoreWebView2?.OpenDevToolsWindow();
            }
        }
        public override bool DisplaySearchBar
        {
            get { return false; }
        }

        /// <summary>
        /// Plain auto-property; nothing in this class reads it to change the controller.
        /// </summary>
        public override double DpiScaleFactor { get; set; }
        /// <summary>
        /// Maps the enum to a standard font size in pixels: SMALL 9, MEDIUM 12, NORMAL 16, LARGE
        /// 20, VERY_LARGE 24, and any other value keeps 16. A changed size is applied on a
        /// thread-pool task after FirstNavigation completes, so setting it before the first page
        /// loads is deferred, not lost.
        /// </summary>
        public override FontSize FontSize
        {
            set
            {
                int size = 16;
                switch(value)
                {
                    case FontSize.NORMAL:
                        size = 16;
                        break;
                    case FontSize.SMALL:
                        size = 9;
                        break;
                    case FontSize.MEDIUM:
                        size = 12;
                        break;
                    case FontSize.LARGE:
                        size = 20;
                        break;
                    case FontSize.VERY_LARGE:
                        size = 24;
                        break;
                }

                // Setting the size already in effect starts no task, so repeated assignments of
                // one value cost nothing.
                if (_defaultFontSize != size)
                {
                    _defaultFontSize = size;
                    Task.Run(async () =>
                    {
                        await FirstNavigation;
                        ApplyFontSize();
                    });
                }
            }
        }

        /// <summary>
        /// Time of the last ApplyFontSize call that passed the throttle; the 2-second window is
        /// measured from it.
        /// </summary>
        private DateTime? _lastTimeFontWasApplied;
        /// <summary>
        /// Throttled to one run per 2 seconds. For example, calls at t=0s and t=1.5s run only once,
        /// while a call at t=2.5s runs again. The timestamp is set before dispatching, so a later
        /// failure still blocks retries for 2 seconds.
        /// </summary>
        internal void ApplyFontSize()
        {
            using (new util.trace.Footprint<util.trace.ambit.Ambits.Browser>())
            {
                if (_lastTimeFontWasApplied != null &&
                    (DateTime.Now - _lastTimeFontWasApplied.Value < TimeSpan.FromSeconds(2)))
                {
                    com.sap.nw.nwbc.util.trace.Log<com.sap.nw.nwbc.util.trace.ambit.Ambits.Browser>.Verbose(
                        "Font size was just applied. Skipping execution.");
                    return;
                }
                _lastTimeFontWasApplied = DateTime.Now;

                // The DevTools call is marshalled to the dispatcher thread and reads
                // _defaultFontSize when it runs, so the latest size wins. For example, 20 sends
                // {"fontSizes":{"standard":20}}. With no dispatcher, nothing is applied.
                __dispatcher?.BeginInvoke(new Action(async () =>
                {
                    try
                    {
                        await _edgeControl?.CoreWebView2?.CallDevToolsProtocolMethodAsync(
                        "Page.setFontSizes",
                        "{\"fontSizes\":{\"standard\":" + _defaultFontSize + "}}");
                        com.sap.nw.nwbc.util.trace.Log<com.sap.nw.nwbc.util.trace.ambit.Ambits.Browser>.Verbose(
                            "Set default font size to " + _defaultFontSize + "px.");
                    }
                    catch (Exception ex)
                    {
                        // Failures, including a missing controller or CoreWebView2, end up here
                        // and are only logged.
                        com.sap.nw.nwbc.util.trace.Log<com.sap.nw.nwbc.util.trace.ambit.Ambits.Browser>.LogException(
                            ex, "Applying default font size " + _defaultFontSize + "px.");
                    }
                }));
            }
        }

        public override object JavascriptObject
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Adds this instance to, or removes it from, the shared set of capturing instances, then
        /// reconfigures the shared timer so it matches the new set.
        /// </summary>
        public void EnableScreenCapturing(bool enabled)
        {
            if (enabled)
                __screenCapturingInstances.Add(this);
            else
                __screenCapturingInstances.Remove(this);

            SetupScreenCaptureTimer();
        }

        public override List<SearchFeatures> SearchFeatures { get { return null; } }

        private bool _isHttpTraceEnabled;
        private bool _isWebResponseCapturingEnabled;

        /// <summary>
        /// Turning trace on forces response capturing on as well; turning trace off leaves
        /// capturing as it was.
        /// </summary>
        public bool IsHttpTraceEnabled
        {
            get { return _isHttpTraceEnabled; }
            set
            {
                _isHttpTraceEnabled = value;
                if (value && !IsWebResponseCapturingEnabled)
                    IsWebResponseCapturingEnabled = true;
            }
        }

        /// <summary>
        /// Only stores the flag; any capturing logic reads it elsewhere.
        /// </summary>
        public bool IsWebResponseCapturingEnabled
        {
            get { return _isWebResponseCapturingEnabled; }
            set
            {
                if (value != _isWebResponseCapturingEnabled)
                    _isWebResponseCapturingEnabled = value;
            }
        }

        internal object WindowExternal { get { return _external; } }

        /// <summary>
        /// The value is a percentage that is converted to a factor, e.g. 125 becomes 1.25. The
        /// controller is updated only when its factor differs, and without a controller the value
        /// is just kept. PropertyChanged fires for every real change, with or without a controller.
        /// </summary>
        public override int OpticalZoom
        {
            get { return _opticalZoom; }
            set
            {
                if (_opticalZoom == value)
                    return;


                _opticalZoom = value;

                if (_edgeControl != null)
                {
                    var newZoomFactor = _opticalZoom / 100.0;
                    var currentZoomFactor = _edgeControl.ZoomFactor;
                    if (newZoomFactor != currentZoomFactor)
                        _edgeControl.ZoomFactor = newZoomFactor;
                }
                // Raised after storing, so handlers that read OpticalZoom see the new value.
                OnPropertyChanged(this, new PropertyChangedEventArgs("OpticalZoom"));
            }
        }

        #region InternalData

        bool _leaving;

        /// <summary>
        /// Windows Forms control exposed through the Control property.
        /// </summary>
        private System.Windows.Forms.Control _hostControl;
        /// <summary>
        /// WebView2 controller; null until creation finishes, which is why most members here access
        /// it with null-conditional operators.
        /// </summary>
        private Microsoft.Web.WebView2.Core.CoreWebView2Controller _edgeControl;

        private object _external;
        private bool _appliedNotificationsWhitelist;
        private bool _beforeUnloadEventsRegistered;
        private bool _beforeUnloadOpened;

        private bool _closingByScript;
        private bool _comWorks;
        private bool _crashed;

        private string _scriptToExecuteOnDocumentCreated;
        private bool _isUnNavigatedChild;
        private ulong? _firstChildNavigationId;
        private string _originalWindowOpenUrl;
        private bool _isSaveAsDownload;

        private string _navUrlForModify;
        private ulong? _navIdForModify;
        private INavigateData _modifyData;
        private bool _currentTopLevelNavigationFailed;

        private bool _webviewCreated = false;
        private bool _jsConsoleMessagesRegistered = false;

        private bool _reloading;
        private System.Windows.Input.ModifierKeys _modifierKeys;
        private bool _f5Pressed;
        bool _tabbingOut;
        private bool _searchPopupOpening;
        private int _currentHistoryIndex;

        /// <summary>
        /// Top-level window services; CreateWindowProxy and CopyWindowProxy consult it before the
        /// per-frame services.
        /// </summary>
        private EdgeWindowServices _windowServices;
        /// <summary>
        /// Backing field for OpenerProxy; RequestClose compares peers against it by reference.
        /// </summary>
        private IWindowProxy _openerProxy;

        private System.Action<bool> _completedCallback;

       
     
        private bool _hidden = false;
        private string _currentFaviconUrl;
        private System.IO.MemoryStream _currentFaviconData;

        private ScreenCapture _currentScreenCapture;
        private ScreenCapture _lastSuccessfulScreenCapture;

        private bool _hasCapturableContent;
        private string _extensionTabId;
        private string lastDocument;

        bool _disposed;

        #endregion

        #region IWebBrowserCtrl

        private StatusTooltip _statusTooltip;
        public override event EventHandler<IWebResourceEventArgs> FaviconUrlChanged;
        public override event EventHandler<INavigationStartingEventArgs> NavigationStarting;
        public override event EventHandler<IWebResourceEventArgs> NavigationCompleted;
        public override event EventHandler<IDomContentLoadedEventArgs> DomContentLoaded;
        public override event EventHandler<ICancellableEventArgs> Closing;
        public override event EventHandler<EventArgs> InstanceCrashed;

        public override event EventHandler<INavigationFailedEventArgs> NavigationFailed;

        public override event EventHandler<INewWindowRequestedEventArgs> NewWindowRequested;

        public override event EventHandler<IRefreshEventArgs> UserRefresh;


        public override event EventHandler<EventArgs> UserNewWindow;


        public override event System.EventHandler<IFileDownloadEventArgs> FileDownload;

        public override event EventHandler<IWebResourceEventArgs> ScriptObjectAvailable;
        public override event EventHandler<IBasicAuthenticationRequestedEventArgs> BasicAuthenticationRequested;

        public override event EventHandler<IResourceDownloadEventArgs> ResourceDownloadStarting;

        public override event EventHandler<IResourceDownloadEventArgs> ResourceDownloaded;
        public override event System.EventHandler<ITabOutEventArgs> UserTabOut;



        #endregion
        /// <summary>
        /// Backing field for the read-only IsJouleWebClient property; it is false unless set
        /// elsewhere in the class.
        /// </summary>
        bool _isJouleWebClient = false;
        /// <summary>
        /// Plain flags with no logic in these accessors; callers set and read them directly.
        /// </summary>
        public bool IsActiveTab { get; set; }
        public bool IsInLastUsedShellWindow { get; set; }
        public bool IsJouleWebClient
        {
            get
            {
                return _isJouleWebClient;
            }
        }


    }
}
