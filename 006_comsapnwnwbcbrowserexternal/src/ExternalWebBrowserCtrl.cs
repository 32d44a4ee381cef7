/*
 * Wraps a browser that runs in a separate host process and is driven over COM, and presents it as
 * an embeddable web browser control. Host processes are started with an anonymous pipe that
 * returns their moniker. They are kept in a static pool that is refilled in the background and
 * checked against the requested class name, user agent and timeout before reuse. On Dispose each
 * host goes back to the pool, or is disposed and killed if it is still running 3 seconds later.
 * The host calls back through a COM connection point into the On… methods, which raise this
 * control's events, many of them posted to the UI dispatcher. On each script-object load a script
 * is injected that reroutes window.open, opener and postMessage through window.external, whose
 * events this class handles to pair window proxies and forward messages between the controls in
 * the static observed-instance list.
 */
using com.sap.nw.nwbc.browser;
using com.sap.nw.nwbc.browser_com.implementation.cookies;
using com.sap.nw.nwbc.model.api.windowexternal;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.cache;
using com.sap.nw.nwbc.util.cookiestore;
using com.sap.nw.nwbc.util.info;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;
using mshtml;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Threading;
using static System.Enum;
using IWindowExternal = com.sap.nw.nwbc.model.api.windowexternal.IWindowExternal;

