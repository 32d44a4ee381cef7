/*
 * Main-window event API for page scripts, extending EpcmApi with local listeners, opener bubbling
 * and outer targets. raiseEvent and InternalRaiseEvent pass an event first to RaiseEventListener
 * subscribers and then to the base dispatch. Events in the childToParents namespace then go up the
 * chain of opener windows through raiseOpenerEvent, and finally every outer event target receives
 * the event. raiseOpenerEvent finds openers with GetOpenerWindowExternal, which asks the session
 * context events for an opener of each related session. Each entry point calls
 * CheckEventingAllowed first.
 */
namespace com.sap.nw.nwbc.nwbcruntime.windowexternal {
  using System;
  using System.Collections.Generic;
  using System.Runtime.InteropServices;
  using System.Threading.Tasks;
  using com.sap.nw.nwbc.model.api.windowexternal;
  using com.sap.nw.nwbc.model.api.windowexternal.implementation;
  using com.sap.nw.nwbc.model.runtime;
  using com.sap.nw.nwbc.util.trace;

  [ClassInterface(ClassInterfaceType.AutoDual)]
  public class MainEpcmApi : EpcmApi {
    public MainEpcmApi(LShapeApi helper, EpcmApi.Features features, ScriptExecutor scriptExecutor)
      : base(helper, features, scriptExecutor) { }

    [ComVisible(false)]
    public override void Dispose() {
      base.Dispose();
    }

    #region RaiseEventListener
    [ComVisible(false)]
    public delegate void RaiseEventListenerHandler(string nameSpace, string name, object parameters, ref object pReturnResult);

    public event RaiseEventListenerHandler RaiseEventListener;
    #endregion

    /// <summary>
    /// Entry point for page scripts. The event goes to local listeners, the base dispatch and outer
    /// targets, and is then remembered. pReturnResult gets the result when the dispatch has finished
    /// before raiseEvent returns; the failure of a dispatch is traced.
    /// </summary>
    public override void raiseEvent(string nameSpace, string name, [Optional()][DefaultParameterValue(null)]object parameters, [Optional()][DefaultParameterValue(null)]object sourceId, [Optional()][DefaultParameterValue(null)]object bReturnResult, [Optional()][DefaultParameterValue(null)]ref object pReturnResult) {
      // String parameters are cut to their first 20 characters for the trace only; the full value
      // still goes to dispatch.
      using (new Footprint("raiseEvent", nameSpace, "::", name, "(",
        parameters is string ? (parameters as string).Substring(0, Math.Min((parameters as string).Length, 20)) : null,
              ",", sourceId, ")")) {
        CheckEventingAllowed();
        Log.Verbose("parameters: ", parameters);
        // Both flags are true here, so outer targets are reached and childToParents events bubble
        // to openers.
        Task<object> dispatch = InternalRaiseEvent(nameSpace, name, parameters, sourceId, pReturnResult, true, true);
        // Only a dispatch that finished synchronously sets pReturnResult; otherwise it keeps its
        // incoming value, which was also passed in as the default result.
        if (dispatch.Status == TaskStatus.RanToCompletion) {
          pReturnResult = dispatch.Result;
        } else {
          dispatch.ContinueWith(t => Log.LogException(t.Exception, "raiseEvent"), TaskContinuationOptions.OnlyOnFaulted);
        }
        // Runs right after the dispatch starts, without waiting for an asynchronous dispatch to
        // finish.
        RememberEvent(nameSpace, name, parameters);
      }
    }

