using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.util.info;
using JsHelper = com.sap.nw.nwbc.uiutil.api.JsHelper;

namespace com.sap.nw.nwbc.model.api.windowexternal.implementation
{
    /// <summary>
    /// Page eventing (window.external.epcm): scripts subscribe handlers to events by namespace and
    /// name; a raised event calls each handler of this page with one <see cref="EpcmEvent"/> and is
    /// remembered so it can be raised again. Navigation calls go to the page's lsapi.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class EpcmApi : IEpcmApi, IDisposable
    {
        /// <summary>What the instance allows.</summary>
        public enum Features
        {
            None,
            Full,
        }

        /// <summary>
        /// The event a handler gets: its namespace, name, data and source id.
        /// </summary>
        [ComVisible(true)]
        [ClassInterface(ClassInterfaceType.AutoDual)]
        public class EpcmEvent
        {
            internal EpcmEvent(string nameSpace, string name, object parameters, object sourceId)
            {
                eventNamespace = nameSpace;
                eventName = name;
                dataObject = parameters;
                this.sourceId = sourceId;
            }

            public string eventNamespace { get; }

            public string eventName { get; }

            public object dataObject { get; }

            public object sourceId { get; }
        }

        private class Subscription
        {
            public string Id;
            public string NameSpace;
            public string Name;
            /// <summary>The script function, or the object whose method <see cref="Method"/> is called (null: the page's window).</summary>
            public object Handler;
            public string Method;
        }

        private static int _instanceCounter;

        [ComVisible(false)]
        protected readonly int _instanceNumber;

        /// <summary>
        /// Further eventing objects an event raised here is also dispatched to.
        /// </summary>
        [ComVisible(false)]
        protected List<EpcmApi> _outerEventTargets = new List<EpcmApi>();

        private ILShapeApi _lsapi;
        private readonly Features _features;
        private readonly ScriptExecutor _scriptExecutor;
        private readonly List<Subscription> _subscriptions = new List<Subscription>();
        private readonly Dictionary<string, object> _rememberedEvents = new Dictionary<string, object>();
        private int _subscriptionCounter;
        private bool _workProtectInquiry;
        private readonly Dictionary<string, object> _clientData = new Dictionary<string, object>();
        private readonly List<object> _dsmSessions = new List<object>();
        private readonly Dictionary<string, object> _dsmFullKeys = new Dictionary<string, object>();
        private readonly HashSet<string> _dsmSessionKeys = new HashSet<string>();
        private readonly HashSet<string> _dsmAttrKeys = new HashSet<string>();

        /// <summary>The namespace of the work-protect inquiry event inquiryProtection.</summary>
        private const string WorkProtectNameSpace = "urn:com.sapportals.portal:workprotect";

        protected EpcmApi(ILShapeApi lsapi, Features features, ScriptExecutor scriptExecutor)
        {
            _instanceNumber = Interlocked.Increment(ref _instanceCounter);
            _lsapi = lsapi;
            _features = features;
            _scriptExecutor = scriptExecutor;
        }

        [ComVisible(false)]
        public WindowExternalAbstract WindowExternal { get; set; }

        /// <summary>
        /// Drops all subscriptions, remembered events, client data and kept sessions.
        /// </summary>
        [ComVisible(false)]
        public virtual void Dispose()
        {
            lock (_subscriptions)
            {
                _subscriptions.Clear();
                _rememberedEvents.Clear();
            }
            lock (_clientData)
                _clientData.Clear();
            init(null);
            _lsapi = null;
        }

        /// <summary>
        /// Throws when window.external is unusable or the instance allows no eventing.
        /// </summary>
        protected void CheckEventingAllowed()
        {
            WindowExternalAbstract.IF_UNUSABLE_THROW_EXCEPTION();
            if (_features == Features.None)
                throw new UnauthorizedAccessException("Eventing is not supported by this instance");
        }

        /// <summary>
        /// Keeps the parameters of the last event of this namespace and name.
        /// </summary>
        protected void RememberEvent(string nameSpace, string name, object parameters)
        {
            lock (_subscriptions)
                _rememberedEvents[nameSpace + "::" + name] = parameters;
        }

        /// <summary>
        /// Subscribes a handler to the event: the method named parB of the object parA (of the page's
        /// window when parA is not given), or else the first given script function; returns the
        /// subscription id.
        /// </summary>
        public string subscribeEvent(string nameSpace, string name, object parA = null, object parB = null, object parC = null)
        {
            CheckEventingAllowed();
            lock (_subscriptions)
            {
                var subscription = new Subscription
                {
                    Id = _instanceNumber + "_" + (++_subscriptionCounter),
                    NameSpace = nameSpace,
                    Name = name,
                    Handler = parB is string ? parA : parA ?? parB ?? parC,
                    Method = parB as string,
                };
                _subscriptions.Add(subscription);
                return subscription.Id;
            }
        }

        /// <summary>
        /// Subscribes as <see cref="subscribeEvent"/> does; the handler also gets the last event of
        /// this namespace and name raised before.
        /// </summary>
        public string subscribeEventReliable(string nameSpace, string name, object parA = null, object parB = null, object parC = null)
        {
            string id = subscribeEvent(nameSpace, name, parA, parB, parC);
            object parameters;
            Subscription subscription;
            lock (_subscriptions)
            {
                if (!_rememberedEvents.TryGetValue(nameSpace + "::" + name, out parameters))
                    return id;
                subscription = _subscriptions.First(s => s.Id == id);
            }
            Call(subscription, new EpcmEvent(nameSpace, name, parameters, null));
            return id;
        }

        /// <summary>
        /// Removes the subscription with this id, or all subscriptions to the event without an id.
        /// </summary>
        public void unsubscribeEvent(string nameSpace, string name, object eventListenerId = null)
        {
            lock (_subscriptions)
            {
                _subscriptions.RemoveAll(s => eventListenerId != null
                    ? s.Id == eventListenerId.ToString()
                    : s.NameSpace == nameSpace && s.Name == name);
            }
        }

        /// <summary>
        /// Dispatches the event to the subscribers and remembers it. The result is not waited for,
        /// so pReturnResult keeps its value.
        /// </summary>
        public virtual void raiseEvent(string nameSpace, string name, [Optional][DefaultParameterValue(null)] object parameters,
            [Optional][DefaultParameterValue(null)] object sourceId, [Optional][DefaultParameterValue(null)] object bReturnResult,
            [Optional][DefaultParameterValue(null)] ref object pReturnResult)
        {
            CheckEventingAllowed();
            InternalRaiseEvent(nameSpace, name, parameters, sourceId, pReturnResult, true, true);
            RememberEvent(nameSpace, name, parameters);
        }

        /// <summary>
        /// Delivers the event to this page's handlers only (no openers, no outer targets); it is not
        /// remembered.
        /// </summary>
        public void raiseEventLocal(string nameSpace, string name, object parameters = null, object sourceId = null, object pReturnResult = null)
        {
            CheckEventingAllowed();
            InternalRaiseEvent(nameSpace, name, parameters, sourceId, pReturnResult, false, false);
        }

        /// <summary>
        /// Delivers an event another window sends to this page's handlers.
        /// </summary>
        public void receiveEvent(string nameSpace, string name, object parameters = null)
        {
            InternalRaiseEvent(nameSpace, name, parameters, null, null, false, false);
        }

        /// <summary>
        /// Raises the last remembered event of this namespace and name again.
        /// </summary>
        public void RaiseHistoricalEvent(string nameSpace, string name)
        {
            object parameters;
            bool found;
            lock (_subscriptions)
                found = _rememberedEvents.TryGetValue(nameSpace + "::" + name, out parameters);
            if (found)
                InternalRaiseEvent(nameSpace, name, parameters, null, null, false, false);
        }

        /// <summary>
        /// Delivers the event to this page's subscribers; subclasses pass it on to the openers.
        /// </summary>
        public virtual void raiseOpenerEvent(string nameSpace, string name, object parameters, object sourceId = null)
        {
            CheckEventingAllowed();
            receiveOpenerEvent(nameSpace, name, parameters, sourceId as string);
        }

        public void receiveOpenerEvent(string nameSpace, string name, object parameters, string sourceId)
        {
            InternalRaiseEvent(nameSpace, name, parameters, sourceId, null, false, false);
        }

        public void receiveOriginalOpenerEvent(string nameSpace, string name, object parameters, object sourceId)
        {
            if (!string.IsNullOrEmpty(nameSpace) && !string.IsNullOrEmpty(name))
                InternalRaiseEvent(nameSpace, name, parameters, sourceId, null, false, false);
        }

        /// <summary>
        /// Calls the handlers subscribed to the event on this page, in subscription order, and
        /// returns the last handler's result (defaultResult without handlers). Outer targets and
        /// openers are the business of subclasses, which get the two flags.
        /// </summary>
        [ComVisible(false)]
        public virtual async Task<object> InternalRaiseEvent(string nameSpace, string name, object parameters, object sourceId,
            object defaultResult, bool dispatchToOuterEventTargets, bool bChildToParentsNamespaceCheck)
        {
            CheckEventingAllowed();
            List<Subscription> handlers;
            lock (_subscriptions)
                handlers = _subscriptions.Where(s => s.NameSpace == nameSpace && s.Name == name && (s.Handler != null || s.Method != null)).ToList();

            object result = defaultResult;
            var ev = new EpcmEvent(nameSpace, name, parameters, sourceId);
            bool inquiry = nameSpace == WorkProtectNameSpace && name == "inquiryProtection";
            _workProtectInquiry |= inquiry;
            try
            {
                foreach (Subscription subscription in handlers)
                    result = await Call(subscription, ev);
            }
            finally
            {
                if (inquiry)
                    _workProtectInquiry = false;
            }
            return result;
        }

        /// <summary>
        /// Runs the subscription's handler in the page with the event; the page's script executor is
        /// the one its session has now (the host sets it when the page is loaded).
        /// </summary>
        private Task<object> Call(Subscription subscription, EpcmEvent ev)
        {
            object function = subscription.Method == null ? subscription.Handler
                : subscription.Handler == null ? ScriptHandler.Evaluate(subscription.Method)
                : JsHelper.ParseJsObject(subscription.Handler, subscription.Method)[subscription.Method];
            return Executor.Invoke(function, subscription.Handler, new object[] { ev }, null);
        }

        private ScriptExecutor Executor => WindowExternal?.Session?.ScriptExecutor ?? _scriptExecutor;

        private ScriptHandler ScriptHandler => WindowExternal.Session.ScriptHandler;

        public void doNavigate(string target, object mode = null, object winFeatures = null, object winName = null, object history = null,
            object targetTitle = null, object context = null, object postBodyObj = null)
        {
            _lsapi.doNavigateEPCM(target, mode, winFeatures, winName, history, targetTitle, context, postBodyObj);
        }

        public bool doRelativeNavigate(object basenodename = null, object levelsUp = null, object pnameslist = null, object mode = null,
            object winFeat = null, object winName = null, object history = null, object addParams = null, object targetTitle = null,
            object context = null, object postBodyObj = null)
        {
            return _lsapi.doRelativeNavigateEPCM(basenodename, levelsUp, pnameslist, mode, winFeat, winName, history, addParams,
                targetTitle, context, postBodyObj);
        }

        public bool doObjBasedNavigate(object systemAlias = null, object objectName = null, object obnParms = null, object methodName = null,
            object postBodyObj = null, object resolvingMode = null)
        {
            return _lsapi.doObjBasedNavigateEPCM(systemAlias, objectName, obnParms, methodName, postBodyObj, resolvingMode);
        }

        #region Client, engine and window

        /// <summary>The kinds of engine <see cref="getUAType"/> tells.</summary>
        public int OTHER => 0;
        public int MSIE => 1;
        public int NETSCAPE => 2;
        public int MOZILLA => 3;
        public int OPERA => 4;
        public int NOKIA => 5;
        public int UP => 6;
        public int ERICSSON => 7;
        public int MSPIE => 8;
        public int PALM => 9;

        /// <summary>The features of this instance (<see cref="Features"/>) as bits.</summary>
        public int getNwbcFeatureBits()
        {
            return (int)_features;
        }

        /// <summary>The version of the client runtime.</summary>
        public string getVersion()
        {
            return BasicSystemInformation.FormattedClientVersion;
        }

        /// <summary>The eventing level of this instance: 0 without eventing, 1 with it.</summary>
        public int getLevel()
        {
            return _features == Features.None ? 0 : 1;
        }

        /// <summary>
        /// The kind of the page's engine: <see cref="MOZILLA"/> for the Edge engine (its documents tell
        /// scriptReady "edge"), otherwise the Internet Explorer engine, <see cref="MSIE"/>.
        /// </summary>
        public int getUAType()
        {
            return IsEdge ? MOZILLA : MSIE;
        }

        /// <summary>The major version of the page's engine as installed; 0 when it is not found.</summary>
        public int getUAVersion()
        {
            string version = IsEdge ? CfgUtil.GetEdgeRuntimeVersion() : BasicSystemInformation.InstalledInternetExplorer;
            int major;
            int.TryParse(version.Split('.')[0], out major);
            return major;
        }

        /// <summary>The platform the engine runs on.</summary>
        public string getUAPlatform()
        {
            return Environment.OSVersion.Platform.ToString();
        }

        private bool IsEdge => "edge".Equals(WindowExternal?.DocumentMode);

        /// <summary>The number of this instance.</summary>
        public int getInstanceId()
        {
            return _instanceNumber;
        }

        /// <summary>The id of the page's session, unique for its window.</summary>
        public string getUniqueWindowId()
        {
            return WindowExternal?.Session?.Id.ToString();
        }

        /// <summary>
        /// Sets the page's document.domain to its parent domain (the first of three or more labels
        /// dropped), so that frames of sibling hosts can reach each other.
        /// </summary>
        public void relaxDocumentDomain()
        {
            Executor.Invoke(null, null, new object[] { @"try { document.domain = document.domain.replace(/^[^.]+\.(?=[^.]+\.)/, ''); } catch (e) { }" }, null);
        }

        /// <summary>The addresses the client opened recently, last used first, as a script array.</summary>
        public object getGlobalHistory()
        {
            return JsHelper.CreateJsArray(RuntimeServices.RuntimeContent.GetRecentsLru().Select(r => (object)r.Url).ToArray(), ScriptHandler);
        }

        /// <summary>The page sets the size of its popup window.</summary>
        public void nwbcSetPopupSize(object width, object height)
        {
            WindowExternal.resizeNwbcPopup(Convert.ToInt32(width), Convert.ToInt32(height));
        }

        #endregion

        #region Client data

        /// <summary>Keeps the value under the namespace and name for the page's lifetime.</summary>
        public void storeClientData(string nameSpace, string name, object value)
        {
            lock (_clientData)
                _clientData[nameSpace + "::" + name] = value;
        }

        /// <summary>The value kept under the namespace and name; null for none.</summary>
        public object loadClientData(string nameSpace, string name)
        {
            object value;
            lock (_clientData)
                return _clientData.TryGetValue(nameSpace + "::" + name, out value) ? value : null;
        }

        public void deleteClientData(string nameSpace, string name)
        {
            lock (_clientData)
                _clientData.Remove(nameSpace + "::" + name);
        }

        #endregion

        #region Dirty state

        /// <summary>Marks the page's work as unsaved (dirty true) or saved, through its lsapi.</summary>
        public void setDirty(object dirty)
        {
            if (Convert.ToBoolean(dirty))
                _lsapi.setDirty();
            else
                _lsapi.clearDirty();
        }

        /// <summary>True when the page or its session has unsaved work.</summary>
        public bool getDirty()
        {
            return getLocalDirty() || getGlobalDirty();
        }

        /// <summary>True when the page has marked its work as unsaved.</summary>
        public bool getLocalDirty()
        {
            return _lsapi.isDirty();
        }

        /// <summary>
        /// True when the runtime's work protection finds unsaved work in the page's session (the
        /// check it makes before the page is replaced).
        /// </summary>
        public bool getGlobalDirty()
        {
            return WindowExternal.Session.IsDirty().GetAwaiter().GetResult();
        }

        /// <summary>
        /// True while the page's handlers get the work-protect inquiry (inquiryProtection of
        /// urn:com.sapportals.portal:workprotect), which they answer with <see cref="setDirty"/>.
        /// </summary>
        public bool isWorkProtectDirtyInquiry()
        {
            return _workProtectInquiry;
        }

        #endregion

        #region Session manager

        /// <summary>The page's session manager: this object, which keeps the sessions and keys it is given.</summary>
        public EpcmApi dsm => this;

        /// <summary>Starts the session manager anew for the page at the address: kept sessions and keys are dropped.</summary>
        public void init(string url)
        {
            lock (_dsmSessions)
            {
                _dsmSessions.Clear();
                _dsmFullKeys.Clear();
                _dsmSessionKeys.Clear();
                _dsmAttrKeys.Clear();
            }
        }

        /// <summary>A frame of the page hands over its session: it is kept.</summary>
        public void processSession(object sessInfo, object frameRef)
        {
            registerSession(sessInfo);
        }

        /// <summary>The monitor of the sessions, this session manager, learns of a session: it is kept.</summary>
        public void notifyMonitor(object sessInfo)
        {
            registerSession(sessInfo);
        }

        /// <summary>Keeps the session; a session kept before with the same GUSID property is replaced.</summary>
        public void registerSession(object sessInfo)
        {
            string gusid = Gusid(sessInfo);
            lock (_dsmSessions)
            {
                _dsmSessions.RemoveAll(s => Gusid(s) == gusid);
                _dsmSessions.Add(sessInfo);
            }
        }

        public void removeSessionByGUSID(string gusid)
        {
            lock (_dsmSessions)
                _dsmSessions.RemoveAll(s => Gusid(s) == gusid);
        }

        /// <summary>Ends the session with this GUSID: it is no longer kept.</summary>
        public void terminateByGUSID(string gusid)
        {
            removeSessionByGUSID(gusid);
        }

        public void terminateAll()
        {
            lock (_dsmSessions)
                _dsmSessions.Clear();
        }

        /// <summary>The kept sessions in the order they were kept, as a script array.</summary>
        public object getAllToArray()
        {
            object[] sessions;
            lock (_dsmSessions)
                sessions = _dsmSessions.ToArray();
            return JsHelper.CreateJsArray(sessions, ScriptHandler);
        }

        public int getSize()
        {
            lock (_dsmSessions)
                return _dsmSessions.Count;
        }

        /// <summary>The top window of the page.</summary>
        public object getSAPTop()
        {
            return ScriptHandler.Evaluate("top");
        }

        public void registerFullKey(string key, object tstamp)
        {
            lock (_dsmSessions)
                _dsmFullKeys[key] = tstamp;
        }

        public void registerSessionKey(string key)
        {
            lock (_dsmSessions)
                _dsmSessionKeys.Add(key);
        }

        public void registerAttrKey(string key)
        {
            lock (_dsmSessions)
                _dsmAttrKeys.Add(key);
        }

        private static string Gusid(object sessInfo)
        {
            return Convert.ToString(JsHelper.ParseJsObject(sessInfo, "GUSID")["GUSID"]);
        }

        #endregion

        public override string ToString()
        {
            return "EpcmApi#" + _instanceNumber;
        }
    }
}