namespace com.sap.nw.nwbc.browser.external
{
  /// <summary>
  /// Instances are created per embedded window but share static state: the host-process pool, the
  /// frame-name registry, the observed-instance list used for liveness checks and message routing,
  /// the current focus requester and the cookie update chain.
  /// </summary>
  public class ExternalWebBrowserCtrl : ICrossBrowserSupport, IWebBrowserCtrl, IControlWrapper, INotifyPropertyChanged, ISearchUiHandler, IRemoteBrowserEvents, IRemoteInputGestureTransmitter, IEmulationModeHandler, IPopupResizeHandler
  {
    /// <summary>
    /// Describes one host process: the moniker it wrote to the pipe, the class name, user agent and
    /// timeout it was started with, and its process id. Validate compares those three settings with
    /// a new request, so a pooled host is only reused for identical settings.
    /// </summary>
    internal class RemoteBrowserData
    {
      internal readonly string Moniker;
      internal readonly string HostedBrowserCtrlClassName;
      internal readonly string UserAgent;
      internal readonly int UiTimeout;
      internal readonly int PID;
      /// <summary>
      /// Bound lazily from Moniker in Validate; the RemoteBrowser property sets it to null once a
      /// probe call fails, which turns later forwarding calls through ?. into no-ops.
      /// </summary>
      internal IRemoteBrowser RemoteBrowser;
      /// <summary>
      /// Counts how many controls have attached to this host; the constructor passes reused = true
      /// to RemoteBrowserHost when it is already above zero, e.g. 0 on a fresh host, 1 on its first
      /// reuse.
      /// </summary>
      internal int Couplings;
      internal RemoteBrowserData(string moniker, string hostedBrowserCtrlClassName, string userAgent, int uiTimeout, int pid)
      {
        this.Moniker = moniker;
        this.HostedBrowserCtrlClassName = hostedBrowserCtrlClassName;
        this.UserAgent = userAgent;
        this.UiTimeout = uiTimeout;
        this.PID = pid;
        this.Couplings = 0;
      }
    }
    #region Fields
    /// <summary>
    /// Null after Dispose; when the host is pooled the same object moves into the pool list and is
    /// picked up by a later control.
    /// </summary>
    private ExternalWebBrowserCtrl.RemoteBrowserData _remoteBrowserData = null;
    private RemoteBrowserHost _remoteBrowserHost = null;
    private Dispatcher _ui;
    private IConnectionPoint connectionPoint = null;
    private IWebBrowserCtrl _opener = null;
    /// <summary>
    /// Maps a target frame name to the first control that navigated with that name;
    /// OnTryNavigateInExistingFrame redirects later navigations to it. Guarded by locking the
    /// dictionary itself.
    /// </summary>
    private static Dictionary<String, ExternalWebBrowserCtrl> _namedInstances = new Dictionary<String, ExternalWebBrowserCtrl>();
    /// <summary>
    /// Incremented once per constructed control to build WindowId, so the first control is
    /// "RootWindow1", the second "RootWindow2".
    /// </summary>
    private static int __rootWindowCount = 0;
    private String _targetFrameName = null;
    /// <summary>
    /// Connection-point cookie from Advise; -1 means no advise happened and StopEventSink then
    /// skips Unadvise.
    /// </summary>
    private int cookie = -1;
    private object _activeX = null;
    private IWebDebugTools _debugTools = null;
    private bool _disposed = false;
    /// <summary>
    /// Set by DisposeRemoteInstance so the probe failure that follows a forced host shutdown is not
    /// logged as a crash.
    /// </summary>
    private bool _disposedWhileblocked = false;
    private static object _lastFocusRequesterLock = new object();
    /// <summary>
    /// The single control whose remote browser currently has FocusRequested set; read and written
    /// under _lastFocusRequesterLock in the focus handler.
    /// </summary>
    private static ExternalWebBrowserCtrl _lastFocusRequester;
    /// <summary>
    /// Background task that refills the pool; GetExternalBrowser waits on it when the pool is
    /// empty, so a host already being started ends up in the pool before the pool is searched.
    /// </summary>
    private static Task _latestBrowserCreatorTask;
    /// <summary>
    /// Idle host processes ready for reuse, guarded by locking the list; Dispose adds to it up to
    /// _maxBrowserPoolSize, the refill task adds one host when it is empty, and GetExternalBrowser
    /// takes from the front.
    /// </summary>
    private static List<ExternalWebBrowserCtrl.RemoteBrowserData> _pooledExternalBrowsers = new List<ExternalWebBrowserCtrl.RemoteBrowserData>();
    /// <summary>
    /// Upper bound for the pool checked in Dispose; SetMaxBrowserPoolSize keeps it at 1 or more.
    /// </summary>
    private static int _maxBrowserPoolSize = 5;
    /// <summary>
    /// Live controls, checked every 500 ms by the pulse timer and searched by WindowId in
    /// External_MessagePosted to route postMessage between controls.
    /// </summary>
    private static List<ExternalWebBrowserCtrl> _observedInstances = new List<ExternalWebBrowserCtrl>();
    /// <summary>
    /// A single static timer, created by the first control and bound to that control's dispatcher.
    /// </summary>
    private static DispatcherTimer _pulseCheck;
    private IHTMLDocument _document;
    /// <summary>
    /// Moniker name the cached _document was bound from; Document rebinds only when the host
    /// reports a different name.
    /// </summary>
    private String _currentdocumentMonikerName = null;
    /// <summary>
    /// Set by Refresh and cleared by the next External_ScriptObjectAvailable, which then rebinds
    /// the debug tools to the reloaded document.
    /// </summary>
    private Boolean _refreshing = false;
    private object _lastSetWindowExternal = null;
    /// <summary>
    /// One-shot data captured by External_WindowOpening when script calls window.open, read and
    /// cleared by the following OnNewWindowRequested.
    /// </summary>
    private string _newWindowFeatures = null;
    private string _newWindowId = null;
    private string _newWindowOpenerId = null;
    private object _newWindowOpenerProxy = null;
    /// <summary>
    /// Script-side MessageReceiver objects keyed by the window.Id of the document or frame that
    /// registered them; cleared on each top-level script-object load.
    /// </summary>
    private Dictionary<String, Object> _messageReceivers = new Dictionary<string, Object>();
    /// <summary>
    /// Maps a child window's id to the window.Id of the script that opened it, so PostJsMessage can
    /// resolve the target "opener" sent by that child.
    /// </summary>
    private Dictionary<String, String> _openerIds = new Dictionary<String, String>();
    /// <summary>
    /// Frame id to the URL it is navigating to; filled by frame navigations, emptied on completion,
    /// failure or a top-level navigation, and used to name frames in
    /// External_ScriptObjectAvailable.
    /// </summary>
    private Dictionary<String, String> _loadingFrames = new Dictionary<string, string>();
    /// <summary>
    /// Proxies created or cloned by this control; Dispose disposes them, and a top-level navigation
    /// keeps only those for the top window.
    /// </summary>
    private List<IWindowProxy> _windowProxies = new List<IWindowProxy>();
    private Action<Boolean> _tryLeavePagecompletedCallback = null;
    /// <summary>
    /// Parked by OnNewWindowRequested when a script window is to be served by another control, and
    /// consumed together with the next three fields by GetPendingCrossBrowserCtrl when the script
    /// asks for a window proxy.
    /// </summary>
    private ICrossBrowserSupport _pendingCrossBrowserCtrl = null;
    private string _pendingCrossBrowserCtrlUrl = null;
    private string _pendingCrossBrowserCtrlName = null;
    private IWindowProxy _existingWindowProxy = null;
    /// <summary>
    /// COM error raised when an outgoing call is attempted while an input-synchronous call is being
    /// dispatched; the RemoteBrowser getter treats it as temporary instead of a crash.
    /// </summary>
    private const uint RPC_E_CANTCALLOUT_ININPUTSYNCCALL = 0x8001010d;
    /// <summary>
    /// Static chain of cookie-store updates, seeded with an already finished task; each
    /// OnCookiesSet appends to it so updates run one after another in arrival order.
    /// </summary>
    private static Task _latestCookieStoreUpdate = Task.Run(() => { });
    /// <summary>
    /// Injected into every document and frame after a window.Id assignment; the openInternal check
    /// makes a second injection do nothing. It reports window.open to window.external.windowOpening
    /// before the native open, replaces a null native result with a proxy from getWindowProxy, and
    /// wraps returned windows and the opener so postMessage goes through
    /// window.external.postMessage. Wrapped windows are polled every 250 ms to push location
    /// changes to the real window. Listeners added for "message" are collected and fed by a
    /// MessageReceiver registered with the host. EPCM, when it matches window.external.epcm, is
    /// wrapped so subscribe calls pass undefined instead of window.
    /// </summary>
    private const String InjectWrappersScript =
  @"if(typeof window.openInternal == 'undefined'){
  wrapObject = function(baseObject) {
    var Child = function(base) { this.Base = base;};
    Child.prototype = baseObject;
    return new Child(baseObject);
  };
  window.nwbcWindowMessageListeners = [];
  nwbcDispatchMessage = function(message, origin, source) {
      try { var oMessage = JSON.parse(message); message = oMessage;}catch(e){}
      var source = wrapObject(source);
      source.postMessage = function(message, targetOrigin, transfer) { this.Base.dispatchMessage(JSON.stringify(message), targetOrigin)};

      try {
        for(i = 0; i < nwbcWindowMessageListeners.length; i++) { nwbcWindowMessageListeners[i]({data: message, origin: origin, source: source});}
      } catch(e){}
  };
  try { window.external.UpdateWindowProxies(window.Id, window.location.href, function(script, resultWrapper) {var rslt = eval(script); resultWrapper.SetResult(true, rslt); return rslt;}, nwbcDispatchMessage);} catch(ex) {}
  if(typeof EPCM != 'undefined' && typeof window.external.epcm != 'undefined' && EPCM.ToString == window.external.epcm.ToString) {" +
    @"    oEPCM_ExtProcessWrapper = wrapObject(EPCM);
    oEPCM_ExtProcessWrapper.subscribeEvent = function(nameSpace, name, parA, parB, parC) {
      if(parA == window) parA = undefined;
      if(parB == window) parB = undefined;
      if(parC == window) parC = undefined;
      return this.Base.subscribeEvent(nameSpace, name, parA, parB, parC);
    }
    oEPCM_ExtProcessWrapper.subscribeEventReliable = function(nameSpace, name, parA, parB, parC) {
      if(parA == window) parA = undefined;
      if(parB == window) parB = undefined;
      if(parC == window) parC = undefined;
      return this.Base.subscribeEventReliable(nameSpace, name, parA, parB, parC);
    }
    EPCM = oEPCM_ExtProcessWrapper;
    if(typeof EPCM.dsm != typeof EPCM.Base.dsm) {
      EPCM.dsm = EPCM.Base.dsm;
      EPCM.OTHER = EPCM.Base.OTHER;
      EPCM.MSIE = EPCM.Base.MSIE;
      EPCM.NETSCAPE = EPCM.Base.NETSCAPE;
      EPCM.MOZILLA = EPCM.Base.MOZILLA;
      EPCM.OPERA = EPCM.Base.OPERA
      EPCM.NOKIA = EPCM.Base.NOKIA;
      EPCM.UP = EPCM.Base.UP;
      EPCM.ERICSSON = EPCM.Base.ERICSSON;
      EPCM.MSPIE = EPCM.Base.MSPIE;
      EPCM.PALM = EPCM.Base.PALM;
      EPCM.getNwbcFeatureBits = function() { return this.Base.getNwbcFeatureBits();}
      EPCM.getVersion = function() { return this.Base.getVersion();}
      EPCM.getLevel = function() { return this.Base.getLevel();}
      EPCM.getUAType = function() { return this.Base.getUAType();}
      EPCM.getUAVersion = function() { return this.Base.getUAVersion();}
      EPCM.getUAPlatform = function() { return this.Base.getUAPlatform();}
      EPCM.getInstanceId = function() { return this.Base.getInstanceId();}
      EPCM.getUniqueWindowId = function() { return this.Base.getUniqueWindowId();}
      EPCM.relaxDocumentDomain = function() { this.Base.relaxDocumentDomain();}
      EPCM.getGlobalHistory = function() { return this.Base.getGlobalHistory();}
      EPCM.raiseEvent = function(nameSpace,  name,  parameters,  sourceId,  bReturnResult,  pReturnResult) { this.Base.raiseEvent(nameSpace,  name,  parameters,  sourceId,  bReturnResult,  pReturnResult);}
      EPCM.RaiseHistoricalEvent = function(nameSpace,  name) { this.Base.RaiseHistoricalEvent(nameSpace,  name);}
      EPCM.raiseEventLocal = function(nameSpace, name, parameters, sourceId, pReturnResult) { this.Base.raiseEventLocal(nameSpace, name, parameters, sourceId, pReturnResult);}
      EPCM.unsubscribeEvent = function(nameSpace, name, eventListenerId) { this.Base.unsubscribeEvent(nameSpace, name, eventListenerId);}
      EPCM.raiseOpenerEvent = function(nameSpace, name, parameters, sourceId) { this.Base.raiseOpenerEvent(nameSpace, name, parameters, sourceId);}
      EPCM.receiveEvent = function(nameSpace,  name,  parameters) { this.Base.receiveEvent(nameSpace,  name,  parameters);}
      EPCM.receiveOpenerEvent = function(nameSpace,  name,  parameters, sourceId) { this.Base.receiveOpenerEvent(nameSpace,  name,  parameters, sourceId);}
      EPCM.receiveOriginalOpenerEvent = function(nameSpace,  name,  parameters, sourceId) { this.Base.receiveOriginalOpenerEvent(nameSpace,  name,  parameters, sourceId);}
      EPCM.storeClientData = function(nameSpace,  name,  value) { this.Base.storeClientData(nameSpace,  name,  value);}
      EPCM.loadClientData = function(nameSpace,  name) { return this.Base.loadClientData(nameSpace,  name);}
      EPCM.deleteClientData = function(nameSpace,  name) { this.Base.deleteClientData(nameSpace,  name);}
      EPCM.setDirty = function(dirty) { this.Base.setDirty(dirty);}
      EPCM.getDirty = function() { return this.Base.getDirty();}
      EPCM.getLocalDirty = function() { return this.Base.getLocalDirty();}
      EPCM.getGlobalDirty = function() { return this.Base.getGlobalDirty();}
      EPCM.isWorkProtectDirtyInquiry = function() { return this.Base.isWorkProtectDirtyInquiry();}
      EPCM.doNavigate = function(target, mode, winFeatures, winName, history, targetTitle, context, postBodyObj) { return this.Base.doNavigate(target, mode, winFeatures, winName, history, targetTitle, context, postBodyObj);}
      EPCM.doRelativeNavigate = function(basenodename, levelsUp, pnameslist, mode, winFeat, winName, history, addParams, targetTitle, context, postBodyObj) { return this.Base.doRelativeNavigate(basenodename, levelsUp, pnameslist, mode, winFeat, winName, history, addParams, targetTitle, context, postBodyObj);}
      EPCM.doObjBasedNavigate = function(systemAlias, Name, obnParms, methodName, postBodyObj, resolvingMode) { return this.Base.doObjBasedNavigate(systemAlias, Name, obnParms, methodName, postBodyObj, resolvingMode);}
      EPCM.init = function(url) { this.Base.init(url);}
      EPCM.processSession = function(sessInfo, frameRef) { this.Base.processSession(sessInfo, frameRef);}
      EPCM.notifyMonitor = function(sessInfo) { this.Base.notifyMonitor(sessInfo);}
      EPCM.registerSession = function(sessInfo) { this.Base.registerSession(sessInfo);}
      EPCM.removeSessionByGUSID = function(gusid) { this.Base.removeSessionByGUSID(gusid);}
      EPCM.terminateByGUSID = function(gusid) { this.Base.terminateByGUSID(gusid);}
      EPCM.terminateAll = function() { this.Base.terminateAll();}
      EPCM.getAllToArray = function() { return this.Base.getAllToArray();}
      EPCM.getSize = function() { return this.Base.getSize();}
      EPCM.getSAPTop = function() { return this.Base.getSAPTop();}
      EPCM.registerFullKey = function(key, tstamp) { this.Base.registerFullKey(key, tstamp);}
      EPCM.registerSessionKey = function(key) { this.Base.registerSessionKey(key);}
      EPCM.registerAttrKey = function(key) {  this.Base.registerAttrKey(key);}
      EPCM.nwbcSetPopupSize = function(width, height) { this.Base.nwbcSetPopupSize(width, height);}
      EPCM.toString = function() { return this.Base.toString();}
    }
  };
  " +
  @"
  window.openInternal = window.open;
  nwbcCreateWindowProxy = function(windowName) {
    var newWindow = window.external.getWindowProxy(windowName, window.Id, window.location.href, function(script) {return eval(script);}, nwbcDispatchMessage);
    if(newWindow != null) {
      newWindow = wrapObject(newWindow);
      newWindow.postMessage = function(message, targetOrigin, transfer) { this.Base.dispatchMessage(JSON.stringify(message), targetOrigin)};
      newWindow.checkLocation = function() {
        if(typeof(this.location) == 'string') {
          this.Base.location.href = this.location;
          this.location = this.Base.location;
        }
        else if(this.Base.location != this.location) {
          this.Base.location.href = this.location.href;
          this.location = this.Base.location;
        }
      }
      if(typeof nwbcChildWindowObserver == 'undefined'){
        nwbcObservedChildWindows = [];
        nwbcChildWindowObserver = setInterval(function() {
          for(i = 0; i < nwbcObservedChildWindows.length; i++){try {nwbcObservedChildWindows[i].checkLocation();}catch(e){};}
        }, 250);
      }
      nwbcObservedChildWindows.push(newWindow);
    }
    return newWindow;
  }
  window.open = function(url, windowName, features){
    if(typeof windowName == 'undefined') { windowName = ""ChildWindow"" + Date.now()};
    try {var windowProxy = wrapObject(window); windowProxy.IsProxy = true; window.external.windowOpening(windowName, window.Id, features, windowProxy);}catch(e){};
    var newWindow = (typeof features != 'undefined') ? this.openInternal(url, windowName, features) : this.openInternal(url, windowName);
    if(newWindow == null) {
      newWindow = nwbcCreateWindowProxy(windowName);
      if(newWindow != null) {
        newWindow.opener = window;
        newWindow.location.href = url;
      }
      return newWindow;
    }
    if(document.documentMode < 9) return newWindow;
    newWindow = wrapObject(newWindow);
    newWindow.Id = windowName;
    newWindow.resizeTo = function(width,height){this.Base.resizeTo(width,height);};
    newWindow.postMessage = function(message, targetOrigin, transfer){
      try {window.external.postMessage(message, targetOrigin, this.Id, window.location.href, window.Id);}catch(e){};
    };
    newWindow.focus = function(){
      try { this.Base.focus();}catch(e){};
    };
    newWindow.checkLocation = function() {
      if(this.Base.location != this.location) {
        this.Base.location = this.location;
        this.location = this.Base.location;
      }
    }
    if(typeof nwbcChildWindowObserver == 'undefined'){
      nwbcObservedChildWindows = [];
      nwbcChildWindowObserver = setInterval(function() {
        for(i = 0; i < nwbcObservedChildWindows.length; i++){try {nwbcObservedChildWindows[i].checkLocation();}catch(e){};}
      }, 250);
    }
    nwbcObservedChildWindows.push(newWindow);
    return newWindow;
  };
  if(window == window.top) { window.resizeTo = function(width,height){window.external.resizeNwbcPopup(width,height);}}
  " +
  @"
  if(typeof window.opener != 'undefined' && document.documentMode > 8) {
    var windowOpener = window.opener;
    if(typeof window.external.OpenerProxy != 'undefined')
      try {if(('.' + document.domain).slice(-window.external.OpenerProxy.document.domain.length - 1) == '.' + window.external.OpenerProxy.document.domain) windowOpener = window.external.OpenerProxy; }catch(e){};
    var openerWrapper = wrapObject(windowOpener);
    openerWrapper.postMessage = function(message, targetOrigin, transfer){
      try {window.external.postMessage(message, targetOrigin, ""opener"", window.location.href, window.Id);}catch(e){};
    };
    window.opener=openerWrapper;
  };
  if(window == window.top && typeof window.opener == 'undefined') {
    var windowOpener = nwbcCreateWindowProxy('opener');
    if(windowOpener != null) { window.opener = windowOpener;}
  }
  if(typeof window.addEventListener != 'undefined' && typeof window.addEventListenerInternal == 'undefined') {
    window.addEventListenerInternal = window.addEventListener;
    window.addEventListener = function(type, listener, useCapture)
    {
      if (type == ""message"")
        this.nwbcWindowMessageListeners.push(listener);
      this.addEventListenerInternal(type, listener, useCapture);
    }
  }
  function MessagePoster(targetWindowId) { this.targetWindowId = targetWindowId; }
  MessagePoster.prototype = { postMessage: function(message, targetOrigin, transfer) { try {window.external.postMessage(JSON.stringify(message), targetOrigin, this.targetWindowId, window.location.href, window.Id);}catch(e){};}};
  function MessageReceiver() {}
  MessageReceiver.prototype = {
    dispatchMessage: function(message, targetOrigin, origin, sourceWindowId) {
      try { var oMessage = JSON.parse(message); message = oMessage;}catch(e){}
      if(targetOrigin == ""*"" || (window.location.href + '/').indexOf(targetOrigin.replace(/\/?$/, '/')) == 0)  {
        var source = new MessagePoster(sourceWindowId);
        try {
          for(i = 0; i < nwbcWindowMessageListeners.length; i++) { nwbcWindowMessageListeners[i]({data: message, origin: origin, source: source});}
        } catch(e){}
      }
    },
  };
  nwbcMessageReceiver = new MessageReceiver();
  window.external.registerMessageReceiver(nwbcMessageReceiver, window.Id, window.location.href);
};
";
    #endregion Fields
    #region Construction
    /// <summary>
    /// Attaches to a pooled or new host process and configures it from the current trace,
    /// interceptor and cache settings. With a debugger attached the UI timeout becomes 3600 instead
    /// of uiTimeout, so pooled hosts started with the normal timeout fail Validate and are
    /// discarded. Throws when no host could be obtained.
    /// </summary>
    public ExternalWebBrowserCtrl(string hostedBrowserCtrlClassName, string userAgent, int uiTimeout = 10, bool useOriginalUserAgentForStandardmodes = false)
    {
      using (new Footprint<Ambits.Browser>())
      {
        // See if we can reuse an existing external browser instance.
        _remoteBrowserData = GetExternalBrowser(hostedBrowserCtrlClassName, userAgent,
          Debugger.IsAttached ? 3600 : uiTimeout);
        if (_remoteBrowserData != null)
        {
          // Read before incrementing: 0 on a fresh host gives reused false, any later attach gives
          // true.
          bool reused = _remoteBrowserData.Couplings > 0;
          _remoteBrowserData.Couplings += 1;
          // The host window wraps the remote browser's main window; its dispatcher becomes _ui,
          // the thread to which many callbacks below post their events.
          _remoteBrowserHost = new RemoteBrowserHost(RemoteBrowser.MainWindowHandle, reused);
          _remoteBrowserHost.TabIn += _remoteBrowserHost_TabIn;
          _remoteBrowserHost.SetFocus += _remoteBrowserHost_SetFocus;
          _ui = _remoteBrowserHost.Dispatcher;
          // Advise comes after _ui and _remoteBrowserHost are set, because callbacks such as
          // OnFocusLost use both as soon as the host can call in.
          StartEventSink();
          StartPulseCheck();
          // A reused host gets these settings again here, so values changed while it sat in the
          // pool take effect for the new control.
          RemoteBrowser.SetTraceLevel((int)LogInfrastructure.TraceLevel, HttpInterceptor.Instance.TraceMode, Log.CmdLinePassword.AsString(), Log.CmdLineProxyPassword.AsString());
          RemoteBrowser.EnableEmulationModeInjection = HttpInterceptor.Instance.EmulationModeInjectionEnabled;
          RemoteBrowser.SecurityFlagsForTrustedZone = HttpInterceptor.Instance.SecurityFlagsForTrustedZone;
          RemoteBrowser.SetCacheLocation(CacheManagerFactory.CacheLocation);
          RemoteBrowser.UseOriginalUserAgentForStandardmodes = useOriginalUserAgentForStandardmodes;
          RemoteBrowser.SetRequestReceiveTimeout(HttpInterceptor.Instance.RequestReceiveTimeout);
       }
        else
        {
          throw new Exception("Remote Browser could not be created.");
        }

        // Assigned after the host is attached; OnNewWindowRequested may later overwrite a new
        // control's WindowId with the name a script passed to window.open.
        WindowId = "RootWindow" + (++__rootWindowCount).ToString();
      }
    }
    /// <summary>
    /// Lets keyboard tab navigation enter the remote page; returns false when the host is gone.
    /// </summary>
    private bool _remoteBrowserHost_TabIn(TraversalRequest request)
    {
      return RemoteBrowser?.TabInto() ?? false;
    }
    private void _remoteBrowserHost_SetFocus()
    {
      // Only one remote browser at a time has FocusRequested set: the previous requester is
      // cleared first, and a control whose host is gone leaves the slot empty.
      lock (_lastFocusRequesterLock)
      {
        if (_lastFocusRequester?.RemoteBrowser != null)
        {
          _lastFocusRequester.RemoteBrowser.FocusRequested = false;
        }
        if (RemoteBrowser != null)
        {
          RemoteBrowser.FocusRequested = true;
          _lastFocusRequester = this;
        }
        else
        {
          _lastFocusRequester = null;
        }
      }
    }
    /// <summary>
    /// Shuts down pooled hosts in two passes: a Dispose call (binding from the moniker when no
    /// reference is held), then after 2 seconds a Kill. GetProcessById throws once a process has
    /// exited, so the second pass logs a warning only for hosts that were still running.
    /// </summary>
    public static void ClearBrowserPool()
    {      
      if (_pooledExternalBrowsers.Count > 0)
      {
        foreach (var pooledBrowser in _pooledExternalBrowsers)
        {
          try
          {
            Log.Verbose("Disposing pooled NwbcBrowserHost.exe with PID " + pooledBrowser.PID + ".");
            if (pooledBrowser.RemoteBrowser != null)
            {
              pooledBrowser.RemoteBrowser.Dispose();
            }
            else
            {
              IRemoteBrowser remoteBrowser = (IRemoteBrowser)Marshal.BindToMoniker(pooledBrowser.Moniker);
              if (remoteBrowser == null)
              {
                Log<Ambits.Browser>.Warn("Could not bind to outdated cached RemoteBrowser Moniker: " + pooledBrowser.Moniker);
              }
              else
              {
                remoteBrowser.Dispose();
              }
            }
          }
          catch (Exception e)
          {
            Log.Warn("Attempting to dispose NwbcBrowserHost.exe with PID " + pooledBrowser.PID + " : " + e.Message);
          }
        }
        Thread.Sleep(2000);
        foreach (var pooledBrowser in _pooledExternalBrowsers)
        {
          try
          {
            Process.GetProcessById(pooledBrowser.PID)?.Kill();
            Log.Warn("NwbcBrowserHost.exe with PID " + pooledBrowser.PID + " hang during exit and had to be killed forcefully!");
          }
          catch (Exception e)
          {
            Log.Verbose("Attempting to kill NwbcBrowserHost.exe with PID " + pooledBrowser.PID + " : " + e.Message);
          }
        }
      }
    }

