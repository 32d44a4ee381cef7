using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using com.sap.nw.nwbc.model.runtime;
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
        /// Drops all subscriptions and remembered events.
        /// </summary>
        [ComVisible(false)]
        public virtual void Dispose()
        {
            lock (_subscriptions)
            {
                _subscriptions.Clear();
                _rememberedEvents.Clear();
            }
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
            foreach (Subscription subscription in handlers)
                result = await Call(subscription, ev);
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

        public override string ToString()
        {
            return "EpcmApi#" + _instanceNumber;
        }
    }
}