    public override void raiseOpenerEvent(string nameSpace, string name, object parameters, object sourceId = null) {
      using (new Footprint("raiseOpenerEvent", nameSpace, "::", name, "(",
        parameters is string ? (parameters as string).Substring(0, Math.Min((parameters as string).Length, 20)) : null, ",", sourceId, ")")) {
        CheckEventingAllowed();
        Log.Verbose("parameters: ", parameters);
        String sSourceId = sourceId as string;  // if sourceId is set, the first receiver of an event is requesting the call of another receiver.

        if (WindowExternal == null) {
          Log.Error("Invalid windowexternal object. No opener event possible");
          return;
        }

        String newNameSpace = "";
        String newName = "";
        // A name like "grp&evt" splits into namespace "grp" and name "evt" for openers; with no
        // "&", or one at index 0, both stay empty.
        int groupSeparatorIndex = name.IndexOf("&");
        if (groupSeparatorIndex > 0) {
          if (!String.IsNullOrEmpty(sSourceId)) {
            Log.Error("raiseOpenerEvent => sourceId " + sSourceId + " is lost");
          }

          newNameSpace = name.Substring(0, groupSeparatorIndex);
          newName = name.Substring(groupSeparatorIndex + 1);
        }

        // upper structure supports piggy back and search over complete hierarchie
        WindowExternalAbstract external = WindowExternal;
        // Each window in the chain gets receiveOpenerEvent with the original names. An enabled
        // opener also gets receiveOriginalOpenerEvent with the split names and then becomes the
        // next window in the loop. The loop stops at the first window whose opener is missing or
        // disabled.
        while (external != null) {
          external.epcm.receiveOpenerEvent(nameSpace, name, parameters, sSourceId);
          SessionId id = external.Session.Id;
          external = GetOpenerWindowExternal(external);
          if (external == null || !external.IsEnabled()) {
            Log.Verbose("session " + id + " does not have an opener");
            external = null;
          } else {
            Log.Verbose(external.Session.Id + " is opener of session " + id + " => bubble up event");

            // the receiving epcm bubbles up one level in the opener level
            external.epcm.receiveOriginalOpenerEvent(newNameSpace, newName, parameters, sourceId);
          }
        }
      }
    }

    /// <summary>
    /// Returns opener wx for the given wx.
    /// </summary>
    /// <param name="external">
    /// The session from which the opener session should be searched.
    /// </param>
    /// <returns>
    /// The WindowExternal of the opener session or null if this session has no opener. 
    /// </returns>
    [ComVisible(false)]
    private static WindowExternalAbstract GetOpenerWindowExternal(WindowExternalAbstract external) {
      using (new Footprint("getOpenerEvent", external != null ? external.Session.Id : null)) {
        if (external != null) {
          Session s = external.Session;
          IEnumerable<SessionId> ids = s.RelatedSessions;
          IWindowExternal openerWindowExternal = null;
          if (ids != null) {
            ISessionContextEvents sessionContextEvents = RuntimeServices.SessionCtxEvents;
            foreach (SessionId id in ids) {
              // The same ref is passed for every related id, so whatever it holds after the last
              // call is used.
              sessionContextEvents.EvGetOpenerWindowExternal(id, ref openerWindowExternal);
            }
          }

          // A result that is not a WindowExternalAbstract counts as no opener.
          if (openerWindowExternal != null && openerWindowExternal is WindowExternalAbstract) return openerWindowExternal as WindowExternalAbstract;
        }

        return null;
      }
    }

    [ComVisible(false)]
    public async override Task<object> InternalRaiseEvent(string nameSpace, string name, object parameters, object sourceId, object defaultResult, bool dispatchToOuterEventTargets, bool bChildToParentsNamespaceCheck) {
      using (new Footprint("InternalRaiseEvent", nameSpace, "::", name, "(", parameters is string ? (parameters as string).Substring(0, Math.Min((parameters as string).Length, 20)) : null, ")")) {
        CheckEventingAllowed();
        // Starts as defaultResult and is threaded through the listeners and then the base
        // dispatch.
        object result = defaultResult;
        if (RaiseEventListener != null) {
          RaiseEventListener.Invoke(nameSpace, name, parameters, ref result);
        }
        result = await base.InternalRaiseEvent(nameSpace, name, parameters, sourceId, result, dispatchToOuterEventTargets, bChildToParentsNamespaceCheck);

        // Outer targets below are called with this check off, so they never bubble the event to
        // openers again.
        if (bChildToParentsNamespaceCheck && nameSpace == "urn:com.ralvalor.portal:childToParents") {
          raiseOpenerEvent(nameSpace, name, parameters, sourceId);
        }

        if (dispatchToOuterEventTargets) {
          if (_outerEventTargets != null) {
            foreach (EpcmApi target in _outerEventTargets) {
              // Each target restarts from defaultResult with both flags off, so it passes the
              // event no further; the last target's result replaces the earlier ones. With no
              // targets the base result is returned.
              result = await target.InternalRaiseEvent(nameSpace, name, parameters, sourceId, defaultResult, false, false);
            }
          }
        }

        return result;
      }
    }

    public override string ToString() {
      // The instance number tells instances apart in traces.
      return "MainEpcmApi#" + _instanceNumber;
    }
  }
}