    public static void SetMaxBrowserPoolSize(int maxBrowserPoolSize)
    {
      // Clamps to at least 1: 0 or -3 become 1, 7 stays 7.
      _maxBrowserPoolSize = maxBrowserPoolSize > 1 ? maxBrowserPoolSize : 1;
    }

    /// <summary>
    /// Takes the first pooled host that passes Validate and starts one synchronously when none is
    /// usable. It then schedules a background task that starts one more host if the pool is empty,
    /// so the next call normally finds one ready; e.g. the first control starts host A inline and
    /// host B in the background, the second control takes B and triggers C.
    /// </summary>
    private static ExternalWebBrowserCtrl.RemoteBrowserData GetExternalBrowser(string hostedBrowserCtrlClassName, string userAgent, int uiTimeout)
    {
      using (new Footprint<Ambits.Browser>())
      {
        ExternalWebBrowserCtrl.RemoteBrowserData externalBrowser = null;
        // If we are still in the process to create a cached instance, wait for it.
        if (_pooledExternalBrowsers.Count == 0 && _latestBrowserCreatorTask != null)
        {
          // Waiting outside the lock lets the refill task take the lock and add its host.
          _latestBrowserCreatorTask.Wait();
        }
        lock (_pooledExternalBrowsers)
        {
          while (externalBrowser == null && _pooledExternalBrowsers.Count > 0)
          {
            externalBrowser = Validate(_pooledExternalBrowsers[0], hostedBrowserCtrlClassName, userAgent, uiTimeout);
            // Removed either way: a valid host now belongs to this control, an invalid one was
            // already disposed or killed by Validate.
            _pooledExternalBrowsers.RemoveAt(0);
          }
        }
        if (externalBrowser == null)
        {
          externalBrowser = Validate(StartExternalBrowser(hostedBrowserCtrlClassName, userAgent, uiTimeout), hostedBrowserCtrlClassName,
            userAgent, uiTimeout);
        }
        // The task checks the count again under the lock, so it adds nothing if the pool was
        // refilled in the meantime.
        _latestBrowserCreatorTask = Task.Run(() => 
        {
          lock (_pooledExternalBrowsers)
          {
            if (_pooledExternalBrowsers.Count == 0)
            {
              var newBrowser = StartExternalBrowser(hostedBrowserCtrlClassName, userAgent, uiTimeout);
              if (newBrowser != null)
              {
                _pooledExternalBrowsers.Add(newBrowser);
              }
            }
          }
        });
        return externalBrowser;
      }
    }
    /// <summary>
    /// Returns the host only if its settings match and it answers IsAlive; otherwise it is shut
    /// down and null is returned. Mismatched hosts get a Dispose call through their moniker;
    /// matching but unreachable or dead ones are killed by process id. Null input returns null, so
    /// StartExternalBrowser's result can be passed straight in.
    /// </summary>
    private static ExternalWebBrowserCtrl.RemoteBrowserData Validate(ExternalWebBrowserCtrl.RemoteBrowserData remoteBrowser, string hostedBrowserCtrlClassName, string userAgent, int uiTimeout)
    { 
      if (remoteBrowser == null) return null;
      if (remoteBrowser.HostedBrowserCtrlClassName != hostedBrowserCtrlClassName ||
          remoteBrowser.UserAgent != userAgent || remoteBrowser.UiTimeout != uiTimeout)
      {
        try
        {
          IRemoteBrowser oldBrowser = (IRemoteBrowser)Marshal.BindToMoniker(remoteBrowser.Moniker);
          if (oldBrowser != null)
          {
            oldBrowser.Dispose();
          }
        }
        catch (Exception)
        {
          Log<Ambits.Browser>.Warn("Could not bind to outdated cached RemoteBrowser Moniker: " + remoteBrowser.Moniker);
        }
        return null;
      }
      else
      {
        try
        {
          if (remoteBrowser.RemoteBrowser == null)
          {
            remoteBrowser.RemoteBrowser = (IRemoteBrowser)Marshal.BindToMoniker(remoteBrowser.Moniker);
          }
          if (remoteBrowser.RemoteBrowser == null)
          {
            Log<Ambits.Browser>.Error("Could not bind to RemoteBrowser Moniker: " + remoteBrowser.Moniker);
          }
          else if (remoteBrowser.RemoteBrowser?.IsAlive ?? false)
          {
            return remoteBrowser;
          }
        }
        catch (Exception e)
        {
          Log.Warn("Pooled NwbcBrowserHost.exe with PID " + remoteBrowser.PID + " is unavailable. Exception: " + e.Message);
        }
        try
        {
          Process.GetProcessById(remoteBrowser.PID)?.Kill();

        }
        catch (Exception e)
        {
          Log.Verbose("Attempting to kill NwbcBrowserHost.exe with PID " + remoteBrowser.PID + " : " + e.Message);
        }
        return null;
      }

    }

    /// <summary>
    /// Quotes a command-line argument for the standard Windows argument parser: backslashes before
    /// a quote are doubled and the quote escaped, and trailing backslashes are doubled so the
    /// closing quote stays a delimiter. For example a\"b becomes "a\\\"b", c:\dir\ becomes
    /// "c:\dir\\", and null becomes "".
    /// </summary>
    private static string QuoteArgument(string value)
    {
      string escaped = Regex.Replace(value ?? "", @"(\\*)""", @"$1$1\""");
      escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
      return "\"" + escaped + "\"";
    }

    /// <summary>
    /// Launches a host process and reads its first pipe line: a line starting with "Exception:" is
    /// logged and yields null, any other set line is the moniker and becomes a new
    /// RemoteBrowserData with the launch settings and process id. Null is also returned when
    /// nothing was read, e.g. after a pipe read error.
    /// </summary>
    private static ExternalWebBrowserCtrl.RemoteBrowserData StartExternalBrowser(string hostedBrowserCtrlClassName, string userAgent, int uiTimeout)
    {
      using (new Footprint<Ambits.Browser>())
      {
        string osErrorMessage = null;
        int browserPID = -1;
        using (AnonymousPipeServerStream pipeServer = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable))
        {
          // Start a NwbcBrowserHost.exe process that runs our Browser peer.
          Process remoteBrowserHost = new Process();
          remoteBrowserHost.StartInfo.FileName = "NwbcBrowserHost.exe";
          // Arguments in order: pipe client handle, this process's id, quoted class name, quoted
          // user agent and the timeout in quotes, e.g. 1234 5678 "Cls" "UA" "10".
          remoteBrowserHost.StartInfo.Arguments = pipeServer.GetClientHandleAsString() + " " + Process.GetCurrentProcess().Id + " " +
              QuoteArgument(hostedBrowserCtrlClassName) + " " + QuoteArgument(userAgent) + " " + '"' + uiTimeout + '"';
          remoteBrowserHost.StartInfo.UseShellExecute = false;
          remoteBrowserHost.Start();
          browserPID = remoteBrowserHost.Id;
          // Dropping the local copy of the client handle leaves the child as the only writer, so
          // ReadLine returns null instead of blocking if the child exits without writing.
          pipeServer.DisposeLocalCopyOfClientHandle();
          try
          {
            using (StreamReader streamReader = new StreamReader(pipeServer))
            {
              // Read exception message from host or the moniker.
              osErrorMessage = streamReader.ReadLine();
            }
          }
          catch (IOException ioe)
          {
            Log.Error("Pipe read error: " + ioe.Message);
          }
        }

        if (osErrorMessage.IsSet())
        {
          if (osErrorMessage.StartsWith("Exception:"))
          {
            // If it is an exception, the host aborted right away, therefore we do not need to kill it.
            Log<Ambits.Browser>.Error("Error in NwbcBrowserHost.exe at startup: " + osErrorMessage.Substring("Exception:".Length));
          }
          else
          {
            return new ExternalWebBrowserCtrl.RemoteBrowserData(osErrorMessage, hostedBrowserCtrlClassName, userAgent, uiTimeout, browserPID);
          }
        }

        return null;
      }
    }

    /// <summary>
    /// Registers this object at the remote browser's IRemoteBrowserEvents connection point; from
    /// then on the host calls this object's event methods, and StopEventSink undoes it with the
    /// stored cookie.
    /// </summary>
    private void StartEventSink()
    {
      using (new Footprint<Ambits.Browser>())
      {
        if (RemoteBrowser != null)
        {
          IConnectionPointContainer connectionPointContainer = (IConnectionPointContainer)RemoteBrowser;
          Guid iid = typeof(IRemoteBrowserEvents).GUID;
          connectionPointContainer.FindConnectionPoint(ref iid, out connectionPoint);
          connectionPoint.Advise(this, out cookie);
        }
      }
    }
    /// <summary>
    /// Unadvise failures, such as from a host that has already exited, are ignored.
    /// </summary>
    private void StopEventSink()
    {
      using (new Footprint<Ambits.Browser>())
      {
        try
        {
          if (cookie != -1)
          {
            connectionPoint.Unadvise(cookie);
          }
        }
        catch
        { }
      }
    }
    /// <summary>
    /// The first control creates the 500 ms background-priority timer on its dispatcher; every
    /// control then joins _observedInstances.
    /// </summary>
    private void StartPulseCheck()
    {
      if (_pulseCheck == null)
      {
        _pulseCheck = new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Background, delegate (object sender, EventArgs evArgs)
        {
          lock (_observedInstances)
          {
            for (int i = _observedInstances.Count - 1; i >= 0; i--)
            {
              if (!_observedInstances[i]._disposed)
              {
                try
                {
                  // Reading RemoteBrowser runs its probe, so a host that throws raises
                  // InstanceCrashed there and then reads as null, which does not equal false, so
                  // that instance stays listed; a host answering IsAlive false, or an exception in
                  // this block, removes it.
                  if (_observedInstances[i].RemoteBrowser?.IsAlive == false)
                  {
                    _observedInstances.RemoveAt(i);
                  }
                }
                catch (Exception)
                {
                  _observedInstances.RemoveAt(i);
                }
              }
            }
          }
        }, _ui);
        _pulseCheck.Start();
      }
      _observedInstances.Add(this);
    }
    /// <summary>
    /// Pushes the current trace settings to every live control's host, under the same lock as the
    /// pulse timer.
    /// </summary>
    public static void UpdateTraceLevelForRunningInstances()
    {
      lock (_observedInstances)
      {
        for (int i = _observedInstances.Count - 1; i >= 0; i--)
        {
          if (!_observedInstances[i]._disposed)
          {
            _observedInstances[i].RemoteBrowser?.SetTraceLevel((int)LogInfrastructure.TraceLevel, 
              HttpInterceptor.Instance.TraceMode, Log.CmdLinePassword.AsString(), Log.CmdLineProxyPassword.AsString());
          }
        }
      }
    }
    /// <summary>
    /// Pushes the current trusted-zone security flags to every live control's host.
    /// </summary>
    public static void UpdateSecurityFlagsForRunningInstances()
    {
      lock (_observedInstances)
      {
        for (int i = _observedInstances.Count - 1; i >= 0; i--)
        {
          if (!_observedInstances[i]._disposed)
          {
            IRemoteBrowser remoteBrowser = _observedInstances[i].RemoteBrowser;
            if (remoteBrowser != null)
            {
              remoteBrowser.SecurityFlagsForTrustedZone = HttpInterceptor.Instance.SecurityFlagsForTrustedZone;
            }
          }
        }
      }
    }
    #endregion Construction
    #region Properties

    /// <summary>
    /// Every access first probes IsAlive on the cached host. The input-synchronous COM error
    /// returns null for this call only and keeps the reference; any other failure drops the
    /// reference, logs it unless the control was disposed or force-disposed, and posts
    /// InstanceCrashed to the UI dispatcher if Dispose has not run. Callers therefore use ?. and
    /// fall back to defaults.
    /// </summary>
    public IRemoteBrowser RemoteBrowser
    {
      get
      {
        try
        {
          if (_remoteBrowserData?.RemoteBrowser != null) 
          {
            var test = _remoteBrowserData.RemoteBrowser.IsAlive;
          }
        }
        catch (Exception e)
        {
          var ce = e as COMException;
          if (ce != null && ce.HResult == unchecked((int)RPC_E_CANTCALLOUT_ININPUTSYNCCALL))
          {
            Log<Ambits.Browser>.Verbose("Syncing input queue, RPC temporarily unavailable. Aborting COM call to remote browser instance.");
            return null;
          }
          _remoteBrowserData.RemoteBrowser = null;
          if (!_disposed)
          {
            if (!_disposedWhileblocked)
            {
              Log<Ambits.Browser>.LogException(e, "Try to access remote browser instance which has probably crashed.");
            }
            _ui.BeginInvoke(new MethodInvoker(() =>
            {
              InstanceCrashed?.Invoke(this, new EventArgs());
            }));
          }
          else
          {
            Log<Ambits.Browser>.Verbose("Try to access remote browser instance which was already disposed. Stacktrace:\n" + e.StackTrace);
          }
        }
        return _remoteBrowserData?.RemoteBrowser;
      }
    }

    internal string RemoteBrowserMonikerName
    {
      get
      {
        return _remoteBrowserData.Moniker;
      }
    }
    #region IWebBrowserCtrl properties
    /// <summary>
    /// Getters in this region fall back to fixed values without a host: "External (Disconnected)",
    /// false, empty strings, zoom 100, 128-bit security level.
    /// </summary>
    public string BrowserEngine
    {
      get
      {
        return RemoteBrowser?.BrowserEngine ?? "External (Disconnected)";
      }
    }

    public string BrowserVersion
    {
      get
      {
        return RemoteBrowser?.BrowserVersion ?? BasicSystemInformation.InstalledInternetExplorer;
      }
    }

    public bool CanGoBack
    {
      get
      {
        return RemoteBrowser?.CanGoBack ?? false;
      }
    }

    public bool Busy
    {
      get
      {
        return RemoteBrowser?.Busy ?? false;
      }
    }
    public object Canvas
    {
      get;
      set;
    }
    public object Control
    {
      get
      {
        return _remoteBrowserHost;
      }
    }

    /// <summary>
    /// Created once on first access from the host's DebugToolsType string "assembly|type", e.g.
    /// "Tools|Tools.DevTools" loads assembly Tools and constructs Tools.DevTools with this control
    /// as argument. Any other shape leaves the field null, and the next access tries again.
    /// </summary>
    public IWebDebugTools DebugTools
    {
      get
      {
        if (_debugTools == null)
        {
          using (new Footprint<Ambits.Browser>("Create DebugTools."))
          {
            string[] debugToolType = RemoteBrowser?.DebugToolsType?.Split('|');
            if (debugToolType != null && debugToolType.Length == 2)
            {
              Type type = Assembly.Load(debugToolType[0])?.GetType(debugToolType[1]);
              if (type != null)
              {
                _debugTools = Activator.CreateInstance(type, this) as IWebDebugTools;
              }
              if (_debugTools != null)
              {
                _debugTools.NativeDocument = Document;
                _debugTools.InvalidateDocument();
              }
            }
          }
        }
        return _debugTools;
      }
    }
    public bool DisplayDeveloperTools { get; set; }

    public string DocumentTitle
    {
      get
      {
        return RemoteBrowser?.DocumentTitle ?? "";
      }
    }
    public bool EnableElementEvents
    {
      get
      {
        return RemoteBrowser?.EnableElementEvents ?? false;
      }

      set
      {
        if (RemoteBrowser != null)
        {
          RemoteBrowser.EnableElementEvents = value;
        }
      }
    }

    public bool IgnoreScriptErrors
    {
      get
      {
        return RemoteBrowser?.IgnoreScriptErrors ?? false;
      }

      set
      {
        if (RemoteBrowser != null)
        {
          RemoteBrowser.IgnoreScriptErrors = value;
        }
      }
    }
    /// <summary>
    /// Cached MSHTML document bound from the moniker name the host reports; it rebinds only when
    /// the name differs from the last one, and an unset name clears the cache.
    /// </summary>
    internal IHTMLDocument Document
    {
      get
      {
        String mnkName = RemoteBrowser?.DocumentMonikerName;
        if (mnkName != _currentdocumentMonikerName)
        {
          _currentdocumentMonikerName = mnkName;
          if (mnkName.IsSet())
          {
            _document = Marshal.BindToMoniker(mnkName) as IHTMLDocument;
          }
          else
          {
            _document = null;
          }
        }
        return _document;
      }
    }

    public object JavascriptObject
    {
      get
      {
        return Document?.Script;
      }
    }

    public string LocationUrl
    {
      get
      {
        return RemoteBrowser?.LocationUrl ?? "";
      }
    }

    public IWebBrowserCtrl Opener
    {
      get
      {
        return _opener;
      }
      set
      {
        if (value != _opener)
        {
          _opener = value;
          if (RemoteBrowser != null)
          {
            RemoteBrowser.HasOpener = _opener != null;
          }
        }
      }
    }
    internal String WindowId {get; set;}
    public int OpticalZoom
    {
      get
      {
        return RemoteBrowser?.OpticalZoom ?? 100;
      }
      set
      {
        Log<Ambits.Browser>.Verbose("ExternalWebBrowserCtrl: Set Optical Zoom to " + value);
        if (RemoteBrowser != null)
        {
          RemoteBrowser.OpticalZoom = value;
        }
      }
    }
    /// <summary>
    /// Parses the host's state name into the enum by name, e.g. "Complete" gives
    /// WebBrowserReadyState.Complete; no host or an unset string gives Uninitialized.
    /// </summary>
    public WebBrowserReadyState ReadyState
    {
      get
      {
        string readyStateString = RemoteBrowser?.ReadyState;
        if (!readyStateString.IsSet())
        {
          return WebBrowserReadyState.Uninitialized;
        }
        else
        {
          return (WebBrowserReadyState)Parse(typeof(WebBrowserReadyState), readyStateString);
        }
      }
    }
    public SecurityEncryptionLevel SecurityLevel
    {
      get
      {
        return RemoteBrowser?.SecurityLevel ?? SecurityEncryptionLevel.Bit128;
      }
    }

    /// <summary>
    /// Binds the host's native browser object once and caches it; Dispose clears the cache.
    /// </summary>
    public object ActiveX
    {
      get
      {
        if (_activeX == null)
        {
          if (RemoteBrowser?.NativeBrowserMonikerName != null)
          {
            Log<Ambits.Browser>.Verbose("ExternalWebBrowserCtrl: Bind to ActiveX");
            _activeX = Marshal.BindToMoniker(RemoteBrowser.NativeBrowserMonikerName);
          }
        }
        return _activeX;
      }
    }

    public FontSize FontSize
    {
      set
      {
        if (RemoteBrowser != null)
        {
          RemoteBrowser.FontSize = value;
        }
      }
    }
    public bool IsSapSession
    {
      get;
      set;
    }
    #endregion IWebBrowserCtrl properties
    #endregion Properties
    #region IDisposable Support

    /// <summary>
    /// Tear-down order: drop shared registrations, dispose window proxies, mark disposed, unadvise
    /// events and detach the host window, then either return the host to the pool or dispose it.
    /// _disposed is set before RemoteBrowser is read again, so a failed probe during tear-down is
    /// logged only verbosely and raises no InstanceCrashed.
    /// </summary>
    public void Dispose()
    {
      using (new Footprint<Ambits.Browser>())
      {
        bool reusable = false;

        lock (_namedInstances)
        {
          // Removes the frame-name entry only if this control owns it, leaving another control's
          // registration of the same name untouched.
          if (_targetFrameName != null && _namedInstances.ContainsKey(_targetFrameName) && _namedInstances[_targetFrameName] == this)
          {
            _namedInstances.Remove(_targetFrameName);
          }
        }

        lock (_observedInstances)
        {
          _observedInstances.Remove(this);
        }

        foreach (IWindowProxy proxy in _windowProxies)
        {
          proxy.Dispose();
        }
        _windowProxies.Clear();

        _disposed = true;

        reusable = false;
        // Unadvised before pooling so callbacks from the reset host no longer reach this disposed
        // control.
        StopEventSink();
        int PID = _remoteBrowserData.PID;

        _remoteBrowserHost.TabIn -= _remoteBrowserHost_TabIn;
        _remoteBrowserHost.SetFocus -= _remoteBrowserHost_SetFocus;
        if (_lastFocusRequester == this)
        {
          _lastFocusRequester = null;
        }
        _tryLeavePagecompletedCallback = null;
        _remoteBrowserHost.Dispose();
        _remoteBrowserHost = null;
        if (RemoteBrowser != null)
        { 
          lock (_pooledExternalBrowsers)
          {
            // Control the amount of active native external browsers.
            if (_pooledExternalBrowsers.Count < _maxBrowserPoolSize)
            {
              // A pooled host is Reset and kept for the next control; with the default limit of 5
              // a sixth idle host is disposed instead.
              _pooledExternalBrowsers.Add(_remoteBrowserData);
              reusable = true;
            }
          }
          if (reusable)
          {
            RemoteBrowser.Reset();
          }
          else
          {
            RemoteBrowser?.Dispose();
          }
        }
        _remoteBrowserData = null;
        _document = null;
        _activeX = null;
        UnsubscribeEventhandlerFromWindowExternal();
        if (reusable)
        {
          Log.Verbose("Put NwbcBrowserHost.exe with PID " + PID + " back into pool for later reuse.");
        }
        else
        {
          Log.Verbose("Disposed NwbcBrowserHost.exe with PID " + PID + ".");

          // Give the process a chance to shutdown normally.
          Task.Delay(3000).ContinueWith((task) => 
          {
            // Runs 3 seconds later; GetProcessById throws once the process has exited, so killed
            // becomes true, and the warning is logged, only for a host still running then.
            bool killed = false;
            try
            {
              Process.GetProcessById(PID)?.Kill();
              killed = true;

            }
            catch (Exception e)
            {
              Log.Verbose("Attempting to kill NwbcBrowserHost.exe with PID " + PID + " : " + e.Message);
            }
            if (killed)
            {
              Log.Warn("NwbcBrowserHost.exe with PID " + PID + " hang during exit and had to be killed forcefully!");
            }
          });
        }
      }
    }
    /// <summary>
    /// Disposes the remote browser while this control stays alive, marking it so the resulting
    /// probe failure is not logged as a crash; the next RemoteBrowser access still drops the
    /// reference and raises InstanceCrashed.
    /// </summary>
    public void DisposeRemoteInstance()
    {
      Log<Ambits.Browser>.Verbose("Disposing UI-blocking instance of external browser.");
      try
      {
        _disposedWhileblocked = true;
        _remoteBrowserData?.RemoteBrowser?.Dispose();
      }
      catch
      {
      }
    }
#endregion IDisposable Support
    #region IWebBrowserCtrl methods
#region Script
    /// <summary>
    /// A missing host gives a failed response with a fixed message, so callers get a response
    /// object rather than null.
    /// </summary>
    public IJavascriptResponse EvaluateScript(string name, object[] parameters)
    {
      Log<Ambits.Browser>.Verbose("ExternalWebBrowserCtrl: Call of EvaluateScript()");
      IJavascriptResponse result = RemoteBrowser?.EvaluateScript(name, parameters);
      if (result == null)
      {
        result = new JavascriptResponse(false, "Remote browser instance destroyed.");
      }
      return result;
    }

    public Task<IJavascriptResponse> EvaluateScriptAsync(string name, object[] parameters)
    {
      Log<Ambits.Browser>.Verbose("ExternalWebBrowserCtrl: Call of EvaluateScriptAsync()");
      return Task.Run<IJavascriptResponse>(() => 
      {
        try
        {
          IJavascriptResponse result = RemoteBrowser?.EvaluateScript(name, parameters);
          if (result == null)
          {
            result = new JavascriptResponse(false, "Remote browser instance destroyed.");
          }
          return result;
        }
        catch (Exception e)
        {
          // Exceptions become a failed response; after Dispose the message is the fixed destroyed
          // text rather than the exception details.
          return new JavascriptResponse(false, _disposed ? "Remote browser instance destroyed." : (e.Message + "\n" + e.StackTrace));
        }
      });
    }
  
    public void ExecuteScript(string script)
    {
      Log<Ambits.Browser>.Verbose("ExternalWebBrowserCtrl: Call of ExecuteScript()");
      RemoteBrowser?.ExecuteScript(script);
    }
  
    public Task<string> GetDocumentTextAsync()
    {
      Log<Ambits.Browser>.Verbose("ExternalWebBrowserCtrl: Call of GetDocumentTextAsync()");
      // We cannot wait for the result of this async operation, becuase this method is called
      //   from UI thread, while marshallings bound to the main thread could block the async
      //   call, leading to a deadlock situation.
      string documentText = "";
      // Any failure yields an empty string; the text is fetched before the task starts, so the
      // task only returns it.
      try
      {
        documentText = RemoteBrowser?.GetDocumentText() ?? "";
      }
      catch (Exception)
      { }
      return Task.Run<string>(() => { return documentText; });
    }
  
    public IJavascriptResponse InvokeJsObjectMethod(object jsObject, string methodName, object[] methodParams)
    {
      Log<Ambits.Browser>.Verbose("ExternalWebBrowserCtrl: Call of InvokeJsObjectMethod()");
      IJavascriptResponse result = RemoteBrowser?.InvokeJsObjectMethod(jsObject, methodName, methodParams);
      if (result == null)
      {
        result = new JavascriptResponse(false, "Remote browser instance destroyed.");
      }
      return result;
    }

    public Task<IJavascriptResponse> InvokeJsObjectMethodAsync(
      object jsObject,
      string methodName,
      object[] methodParams)
    {
      // Runs the call synchronously and wraps the result in an already completed task.
      return Task<IJavascriptResponse>.FromResult(InvokeJsObjectMethod(jsObject, methodName, methodParams));
    }
#endregion Script
#region Navigation
    public void Navigate(INavigateData navData)
    {
      Log<Ambits.Browser>.Verbose("ExternalWebBrowserCtrl: Call of Navigate()");
      RemoteBrowser?.Navigate(navData);
    }
    public void Navigate(string urlString)
    {
      Log<Ambits.Browser>.Verbose("ExternalWebBrowserCtrl: Call of Navigate()");
      RemoteBrowser?.Navigate(urlString);
    }
    /// <summary>
    /// _refreshing marks the next script-object load as a reload so the debug tools rebind.
    /// </summary>
    public void Refresh(bool completely)
    {
      Log<Ambits.Browser>.Verbose("ExternalWebBrowserCtrl: Call of Refresh()");
      _refreshing = true;
      RemoteBrowser?.Refresh(completely);
    }
    public void Back()
    {
      Log<Ambits.Browser>.Verbose("ExternalWebBrowserCtrl: Call of Back()");
      RemoteBrowser?.Back();
    }
    public void Stop()
    {
      Log<Ambits.Browser>.Verbose("ExternalWebBrowserCtrl: Call of Stop()");
      RemoteBrowser?.Stop();
    }
    public void TryLeavePage(Action<Boolean> completedCallback)
    {
      Log<Ambits.Browser>.Verbose("ExternalWebBrowserCtrl: Call of TryLeavePage()");
      if (RemoteBrowser == null)
      {
        completedCallback(true);
        return;
      }
      // OnTryLeaveComplete later calls the callback on _ui; with no host it is called right away
      // with true.
      _tryLeavePagecompletedCallback = completedCallback;
      RemoteBrowser?.TryLeavePage();
    }
    public event EventHandler<IBasicAuthenticationRequestedEventArgs> BasicAuthenticationRequested;
    public event EventHandler<ICancellableEventArgs> Closing;
    public event EventHandler<IDomContentLoadedEventArgs> DomContentLoaded;

    public event EventHandler<IWebResourceEventArgs> FaviconUrlChanged;

    public event EventHandler<EventArgs> UserInteraction;
    public event EventHandler<IFileDownloadEventArgs> FileDownload;
    public event EventHandler<EventArgs> InstanceCrashed;

    public event EventHandler<IWebResourceEventArgs> NavigationCompleted;

    public event EventHandler<INavigationFailedEventArgs> NavigationFailed;

    public event EventHandler<INavigationStartingEventArgs> NavigationStarting;

    public event EventHandler<INewWindowRequestedEventArgs> NewWindowRequested;

    public event PropertyChangedEventHandler PropertyChanged;

    public event EventHandler<IWebResourceEventArgs> ScriptObjectAvailable;

    public event EventHandler<EventArgs> UserNewWindow;

    public event EventHandler<IRefreshEventArgs> UserRefresh;


    public event EventHandler<InputGestureEventArgs> RemoteInputGesture;

    public event EventHandler<EventArgs> UiBlocked;

    public event EventHandler<EventArgs> UiUnblocked;

    public event EventHandler<EventArgs> MenuShortcut;
    #endregion Navigation
    public event EventHandler<IResourceDownloadEventArgs> ResourceDownloadStarting;
    public event EventHandler<IResourceDownloadEventArgs> ResourceDownloaded;
    public event EventHandler<ITabOutEventArgs> UserTabOut;

    public event EventHandler<IOpenUrlWithTargetDispositionEventArgs> OpenUrlWithTargetDisposition;

    public event EventHandler<ICertificateIssueEventArgs> CertificateIssue;

    public event EventHandler<IJsBeforeUnloadEventArgs> JsBeforeUnload;

    /// <summary>
    /// Runs synchronously on the UI dispatcher and returns whether the host window moved focus to
    /// the next or previous element; false once the host window is gone.
    /// </summary>
    public bool OnTabOut(bool forward)
    {
      return _ui.Invoke(() => {
        return _remoteBrowserHost?.MoveFocus(new System.Windows.Input.TraversalRequest(forward ?
          System.Windows.Input.FocusNavigationDirection.Next : System.Windows.Input.FocusNavigationDirection.Previous))
          ?? false;
      });
    }
    /// <summary>
    /// Converts the host's Windows Forms key and modifiers into a WPF KeyGesture and raises
    /// RemoteInputGesture, e.g. Keys.F5 with Keys.Control becomes Ctrl+F5. KeyGesture rejects some
    /// combinations, such as plain letter keys without a modifier, by throwing
    /// NotSupportedException.
    /// </summary>
    public void OnKeyGesture(Keys key, Keys modifiers)
    {
      ModifierKeys mod = ModifierKeys.None;
      if (modifiers.HasFlag(Keys.Alt))
      {
        mod |= ModifierKeys.Alt;
      }
      if (modifiers.HasFlag(Keys.Control))
      {
        mod |= ModifierKeys.Control;
      }
      if (modifiers.HasFlag(Keys.Shift))
      {
        mod |= ModifierKeys.Shift;
      }
      try
      {
        KeyGesture keyGesture = new KeyGesture((System.Windows.Input.Key)KeyInterop.KeyFromVirtualKey((int)key), mod);
        InputGestureEventArgs eventArgs = new InputGestureEventArgs() { InputGesture = keyGesture };
        RemoteInputGesture?.Invoke(this, eventArgs);
      }
      catch (NotSupportedException)
      {
        // Key gesture not supported, let IWebBrowserCtrl executable process the native WM_KEYxx.
      }
    }
    public void OnUserInteraction()
    {
      UserInteraction?.Invoke(this, new EventArgs());
    }
    public void OnFaviconUrlChanged(IWebResourceEventArgs args)
    {
      FaviconUrlChanged?.Invoke(this, args);
    }
    /// <summary>
    /// Handlers run first and may cancel; only an uncancelled navigation updates frame tracking and
    /// proxies.
    /// </summary>
    public void OnNavigationStarting(INavigationStartingEventArgs args)
    {
      NavigationStarting?.Invoke(this, args);
      if (!args.Cancel)
      {
        // A top-level load empties frame tracking and disposes external proxies whose
        // ClientWindowId is not WindowId, e.g. "RootWindow1" survives while "RootWindow1_f2" is
        // disposed; proxies of other types are not carried over to the new list.
        if (args.TopLevel)
        {
          _loadingFrames.Clear();
          List<IWindowProxy> newOpenWindowProxies = new List<IWindowProxy>();
          foreach (IWindowProxy proxy in _windowProxies)
          {
            var ieProxy = proxy as IeExternalWindowProxy;
            if (ieProxy != null)
            {
              if (ieProxy.ClientWindowId == WindowId)
              {
                newOpenWindowProxies.Add(ieProxy);
              }
              else
              {
                ieProxy.Dispose();
              }
            }
          }
          _windowProxies.Clear();
          _windowProxies = newOpenWindowProxies;
        }
        else
        {
          // A frame navigation records frame id to URL so External_ScriptObjectAvailable can later
          // tell which frame a script object belongs to.
          String frame = args.FrameId;
          if (frame.IsSet())
          {
            _loadingFrames[frame] = args.NavigationData?.Url;
          }
        }
      }
    }
    /// <summary>
    /// Removes the finished frame before raising the event on the calling thread.
    /// </summary>
    public void OnNavigationCompleted(IWebResourceEventArgs args)
    {
      String frame = args.FrameId;
      if (frame.IsSet() && _loadingFrames.ContainsKey(frame))
      {
        _loadingFrames.Remove(frame);
      }
      NavigationCompleted?.Invoke(this, args);
    }
    /// <summary>
    /// Handlers run on a pool thread; after they return, a top-level load also rebinds existing
    /// debug tools to the new document.
    /// </summary>
    public void OnDomContentLoaded(IDomContentLoadedEventArgs args)
    {
      if (DomContentLoaded != null)
      {
        Task.Run(() => { // avoid Deadlock: the eventhandler may use this component to fetch dom content
          DomContentLoaded?.Invoke(this, args);
          if (_debugTools != null && args.TopLevel)
          {
            _debugTools.NativeDocument = Document;
            _debugTools.InvalidateDocument();
          }
        });
      }
    }
    public void OnClosing(ICancellableEventArgs args)
    {
      Closing?.Invoke(this, args);
    }
    /// <summary>
    /// Clears frame tracking at once but raises NavigationFailed later on the UI dispatcher.
    /// </summary>
    public void OnNavigationFailed(INavigationFailedEventArgs args)
    {
      String frame = args.FrameId;
      if (frame.IsSet() && _loadingFrames.ContainsKey(frame))
      {
        _loadingFrames.Remove(frame);
      }
      if (NavigationFailed != null)
      {
        _ui.BeginInvoke(new MethodInvoker(() =>
        {
            NavigationFailed?.Invoke(this, args);
        }));
      }
    }
    /// <summary>
    /// Called when the remote browser wants a new window. After a script window.open, the id,
    /// opener id, opener proxy and features captured by External_WindowOpening are taken and
    /// cleared. A window name already held by an open proxy cancels the native window and parks the
    /// request for the proxy handler. Otherwise handlers run synchronously on the UI thread so
    /// their Cancel and new control can be read back here.
    /// </summary>
    public void OnNewWindowRequested(INewWindowRequestedEventArgs args, ref String nativeBrowserMonikerName)
    {
      if (NewWindowRequested != null) 
      {
        int width = 0;
        int height = 0;
        string externalWindowId = null;
        string externalOpenerWindowId = null;
        object externalOpenerProxy = null;
        if (_newWindowId.IsSet())
        {
          externalWindowId = _newWindowId;
          externalOpenerWindowId = _newWindowOpenerId;
          externalOpenerProxy = _newWindowOpenerProxy;
          // Only width and height are read: "width=800, height=600,top=10" gives 800 and 600,
          // other keys are ignored, "width=" has no value part and is skipped, and a non-number
          // makes TryParse set 0.
          if (_newWindowFeatures.IsSet())
          {
            string[] words = _newWindowFeatures.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach(string word in words)
            {
              string[] keyValuePair = word.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
              if(keyValuePair.Length == 2)
              {
                if(keyValuePair[0].Trim().Equals("width"))
                  int.TryParse(keyValuePair[1].Trim(), out width);
                else if(keyValuePair[0].Trim().Equals("height"))
                  int.TryParse(keyValuePair[1].Trim(), out height);
              }
            }
          }
          // Cleared so the captured data serves this request only.
          _newWindowId = null;
          _newWindowOpenerId = null;
          _newWindowFeatures = null;
          _newWindowOpenerProxy = null;
        }
        if (externalWindowId.IsSet())
        {
          IWindowProxy existingWindowProxy = null;
          // Selects the first matching proxy without a peer; if every match already has a peer,
          // the last match is used.
          foreach (IWindowProxy windowProxy in WindowProxy.OpenWindowProxies)
          {
            if (windowProxy.name == externalWindowId)
            {
              existingWindowProxy = windowProxy;
              if (windowProxy.Peer == null)
              {
                break;
              }
            }
          }
          if (existingWindowProxy != null)
          {
            // With the native window cancelled, the injected window.open falls back to
            // window.external.getWindowProxy, and External_WindowProxyRequested consumes these
            // parked fields.
            args.Cancel = true;
            _pendingCrossBrowserCtrl = existingWindowProxy.Ctrl;
            _existingWindowProxy = existingWindowProxy;
            _pendingCrossBrowserCtrlUrl = args.Url;
            _pendingCrossBrowserCtrlName = externalWindowId;
            return;
          }
        }
        // Height and width stay 0 when no features were given.
        NewWindowRequestedEventArgs ev = new NewWindowRequestedEventArgs(args.Url, args.EnforceWindow, args.Referrer, args.SuggestWindow, height, width, false, false);
        _ui.Invoke(new MethodInvoker(() =>
        {
          NewWindowRequested?.Invoke(this, ev);
        }));
        args.Cancel = ev.Cancel;
        var eventData = ev.NewWebBrowserCtrl as ExternalWebBrowserCtrl;
        if (eventData != null)
        {
          // A new control of this type hands its native browser moniker back through the ref
          // parameter, and args.NewWebBrowserCtrl is cleared.
          nativeBrowserMonikerName = eventData.RemoteBrowser.NativeBrowserMonikerName;
          args.NewWebBrowserCtrl = null;
          if (externalWindowId.IsSet())
          {
            // The new control takes the script's window name as WindowId, so postMessage addressed
            // to that name finds it in _observedInstances; its SetExternal passes on the opener
            // proxy stored here.
            eventData.WindowId = externalWindowId;
            eventData.ExternalOpenerProxy = externalOpenerProxy;
            if (externalOpenerWindowId.IsSet())
            {
              // Recorded on the opener's side, keyed by the child's id, to translate the child's
              // "opener" target in PostJsMessage.
              _openerIds[externalWindowId] = externalOpenerWindowId;

            }
          }
        }
        else if (ev.IsCrossBrowser && ev.NewWebBrowserCtrl is ICrossBrowserSupport)
        {
          // New window requested by JS is cross browser, we drop it now and open another embedded window which might be hosting this cross browser control.
          args.Cancel = true;
          _pendingCrossBrowserCtrl = ev.NewWebBrowserCtrl as ICrossBrowserSupport;
          _pendingCrossBrowserCtrlUrl = ev.Url;
          _pendingCrossBrowserCtrlName = externalWindowId;
        }
      }
    }

    /// <summary>
    /// Returns the parked request and clears it, so each request is consumed once.
    /// </summary>
    private ICrossBrowserSupport GetPendingCrossBrowserCtrl(out string name, out string url, out IWindowProxy existingWindowProxy)
    {
      var result = _pendingCrossBrowserCtrl;
      url = _pendingCrossBrowserCtrlUrl;
      name = _pendingCrossBrowserCtrlName;
      existingWindowProxy = _existingWindowProxy;
      _pendingCrossBrowserCtrlName = null;
      _pendingCrossBrowserCtrlUrl = null;
      _pendingCrossBrowserCtrl = null;
      _existingWindowProxy = null;
      return result;
    }

    public IWindowProxy CreateWindowProxy(  )
    {
      return CreateWindowProxy(WindowId);
    }
    /// <summary>
    /// A proxy is top-level when it is for this control's own window id rather than a frame id.
    /// </summary>
    private IWindowProxy CreateWindowProxy(string clientWindowId)
    {
      IeExternalWindowProxy proxy = new IeExternalWindowProxy(this, clientWindowId);
      proxy.IsToplevel = (clientWindowId == WindowId);
      _windowProxies.Add(proxy);
      return proxy;
    }

    /// <summary>
    /// Returns the proxy itself when it has no peer yet, a registered clone when it is peered, and
    /// null when this control does not hold it or it is not an external proxy.
    /// </summary>
    public IWindowProxy CopyWindowProxy(IWindowProxy existingProxy)
    {
      if (_windowProxies.Contains(existingProxy))
      {
        if (existingProxy.Peer == null)
        {
          return existingProxy;
        }
        IeExternalWindowProxy extProxy = existingProxy as IeExternalWindowProxy;
        if (extProxy != null)
        {
          IWindowProxy clone = extProxy.Clone();
          _windowProxies.Add(clone);
          return clone;
        }
      }
      return null;
    }

    public bool RequestClose(IWindowProxy peer)
    {
      // Ctrl won't close
      return false;
    }
    /// <summary>
    /// Set by another control that routes a script window into this one; answers requests for the
    /// "opener" proxy.
    /// </summary>
    public IWindowProxy OpenerProxy { get; set; }
    /// <summary>
    /// Handles a script's request for a window proxy. "opener" is answered with OpenerProxy.
    /// Otherwise a parked request is consumed: a local proxy for the requesting script is paired
    /// with a proxy from the other control, either a copy of an existing window that is sent to the
    /// URL, or a new proxy on a control that is navigated afterwards. Without a parked request the
    /// event stays unanswered.
    /// </summary>
    private void External_WindowProxyRequested(object sender, IWindowProxyRequestedEventArgs e)
    {
      if (OpenerProxy != null && e.WindowName == "opener")
      {
        e.WindowProxy = OpenerProxy;
        return;
      }
      string name;
      string url;
      IWindowProxy existingWindowProxy;
      var crossBrowserCtrl = GetPendingCrossBrowserCtrl(out name, out url, out existingWindowProxy);
      if (crossBrowserCtrl != null)
      {
        IWindowProxy proxy = CreateWindowProxy(e.ClientWindowId);
        proxy.Location?.Update(e.ClientLocation);
        proxy.ScriptExecutor = e.ClientScriptExecutor;
        proxy.MessageDispatcher = e.ClientMessageDispatcher;
        if (existingWindowProxy != null)
        {
          var clone = crossBrowserCtrl.CopyWindowProxy(existingWindowProxy);
          clone.Peer = proxy;
          proxy.Peer = clone;
          clone.Location.href = url;
          e.WindowProxy = clone;
        }
        else
        {
          crossBrowserCtrl.OpenerProxy = proxy;
          IWindowProxy newProxy = crossBrowserCtrl.CreateWindowProxy();
          if (name.IsSet())
          {
            newProxy.name = name;
          }
          newProxy.Peer = proxy;
          proxy.Peer = newProxy;
          // Navigation is posted to the UI dispatcher instead of run inline, so it runs after this
          // handler has returned the proxy.
          _ui.BeginInvoke(new MethodInvoker(() =>
          {
            (crossBrowserCtrl as IWebBrowserCtrl).Navigate(url);
          }));
          e.WindowProxy = newProxy;
        }
      }
    }
    /// <summary>
    /// Refreshes location, script executor and message dispatcher of each proxy bound to the client
    /// window that called UpdateWindowProxies, which the injected script does on every load.
    /// </summary>
    private void External_WindowProxiesUpdate(object sender, IWindowProxiesUpdateEventArgs e)
    {
      foreach (IWindowProxy windowProxy in _windowProxies)
      {
        IeExternalWindowProxy ieProxy = windowProxy as IeExternalWindowProxy;
        if (ieProxy.ClientWindowId == e.ClientWindowId)
        {
          (ieProxy.location as Location)?.Update(e.ClientLocation);
          ieProxy.ScriptExecutor = e.ScriptExecutor;
          ieProxy.MessageDispatcher = e.MessageDispatcher;
        }
      }
    }
    /// <summary>
    /// Some events below are raised on the thread that delivers the callback, others are posted to
    /// _ui with BeginInvoke and run later; handlers cannot assume one thread for all of them.
    /// </summary>
    public void OnScriptObjectAvailable(IWebResourceEventArgs args)
    {
      ScriptObjectAvailable?.Invoke(this, args);
    }
    public void OnUserRefresh(IRefreshEventArgs args)
    {
      if (UserRefresh != null)
      {
        _ui.BeginInvoke(new MethodInvoker(() =>
        {
          UserRefresh?.Invoke(this, args);
        }));
      }
    }
    public void OnUserNewWindow()
    {
      if (UserNewWindow != null)
      {
        _ui.BeginInvoke(new MethodInvoker(() =>
        {
          UserNewWindow?.Invoke(this, new EventArgs());
        }));
      }
    }
    public void OnFileDownload(IFileDownloadEventArgs args)
    {
      FileDownload?.Invoke(this, args);
    }
    public void OnBasicAuthenticationRequested(IBasicAuthenticationRequestedEventArgs args)
    {
      BasicAuthenticationRequested?.Invoke(this, args);
    }
    public void OnCertificateIssue(ICertificateIssueEventArgs args)
    {
      CertificateIssue?.Invoke(this, args);
    }
    public void OnPropertyChanged(string propertyName)
    {
      if (PropertyChanged != null)
      {
        _ui.BeginInvoke(new MethodInvoker(() =>
        {
          PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }));
      }
    }
    public void OnTryLeaveComplete(Boolean succeeded)
    {
      if (_tryLeavePagecompletedCallback != null)
      {
        _ui.BeginInvoke(new MethodInvoker(() =>
        {
          // Checked again when the posted delegate runs, because Dispose may have cleared the
          // callback in between.
          if(_tryLeavePagecompletedCallback != null)
          {
            _tryLeavePagecompletedCallback(succeeded);
          }
        }));
      }
    }
    /// <summary>
    /// Queues the header processing behind earlier updates on the shared chain and returns at once,
    /// so updates are applied in arrival order off the calling thread.
    /// </summary>
    public void OnCookiesSet(string url, string cookieHeaders)
    {
      _latestCookieStoreUpdate = _latestCookieStoreUpdate.ContinueWith(delegate (Task previousTask)
      {
        using (new Footprint(null, ", CookieUrl=", url, ", CookieHeaders length=", cookieHeaders?.Length ?? 0))
        {
          CookieHandler.Instance.OnExternalResponse(CookieHandler.Instance.GetInternalCookieStore().ID, url, cookieHeaders);
        }
      });
    }
    public void OnResourceDownloaded(IResourceDownloadEventArgs args)
    {
      _ui.BeginInvoke(new MethodInvoker(() =>
      {
        ResourceDownloaded?.Invoke(this, args);
      }));
    }
    public void OnResourceDownloadStarting(IResourceDownloadEventArgs args)
    {
      ResourceDownloadStarting?.Invoke(this, args);
    }
    public List<Cookie> OnMissingCookiesRequested(String url, List<Cookie> presentCookies)
    {
      using (new Footprint<Ambits.Browser>(null, ", Url=", url, " ,Present Cookies: " + (presentCookies?.Count ?? 0)))
      {
        // Waits for every queued cookie update so cookies set by earlier responses count before
        // missing or changed ones are computed; a URL that is not absolute makes new Uri throw.
        _latestCookieStoreUpdate.Wait();
        return CookieHandler.Instance.GetMissingOrChangedCookiesForUrl(new Uri(url), presentCookies);
      }
    }
    /// <summary>
    /// The first control that navigates with a target frame name becomes its owner and gets false,
    /// so it loads normally. A later control using the same name forwards the navigation to the
    /// owner, reports NavigationFailed with the owner attached and returns true. An unset name
    /// returns false without registering.
    /// </summary>
    public bool OnTryNavigateInExistingFrame(INavigateData navData)
    {
        if(!navData.TargetFrameName.IsSet())
        {
            return false;
        }
        bool attachThis = false;
        lock (_namedInstances)
        {
          if (!_namedInstances.ContainsKey(navData.TargetFrameName))
          {
            _targetFrameName = navData.TargetFrameName;
            _namedInstances.Add(_targetFrameName, this);
            attachThis = true;
          }
        }
        if (attachThis == true)
        {
          return false;
        }
        else
        {
          ExternalWebBrowserCtrl existingFrame = _namedInstances[navData.TargetFrameName];
          existingFrame.Navigate(navData);
          if (NavigationFailed != null)
          {
            _ui.BeginInvoke(new MethodInvoker(() =>
            {
              NavigationFailed?.Invoke(this, new NavigationFailedEventArgs(navData.Url, true, existingFrame, null));
            }));
          }
          return true;
        }
    }
    /// <summary>
    /// newOwner is the handle of the window receiving focus, passed as an int and turned into an
    /// IntPtr.
    /// </summary>
    public void OnFocusLost(int newOwner)
    {
      _ui.BeginInvoke(new MethodInvoker(() =>
      {
        _remoteBrowserHost?.OnFocusLost(new IntPtr(newOwner));
      }));
    }
    public void OnFocusReceived()
    {
      _ui.BeginInvoke(new MethodInvoker(() =>
      {
        _remoteBrowserHost?.OnFocusReceived();
      }));
    }
    public void OnMenuShortcut()
    {
      _ui.BeginInvoke(new MethodInvoker(() =>
      {
        MenuShortcut?.Invoke(this, new EventArgs());
      }));
    }
    /// <summary>
    /// Errors go to the debug tools' document only once the tools exist; otherwise they are logged
    /// as warnings.
    /// </summary>
    public void OnJavascriptError(string errorMessage)
    {
      if (_debugTools != null)
      {
        _ui.BeginInvoke(new MethodInvoker(() =>
        {
          DebugTools?.Document?.OnScriptError(errorMessage);
        }));
      }
      else
      {
        Log<Ambits.Browser>.Warn("JavaScriptError: " + errorMessage);
      }
    }

    public void OnUiBlocked()
    {
      UiBlocked?.Invoke(this, new EventArgs());
    }

    public void OnUiUnblocked()
    {
      UiUnblocked?.Invoke(this, new EventArgs());
    }

    public double DpiScaleFactor
    {
      get
      {
        return RemoteBrowser?.DpiScaleFactor ?? 1.0;
      }
      set
      {
        Log<Ambits.Browser>.Verbose("ExternalWebBrowserCtrl: Set Dpi Scale Factor to " + value);
        if (RemoteBrowser != null)
        {
          RemoteBrowser.DpiScaleFactor = value;
        }
      }
    }

    #endregion IWebBrowserCtrl methods
    #region ISearchUiHandler
    /// <summary>
    /// Search is not supported: the bar is hidden, no features are offered, and Find and
    /// StopFinding do nothing.
    /// </summary>
    public bool DisplaySearchBar => false;

    public List<SearchFeatures> SearchFeatures => null;

    public event EventHandler<ISearchMatchCountEventArgs> MatchCountChanged;
    public event EventHandler<ISearchSelectionChangedEventArgs> SelectionChanged;
    public void Find(string searchText, List<MatchOptions> matchOptions, bool forward, bool findNext)
    {
      
    }

    public void StopFinding()
    {
      
    }
    #endregion ISearchUiHandler
    #region IPopupResizeHandler
    public event EventHandler<IPopupResizeEventArgs> PopupResize;
    private void External_PopupResize(object sender, IPopupResizeEventArgs e)
    {
     using (new Footprint<Ambits.Browser>(null, ", Width=", e.Width, ", Height=", e.Height))
     {
        PopupResize?.Invoke(this, e);
     }
    }
    #endregion IPopupResizeHandler

    #region IEmulationModeHandler
    /// <summary>
    /// Passes through to the host; External_ScriptObjectAvailable also sets it from each top-level
    /// document mode.
    /// </summary>
    public string EmulationMode 
    { 
      get 
      {
        return RemoteBrowser?.EmulationMode;
      }
      set 
      {
        if (RemoteBrowser != null)
        {
          RemoteBrowser.EmulationMode = value;
        }
      }
    }
    public void SetDefaultEmulationMode(string mode)
    {
      RemoteBrowser?.SetDefaultEmulationMode(mode);
    }
    #endregion IEmulationModeHandler
    
    #region IWindowExternal
    /// <summary>
    /// SetExternal passes the value current at call time, so it has to be assigned first to reach
    /// the window.external object.
    /// </summary>
    public object ExternalOpenerProxy { private get; set; }

    /// <summary>
    /// Replaces the object exposed as window.external in the remote browser and moves the seven
    /// handlers from the previous object to the new one. A null argument installs an
    /// EmptyWindowExternal, so the injected script's window.external calls still reach these
    /// handlers.
    /// </summary>
    public void SetExternal(object windowExternal)
    {
      Log<Ambits.Browser>.Verbose("ExternalWebBrowserCtrl: Call of SetExternal()");
      UnsubscribeEventhandlerFromWindowExternal();
      if (windowExternal == null)
      {
        EmptyWindowExternal emptyExternal = new EmptyWindowExternal();
        RemoteBrowser?.SetExternal(emptyExternal);
        _lastSetWindowExternal = emptyExternal;
        emptyExternal.ScriptObjectAvailable += External_ScriptObjectAvailable;
        emptyExternal.WindowOpening += External_WindowOpening;
        emptyExternal.PopupResize += External_PopupResize;
        emptyExternal.MessagePosted += External_MessagePosted;
        emptyExternal.MessageReceiverRegistered += External_MessageReceiverRegistered;
        emptyExternal.WindowProxyRequested += External_WindowProxyRequested;
        emptyExternal.WindowProxiesUpdate += External_WindowProxiesUpdate;
        emptyExternal.SetOpenerProxy(ExternalOpenerProxy);
      }
      else
      {
        RemoteBrowser?.SetExternal(windowExternal);
        _lastSetWindowExternal = windowExternal;
        IWindowExternal external = windowExternal as IWindowExternal;
        if (external != null)
        {
          external.ScriptObjectAvailable += External_ScriptObjectAvailable;
          external.WindowOpening += External_WindowOpening;
          external.PopupResize += External_PopupResize;
          external.MessagePosted += External_MessagePosted;
          external.MessageReceiverRegistered += External_MessageReceiverRegistered;
          external.WindowProxyRequested += External_WindowProxyRequested;
          external.WindowProxiesUpdate += External_WindowProxiesUpdate;
          external.SetOpenerProxy(ExternalOpenerProxy);
        }
      }
    }

    /// <summary>
    /// Detaches the handlers from the last object given to SetExternal, whichever of the two types
    /// it is; also called from Dispose.
    /// </summary>
    private void UnsubscribeEventhandlerFromWindowExternal()
    {
      if (_lastSetWindowExternal != null)
      {
        IWindowExternal external = _lastSetWindowExternal as IWindowExternal;
        if (external != null)
        {
          external.ScriptObjectAvailable -= External_ScriptObjectAvailable;
          external.WindowOpening -= External_WindowOpening;
          external.PopupResize -= External_PopupResize;
          external.MessagePosted -= External_MessagePosted;
          external.MessageReceiverRegistered -= External_MessageReceiverRegistered;
          external.WindowProxyRequested -= External_WindowProxyRequested;
          external.WindowProxiesUpdate -= External_WindowProxiesUpdate;
        }
        else
        {
          EmptyWindowExternal emptyExternal = _lastSetWindowExternal as EmptyWindowExternal;
          if (emptyExternal != null)
          {
            emptyExternal.ScriptObjectAvailable -= External_ScriptObjectAvailable;
            emptyExternal.WindowOpening -= External_WindowOpening;
            emptyExternal.PopupResize -= External_PopupResize;
            emptyExternal.MessagePosted -= External_MessagePosted;
            emptyExternal.MessageReceiverRegistered -= External_MessageReceiverRegistered;
            emptyExternal.WindowProxyRequested -= External_WindowProxyRequested;
            emptyExternal.WindowProxiesUpdate -= External_WindowProxiesUpdate;
          }
        }
        _lastSetWindowExternal = null;
      }
    }

    /// <summary>
    /// Delivers a message to a script receiver in this control. A child that targets "opener" is
    /// translated through _openerIds to the window.Id of the script that opened it. The receiver is
    /// a script object, so dispatchMessage is invoked by name through reflection with the argument
    /// order of MessageReceiver.dispatchMessage in the injected script, which does the origin check
    /// and JSON parsing.
    /// </summary>
    public void PostJsMessage(object message, string targetOrigin, string targetWindowId, string origin, string sourceWindowId)
    {
      using (new Footprint<Ambits.Browser>(null, ", message=", message, ", targetOrigin=", targetOrigin, ", targetWindowId=", targetWindowId, ", origin=", origin, ", sourceWindowId=", sourceWindowId, ", parentWindowId=" + WindowId))
      {
        if (targetWindowId == "opener" && _openerIds.ContainsKey(sourceWindowId))
        { // Forward message from sub window to opener with translated openerId which clientside javascript can lookup, since the clientside doesn't know this instances windowId and neither our outer windowId.
          targetWindowId = _openerIds[sourceWindowId];
        }
        // A target id without a registered receiver is only logged.
        if (_messageReceivers.ContainsKey(targetWindowId))
        {
          try
          {
            Object receiver = _messageReceivers[targetWindowId];
            Type t = receiver.GetType();
            t.InvokeMember("dispatchMessage", BindingFlags.InvokeMethod, null, receiver, new object[] { message, targetOrigin, origin, sourceWindowId });
          }
          catch (Exception e)
          {
            Log<Ambits.Browser>.LogException(e, "Dispatch message to targetWindowId '" + targetWindowId + "'.");
          }
        }
        else
        {
          Log<Ambits.Browser>.Warn("Window.postMessage: No MessageReceiver found for targetWindowId '" + targetWindowId + "'.");
        }
      }
    }
    private void External_MessageReceiverRegistered(object sender, IMessageReceiverRegisteredEventArgs e)
    {
      using (new Footprint<Ambits.Browser>(null, ", WindowId=", e.WindowId, ", CurrentLocation=", e.CurrentLocation))
      {
        // A window id registered again (a frame reloaded without a top-level load) replaces the
        // receiver of its earlier document.
        _messageReceivers[e.WindowId] = e.Receiver;
      }
    }
    private void External_MessagePosted(object sender, IMessagePostedEventArgs e)
    {
      using (new Footprint<Ambits.Browser>(null, ", targetWindowId=", e.TargetWindowId, ", message=", e.Message, ", targetOrigin=", e.TargetOrigin, ", sourceWindowId=" + e.SourceWindowId))
      {
        string strippedOrigin = e.Origin;
        Uri parsedOrigin;
        if(strippedOrigin.IsSet() && Uri.TryCreate(strippedOrigin, UriKind.Absolute, out parsedOrigin))
        {
          string schemeHost = parsedOrigin.Scheme + "://" + parsedOrigin.Host;
          string schemeHostPort = schemeHost + ":" + parsedOrigin.Port;
          if(strippedOrigin.StartsWith(schemeHostPort))
            strippedOrigin = schemeHostPort;
          else if(strippedOrigin.StartsWith(schemeHost))
            strippedOrigin = schemeHost;
        }
        ExternalWebBrowserCtrl targetWindow = null;
        if (e.TargetWindowId == "opener")
        {
          ExternalWebBrowserCtrl targetCtrl = _opener as ExternalWebBrowserCtrl;
          if (targetCtrl != null)
          {
            targetWindow = targetCtrl;
          }
        }
        else
        {
          string clientWindowId = e.TargetWindowId;
          int frameIndex = clientWindowId.IndexOf("_frame");
          if(frameIndex > 0)
             clientWindowId = clientWindowId.Substring(0, frameIndex);

          lock (_observedInstances)
          {
            foreach (ExternalWebBrowserCtrl observedInstance in _observedInstances)
            {
              if (observedInstance.WindowId == clientWindowId)
              {
                targetWindow = observedInstance;
                break;
              }
            }
          }
        }
        if (targetWindow != null)
        {
          targetWindow.PostJsMessage(e.Message, e.TargetOrigin, e.TargetWindowId, strippedOrigin, e.SourceWindowId);
        }
        else
        {
          Log<Ambits.Browser>.Warn("Window.postMessage: No ExternalWebBrowserCtrl found for targetWindowId '" + e.TargetWindowId + "'.");
        }
      }
    }
    /// <summary>
    /// Stores the window.open data for the next OnNewWindowRequested; a second window.open before
    /// that request overwrites it.
    /// </summary>
    private void External_WindowOpening(object sender, IWindowOpeningEventArgs e)
    {
      using (new Footprint<Ambits.Browser>(null, ", windowId=", e.WindowId, ", openerWindowId=", e.OpenerWindowId, ", features=", e.Features))
      {
        _newWindowFeatures = e.Features;
        _newWindowId = e.WindowId;
        _newWindowOpenerId = e.OpenerWindowId;
        _newWindowOpenerProxy = e.OpenerProxy;
      }
    }

    /// <summary>
    /// Runs when a document or frame exposes its script object, and hands back the wrapper script
    /// to run in its scope. A top-level load drops all message receivers of the old page and sets
    /// the emulation mode from the document mode, e.g. 11 gives "IE=11". A frame is named WindowId
    /// plus "_" plus its frame id.
    /// </summary>
    private void External_ScriptObjectAvailable(object sender, IScriptObjectAvailableEventArgs args)
    {
      using (new Footprint<Ambits.Browser>(null, ", url=", args.Url, ", topLevel=", args.TopLevel, ", documentMode=", args.DocumentMode))
      {
        String script;
        String initWin = WindowId;
        if (args.TopLevel)
        {
          _messageReceivers.Clear();
          if (RemoteBrowser != null)
          {
            RemoteBrowser.EmulationMode = "IE=" + args.DocumentMode;
          }
        }
        else
        {
          // With one frame loading it is taken whatever its URL; otherwise the first whose
          // recorded URL equals the loaded one, e.g. WindowId "RootWindow1" and frames {f1: a, f2:
          // b} loading b give "RootWindow1_f2". No match keeps the top-level id.
          foreach (String frameId in _loadingFrames.Keys)
          {
            if (_loadingFrames.Count == 1 || _loadingFrames[frameId] == args.Url)
            {
              initWin = initWin + "_" + frameId;
              break;
            }
          }
        }
        ScriptObjectAvailable?.Invoke(this, args);
        // The id is JavaScript-string encoded so quotes or backslashes in a window name cannot end
        // the literal early.
        script = "window.Id = '" + System.Web.HttpUtility.JavaScriptStringEncode(initWin) + "';\n" + InjectWrappersScript; 
        args.ScriptToExecuteInScope = script;
        // After a Refresh the debug tools are rebound to the reloaded document on the UI
        // dispatcher.
        if (_refreshing)
        {
          if (_debugTools != null)
          {
            _ui.BeginInvoke(new MethodInvoker(() =>
            {
              _debugTools.NativeDocument = Document;
              _debugTools.InvalidateDocument();
            }));
          }
          _refreshing = false;
        }
      }
    }
    #endregion IWindowExternal
  }
}
