/*
 * Exposes a COM-visible scripting object whose members page script reaches through the DispIds
 * below. Each member follows one of two paths. It either records the call in ShellApiLog and does
 * a small action itself, or it throws RuntimeTodoException, carrying the current URL when one is
 * known. Navigation members first pass feature and usability checks. They then build a
 * NavTargetResolvingRequest or OBNResolvingRequest and hand it to a connection backend. Relative
 * navigation instead resolves a Node through its ancestors and children and passes a
 * NavigationContext to the UI callbacks. WindowExternal supplies the session and current URL and
 * must be set before any member that reads its Session without a null check; the help page, dirty
 * flag and tmpval are state held per instance.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using com.sap.nw.nwbc.model.api.windowexternal;
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.core;
using com.sap.nw.nwbc.nwbcruntime.navigation.core;
using com.sap.nw.nwbc.nwbcruntime.navigation.portal;
using com.sap.nw.nwbc.uiutil.api;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace com.sap.nw.nwbc.nwbcruntime.windowexternal
{
    /// <summary>
    /// AutoDual makes the runtime generate a dual class interface, so script clients can bind
    /// either by name or by the DispIds on each member. Those numbers are the contract callers see,
    /// so renumbering a member changes what existing script ends up calling.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public abstract class LShapeApi : ILShapeApi, IDisposable
    {
        /// <summary>
        /// Capability bits tested by the two Check methods: a capability is allowed when ANDing
        /// _features with its bit gives a non-zero result. For example, All &amp; Navigation is 2,
        /// so navigation passes; None &amp; Navigation is 0, so it would throw.
        /// </summary>
        [Flags]
        private enum Features
            : int
        {
            None       = 0,
            Eventing   = (1 << 0),
            Navigation = (1 << 1),
            Others     = (1 << 2),
            /// <summary>
            /// All sets the lower 28 bits, so every flag defined here (bits 0 to 2) and any later
            /// flag up to bit 27 tests as enabled.
            /// </summary>
            All        = 0x0FFFFFFF
        };

        /// <summary>
        /// Shared by every instance; it is only changed through Interlocked.Increment in the
        /// constructor, so concurrent construction still hands out distinct numbers.
        /// </summary>
        [ComVisibleAttribute(false)]
        static private int _instanceCounter;
        /// <summary>
        /// Set once from _instanceCounter and used by ToString, so log lines can tell instances
        /// apart.
        /// </summary>
        [ComVisibleAttribute(false)]
        readonly protected int _instanceNumber;
        /// <summary>
        /// Assigned only in the constructor; CheckEventingAllowed and CheckNavigationAllowed
        /// compare against it.
        /// </summary>
        [ComVisibleAttribute(false)]
        readonly private Features _features;
        [ComVisibleAttribute(false)]
        internal WindowExternalAbstract WindowExternal { private get;  set; }
        /// <summary>
        /// Written by setCurrentHelpPage and read by callHelpCenter; while it is null,
        /// callHelpCenter only logs.
        /// </summary>
        private string _helpPage;
        /// <summary>
        /// Toggled by setDirty and clearDirty and reported by isDirty. It lives only in this
        /// instance, so a new instance starts clean.
        /// </summary>
        [ComVisibleAttribute(false)]
        private bool _dirtyState;
        /// <summary>
        /// Backing store for the tmpval property; it holds whatever object script last assigned.
        /// </summary>
        private object _intTmpVal;

        /// <summary>
        /// Internal and on an abstract class, so instances come only from derived classes in the
        /// same assembly.
        /// </summary>
        internal LShapeApi()
        {
            // Interlocked.Increment returns the incremented value, so the first instance gets 1,
            // the second 2, and so on, without a race between threads.
            _instanceNumber = Interlocked.Increment(ref _instanceCounter);
            // Every instance built here enables all capabilities, so the feature checks reject a
            // call only if the flags are changed.
            _features = Features.All;
        }

        // -------------------------------------------------------------------
        [ComVisibleAttribute(false)]
        private string CurrentUrl => (WindowExternal as NwbcRuntimeWindowExternal)?.CurrentUrl;

        /// <summary>
        /// NoInlining stops the JIT from folding this helper into its callers. The stack depth
        /// between the calling API member and Scope.Current therefore stays fixed at the value
        /// passed here, and each ShellApiLog entry is attributed to the member that called
        /// GetScope.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl
              (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [ComVisibleAttribute(false)]
        private static string GetScope() => Scope.Current(1);

        // -------------------------------------------------------------------
        [ComVisibleAttribute(false)]
        public void Dispose()
        {
            // Dropping the reference makes CurrentUrl return null and makes the null-guarded UI
            // calls (setCanvasTitle, closeSession) skip their work. Members that read
            // WindowExternal.Session directly need it still to be set.
            WindowExternal = null;
        }

        // -------------------------------------------------------------------
        public override string ToString()
        {
            // For example, the third instance created renders as "LShapeApi#3".
            return "LShapeApi#" + _instanceNumber;
        }

        // -------------------------------------------------------------------
        [ComVisible(false)]
        private void CheckEventingAllowed()
        {
            // The static window-external check runs before the flag test, so a call on an unusable
            // window fails there, before the capability is considered.
            WindowExternalAbstract.IF_UNUSABLE_THROW_EXCEPTION();
            // Eventing is bit 0; a zero result after masking means this instance was created
            // without eventing, and the caller gets UnauthorizedAccessException.
            if ((_features & Features.Eventing) == 0)
            {
                throw new UnauthorizedAccessException("Eventing is not supported by this instance");
            }
        }

        // -------------------------------------------------------------------
        [ComVisible(false)]
        private void CheckNavigationAllowed()
        {
            // Same order as the eventing check: the global usability check first, then the
            // Navigation bit (value 2).
            WindowExternalAbstract.IF_UNUSABLE_THROW_EXCEPTION();
            if ((_features & Features.Navigation) == 0)
            {
                throw new UnauthorizedAccessException("Navigation is not supported by this instance");
            }
        }

        /* ------------------------------------ JavaScript wrapper API ------------------------------- */

        [ComVisible(true)]
        [DispId(1)]
        public string getVersion()
        {
            // Verbose trace is written first, then the structured ShellApiLog entry, then the
            // constant is returned.
            Log.Verbose("NwbcRuntime.LSAPI:   JSWrapper:           get Version");
            // ShellApiLog receives the calling member's scope from GetScope and the current URL,
            // which is null when no window is attached.
            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
            // A fixed string; script compares it to decide which API level it can rely on.
            return "1.1";
        }

        /// <summary>
        /// Throws on both paths; passing CurrentUrl when it is non-null lets the exception show
        /// which page made the call.
        /// </summary>
        [DispId(2)]
        public object getImplementor()
        {
            // The null test picks the RuntimeTodoException constructor overload, with or without
            // the URL; this same shape recurs in every member below that only throws.
            if(CurrentUrl!=null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }
                
            else
            { 
                throw new RuntimeTodoException(); 
            }
        }

        /// <summary>
        /// Returns this object itself as the plugin, so script calls plugin members on the same
        /// instance and shares its state.
        /// </summary>
        [DispId(3)]
        public object getVisualPlugin()
        {
            // When a URL is known, the call is logged twice: once with scope only and once with
            // scope and URL.
            if (CurrentUrl != null) 
            {
                ShellApiLog.Instance.LogMethodCall(GetScope());
            }
            
            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
            // Returning this means every plugin getter returns the same object, so state such as
            // the dirty flag and help page is shared across all of them.
            return this;
        }

        [DispId(4)]
        public object getHelpCenterPlugin()
        {
            // Logs and returns this; there is no capability check, unlike the navigation plugin.
            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
            return this;
        }

        [DispId(5)]
        public object getSessionPlugin()
        {
            // Same as the help-center getter: it logs, then hands back this instance.
            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
            return this;
        }

        [DispId(6)]
        public object getNavigationPlugin()
        {
            // The capability check runs before logging, so a rejected call throws without leaving
            // a ShellApiLog entry.
            CheckNavigationAllowed();
            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
            return this;
        }

        [DispId(7)]
        public object getEventingPlugin()
        {
            // Both checks run before the throw below, so an unusable window or a missing Eventing
            // bit surfaces as that exception rather than as RuntimeTodoException.
            CheckEventingAllowed();
            if (CurrentUrl != null) 
            {
                throw new RuntimeTodoException(CurrentUrl); 
            }
                
            else
            { 
                throw new RuntimeTodoException(); 
            }
        }

        [DispId(8)]
        public object getTraceLogPlugin()
        {
            // Throws RuntimeTodoException on both paths; the URL is attached only when a window
            // with a URL is present.
            if(CurrentUrl!=null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }
                
            else
            { 
                throw new RuntimeTodoException(); 
            }
        }

        [DispId(9)]
        public object getMenuPlugin()
        {
            // Same pattern as the other throwing getters: the URL goes to the exception when
            // known.
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(10)]
        public object getHistoryPlugin()
        {
            // Throws on both paths; nothing is logged to ShellApiLog before it.
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(11)]
        public object getPrintingPlugin()
        {
            // Throws RuntimeTodoException, with the URL when known.
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(12)]
        public object getScreenCapturingPlugin()
        {
            // Throws RuntimeTodoException, with the URL when known.
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(13)]
        public object getContextPlugin()
        {
            // Throws RuntimeTodoException, with the URL when known.
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(20)]
        public void setCanvasTitle(String title)
        {
            // The session id selects which canvas gets the new title. With no window attached,
            // nothing changes, but the call is still logged on the next line.
            if (WindowExternal != null) RuntimeServices.UiCallbacks.TitleChanged(WindowExternal.Session.Id, title);
            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
        }

        [DispId(21)]
        public object showModalDialog(object type, String title, String message, object buttons)
        {
            // None of the dialog arguments are read; the member throws RuntimeTodoException on
            // both paths.
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(22)]
        public void refreshLShape()
        {
            // Throws RuntimeTodoException on both paths.
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(23)]
        public void refreshCollection(String location, String collection)
        {
            // Throws RuntimeTodoException on both paths, whatever location and collection are
            // given.
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(24)]
        public void refreshNavigationTree()
        {
            Log.Verbose("NwbcRuntime.LSAPI:   RefreshNavigationTree call>> start");
            // Only an NwbcConnection can reload its tree; for any other active connection type, or
            // none, the cast yields null and the reload is skipped.
            NwbcConnection conn = RuntimeServices.Connections.ActiveConnection as NwbcConnection;
            if (conn != null)
            {
                // The "end" trace below is written only on this path, so a start line with no
                // matching end line in the trace means the reload was skipped.
                conn.ReloadNavigationTree();
                Log.Verbose("NwbcRuntime.LSAPI:   RefreshNavigationTree call>> end");
            }
            // Logged whether or not a reload happened.
            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
        }

        [DispId(30)]
        public void setCurrentHelpPage(String value)
        {
            // Stored as given, including null; a null value makes a later callHelpCenter do
            // nothing but log.
            _helpPage = value;
            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
        }

        [DispId(31)]
        public void callHelpCenter(String target)
        {
            // The navigation check runs before the help page is looked at, so without the
            // Navigation capability this throws even when no help page is set.
            CheckNavigationAllowed();
            if (_helpPage != null)
            {
                // Builds the request with the stored help page as target and HELP mode. The other
                // arguments are no context, no history entry, no post body or parameters, empty
                // title and window attributes, and no window id, work protection, levels or path
                // list. WindowExternal must be set here, because its Session is read directly.
                NavTargetResolvingRequest requestData = new NavTargetResolvingRequest(_helpPage,
                                                                                      LsapiNavMode.HELP,
                                                                                      null,
                                                                                      false,
                                                                                      null,
                                                                                      null,
                                                                                      WindowExternal.Session,
                                                                                      "",
                                                                                      "",
                                                                                      null,
                                                                                      null,
                                                                                      null,
                                                                                      null);
                // Resolution goes through the active connection, not the session's own connection;
                // if the active one is not an NwbcConnection, the help request is dropped.
                NwbcConnection conn = RuntimeServices.Connections.ActiveConnection as NwbcConnection;
                if (conn != null) conn.Backend.ResolveAndNavigate(requestData);
            }
            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
        }

        [DispId(32)]
        public void changePrimaryHelpActivation(bool state)
        {
            // Throws RuntimeTodoException on both paths; the requested state is not stored.
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(33)]
        public void registerOpenHelpCenterCallback(String functionName)
        {
            // Throws RuntimeTodoException on both paths.
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(34)]
        public void unregisterOpenHelpCenterCallback(String functionName)
        {
            // Throws RuntimeTodoException on both paths.
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(35)]
        public void registerPrimaryHelpActivationCallback(String functionName)
        {
            // Throws RuntimeTodoException on both paths.
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(36)]
        public void unregisterPrimaryHelpActivationCallback(String functionName)
        {
            // Throws RuntimeTodoException on both paths.
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(40)]
        public void setDirty()
        {
            // Only the in-memory flag changes; nothing else is told that the page has unsaved
            // work.
            _dirtyState = true;
            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
        }

        [DispId(41)]
        public void clearDirty()
        {
            // Resets the flag read by isDirty; calling it when the flag is already clear has no
            // further effect.
            _dirtyState = false;
            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
        }

        [DispId(42)]
        public void closeSession()
        {
            Log.Verbose("NwbcRuntime.JSWrapper:           closeSession");
            // Closes the canvas that belongs to this window's session; with no window attached,
            // only the trace and the log entry are written.
            if (WindowExternal != null) RuntimeServices.UiCallbacks.CloseCanvas(WindowExternal.Session.Id);
            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
        }

        [DispId(43)]
        public void refreshSession()
        {
            // Throws RuntimeTodoException on both paths.
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(44)]
        public void registerDirtyCheckCallback(String functionName)
        {
            // Throws RuntimeTodoException on both paths.
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(45)]
        public void unregisterDirtyCheckCallback(String functionName)
        {
            // Throws RuntimeTodoException on both paths.
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(46)]
        public void registerBeforeSessionClosureCallback(String functionName)
        {
            // Throws RuntimeTodoException on both paths.
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(47)]
        public void unregisterBeforeSessionClosureCallback(String functionName)
        {
            // Throws RuntimeTodoException on both paths.
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(48)]
        public bool isDirty()
        {
            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
            // Reports the flag last set by setDirty or clearDirty; a new instance reports false.
            return _dirtyState ? true : false;
        }

        [DispId(50)]
        public void navigate([In] String location,
                             [In] Object title = null,
                             [In] Object mode0 = null,
                             [In] Object windowAttributes = null,
                             [In] Object windowId = null,
                             [In] Object workProtect = null,
                             [In] Object toHistory = null,
                             [In] Object getParamsObj = null,
                             [In] Object postBodyObj = null)
        {
            // The Footprint wraps the whole call, argument values included, and is disposed when
            // the block ends, even after a failure that the catch below handles.
            using (new Footprint(null, "(location='", location, "',title=[", title, "],mode=", mode0, ", windowID=", windowId, ", getParams=", getParamsObj, ", postBody=", postBodyObj, ")"))
            {
                // Every failure inside, including the feature check, is logged and swallowed, so
                // script never receives an exception from navigate.
                try
                {
                    // The mode object is parsed with UNKNOWN as the default passed to the parser.
                    // This happens before the capability check, so a parse failure is also caught
                    // below.
                    LsapiNavMode mode = EnumExtensionMethods.Parse(LsapiNavMode.UNKNOWN, mode0);
                    // The check sits inside the try, so a missing Navigation capability ends up
                    // only as a logged exception.
                    CheckNavigationAllowed();
                    // The session is null when no window is attached; the request is still built
                    // with a null session.
                    Session currentSession = WindowExternal?.Session ?? null;
                    // Arguments map by position: the script's title, window attributes, window id
                    // and work protection go into the request as given; the context and the two
                    // relative-navigation slots are null.
                    NavTargetResolvingRequest requestData = new NavTargetResolvingRequest(location,
                                                                                           mode,
                                                                                           null,
                                                                                           toHistory,
                                                                                           postBodyObj,
                                                                                           getParamsObj,
                                                                                           currentSession,
                                                                                           title,
                                                                                           windowAttributes,
                                                                                           windowId,
                                                                                           workProtect,
                                                                                           null,
                                                                                           null);

                    // The active connection must be an NwbcConnection; otherwise the request is
                    // built but never resolved, and nothing is reported.
                    NwbcConnection conn =
                        RuntimeServices.Connections.ActiveConnection as NwbcConnection;
                    if (conn != null)
                        conn.Backend.ResolveAndNavigate(requestData);
                }
                catch (Exception ex)
                {
                    // The log message names the location, so a failed navigate can only be seen in
                    // the log.
                    Log.LogException(ex, "Navigation to: " + location + " not possible");
                }
            }
        }

        [DispId(51)]
        public void navigateAbsolute([In] String target,
                                     Object title = null,
                                     Object mode = null,
                                     Object windowAttributes = null,
                                     Object windowId = null,
                                     Object workProtect = null,
                                     Object toHistory = null,
                                     Object location = null,
                                     Object getParams = null,
                                     Object postBodyObj = null)
        {
            // Logs first, then checks; unlike navigate, nothing here is caught, so the check's
            // exception or RuntimeTodoException goes back to the caller.
            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
            CheckNavigationAllowed();
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(52)]
        public void navigateObjectBased([In] String systemAlias,
                                        [In] String objectName,
                                        [In] String obnParameters,
                                        [In] String operation,
                                        Object resolvingMode = null,
                                        Object mode = null,
                                        Object windowAttributes = null,
                                        Object windowId = null,
                                        Object postBodyObj = null)
        {
            // Same order as navigateAbsolute: log, capability check, then RuntimeTodoException on
            // both paths.
            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
            CheckNavigationAllowed();
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(53)]
        public void navigateRelative([In] Object levelsUp,
                                     Object nodesToDescendInto = null,
                                     Object title = null,
                                     Object mode = null,
                                     Object windowAttributes = null,
                                     Object windowId = null,
                                     Object workProtect = null,
                                     Object toHistory = null,
                                     Object getParams = null,
                                     Object postBodyObj = null)
        {
            // Capability check first, with no ShellApiLog entry, then RuntimeTodoException on both
            // paths.
            CheckNavigationAllowed();
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(54)]
        public void setHierarchyPosition([In] String location)
        {
            // Throws RuntimeTodoException on both paths.
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(55)]
        public void registerTargetUrlCalculationCallback([In] String functionName)
        {
            // Throws RuntimeTodoException on both paths.
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(56)]
        public void unregisterTargetUrlCalculationCallback([In] String functionName)
        {
            // Throws RuntimeTodoException on both paths.
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(57)]
        public void resumeURL([In] String url,
                              Object toHistory = null,
                              Object encodedPostBody = null)
        {
            // Logging happens before the capability check, so even a rejected resume leaves a
            // ShellApiLog entry.
            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
            CheckNavigationAllowed();
            NwbcRuntime nwbc = NwbcRuntime.Instance;
            // A non-null toHistory must be a boxed bool; any other type throws
            // InvalidCastException here, before any UI work is queued.
            bool bToHistory = toHistory != null && (bool)toHistory;
            // ObjectToString turns a null post body into null before Postbody wraps it; any other
            // object becomes its ToString text.
            Postbody postbody = new Postbody(ObjectToString(encodedPostBody, null));
            // The session id is read now, on the calling thread, so the queued work uses this
            // window's session even if WindowExternal is cleared before it runs.
            SessionId currentSessionId = WindowExternal?.Session.Id;

            // The resume runs later through UI.Thread.BeginRun with an empty state array. The
            // method returns before it happens, so errors inside the lambda do not reach the
            // script caller.
            UI.Thread.BeginRun(
                    (state, p) =>
                    {
                        using (new Footprint("NwbcRuntime -> LSApi.resumeURL: Resume suspended application i.e. navigate to url!"))
                        {
                            // The active connection is read when the lambda runs, not when
                            // resumeURL was called, so a connection switch in between changes
                            // which connection the resume uses.
                            RuntimeServices.UiCallbacks.ResumeSuspendedURL(RuntimeServices.Connections.ActiveConnection,
                                                                           currentSessionId,
                                                                           url,
                                                                           bToHistory,
                                                                           postbody);
                        }
                    },
                    new object[0]);
        }

        [DispId(60)]
        public String subscribeEvent([In] String nameSpace,
                                     [In] String name,
                                     [In] [Optional] Object predefinedEventId)
        {
            // Capability check first; then RuntimeTodoException on both paths.
            CheckEventingAllowed();
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(61)]
        public void raiseEvent([In] String nameSpace,
                               [In] String name,
                               [In] String parameters)
        {
            // Capability check first; then RuntimeTodoException on both paths.
            CheckEventingAllowed();
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(62)]
        public void unsubscribeEvent([In] String eventId)
        {
            // Capability check first; then RuntimeTodoException on both paths.
            CheckEventingAllowed();
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(63)]
        public void registerReceiveEventCallback([In] String functionName)
        {
            // Capability check first; then RuntimeTodoException on both paths.
            CheckEventingAllowed();
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }


        [DispId(64)]
        public void unregisterReceiveEventCallback([In] String functionName)
        {
            // Capability check first; then RuntimeTodoException on both paths.
            CheckEventingAllowed();
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(65)]
        public void raiseOpenerEvent(String nameSpace,
                                     String name,
                                     Object parameters,
                                     Object sourceId = null)
        {
            // Capability check first; then RuntimeTodoException on both paths.
            CheckEventingAllowed();
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(70)]
        public void trace([In] Object level,
                          [In] String message)
        {
            // A null or empty message writes nothing to the debug log, but the call is still
            // recorded in ShellApiLog below.
            if (!String.IsNullOrEmpty(message))
                Log.Debug(message);

            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
        }

        [DispId(71)]
        public void log([In] Object level,
                        [In] String message)
        {
            // Behaves exactly like trace: non-empty messages go to the debug log, and the call is
            // always recorded.
            if (!String.IsNullOrEmpty(message))
                Log.Debug(message);

            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
        }

        [DispId(80)]
        public void addMenuEntry([In] String menuId,
                                 [In] String entryId,
                                 [In] Object type,
                                 [In] String text,
                                 [In] Boolean @checked,
                                 [In] Boolean enabled,
                                 [In] Object sortIndex)
        {
            // Throws RuntimeTodoException on both paths.
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(81)]
        public void xAbleMenuEntry([In] String menuId,
                                   [In] String entryId,
                                   [In] Boolean enabled)
        {
            // Throws RuntimeTodoException on both paths.
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(82)]
        public void xCheckMenuEntry([In] String menuId,
                                    [In] String entryId,
                                    [In] Boolean @checked)
        {
            // Throws RuntimeTodoException on both paths.
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(83)]
        public Boolean getMenuEntryState([In] String menuId,
                                         [In] String entryId)
        {
            // Throws RuntimeTodoException on both paths.
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(84)]
        public void removeMenuEntry([In] String menuId,
                                    [In] String entryId)
        {
            // Throws RuntimeTodoException on both paths.
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(85)]
        public void registerMenuSelectionCallback([In] String functionName)
        {
            // Throws RuntimeTodoException on both paths.
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(86)]
        public void unregisterMenuSelectionCallback([In] String functionName)
        {
            // Throws RuntimeTodoException on both paths.
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(90)]
        public void getCurrentHistoryEntry(out String url,
                                           out String title,
                                           out String location,
                                           out String obnParameters,
                                           out String postBody)
        {
            // Out parameters get empty strings first; the call then throws on both paths, so the
            // caller receives the exception rather than these values.
            url = "";
            title = "";
            location = "";
            obnParameters = "";
            postBody = "";

            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(91)]
        public object getHistoryListSize()
        {
            // Throws RuntimeTodoException on both paths.
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(92)]
        public void getHistoryEntry([In] Object index,
                                    out String url,
                                    out String title,
                                    out String location,
                                    out String obnParameters,
                                    out String postBody)
        {
            // As in getCurrentHistoryEntry, the outputs are emptied and the call then throws; the
            // index is not examined.
            url = "";
            title = "";
            location = "";
            obnParameters = "";
            postBody = "";

            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl);
            }

            else
            {
                throw new RuntimeTodoException();
            }
        }

        /// <summary>
        /// Invokes OBN method
        /// </summary>
        /// <param name="systemAlias">
        /// Represents an NWBC configured backend connection
        /// </param>
        /// <param name="objectName">
        /// Name of the Business Object
        /// </param>
        /// <param name="obnParms">
        /// Object name parameters
        /// </param>
        /// <param name="methodName">
        /// Method name to invoke
        /// </param>
        /// <param name="postBodyObj">
        /// JavaScript object or JSON string representing the POST body used to invoke the remote URL.
        /// </param>
        /// <returns>
        /// Success
        /// </returns>
        [DispId(99)]
        public Boolean doObjBasedNavigate(
            object systemAlias = null,
            object objectName = null,
            object obnParms = null,
            object methodName = null,
            object postBodyObj = null,
            object resolvingMode = null)
        {
            // Logging comes before the capability check, so rejected calls still appear in
            // ShellApiLog.
            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
            CheckNavigationAllowed();
            // All arguments are passed through untyped; the mode is fixed to UNKNOWN, and the
            // session comes from WindowExternal, which must be set.
            OBNResolvingRequest requestData = new OBNResolvingRequest(
                systemAlias,
                objectName,
                obnParms,
                methodName,
                postBodyObj,
                resolvingMode,
                LsapiNavMode.UNKNOWN,
                WindowExternal.Session);
            // This uses the session's own connection rather than the active one, so the OBN
            // request resolves against the backend that opened this window.
            Connection conn = WindowExternal.Session.Connection;
            conn.Backend.ResolveAndNavigate(requestData);

            // True means only that the request was handed to the backend, not that navigation
            // succeeded.
            return true;
        }

        [DispId(100)]
        public Int32 registerPrintCallback([In] String functionName)
        {
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl); 
            }
                
            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(101)]
        public Int32 unregisterPrintCallback([In] String functionName)
        {
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl); 
            }
                
            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(105)]
        public bool isScreenCapturingEnabled()
        {
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl); 
            }
                
            else
            {
                throw new RuntimeTodoException();
            }
        }

        [DispId(106)]
        public void captureScreen(
           [Optional, In]
            object silent)
        {
            if (CurrentUrl != null)
            {
                throw new RuntimeTodoException(CurrentUrl); 
            }
                
            else
            {
                throw new RuntimeTodoException();
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="target">
        /// Target URL to be accessed
        /// </param>
        /// <param name="mode">
        /// Open mode, e.g. new tab
        /// </param>
        /// <param name="winFeatures">
        /// Window attributes, e.g top=5, right=6
        /// </param>
        /// <param name="winName">
        /// Window name used for opening new windows
        /// </param>
        /// <param name="history">
        /// Put to history (Back Button)
        /// </param>
        /// <param name="targetTitle">
        /// Title to be shown on shell
        /// </param>
        /// <param name="context">
        /// Context with which URL access shall be performed
        /// </param>
        /// <param name="postBodyObj">
        /// JavaScript object or JSON string representing the POST body used to invoke the remote URL.
        /// </param>
        /// <param name="canvAppType">
        /// Unused
        /// </param>
        [DispId(110)]
        public async void doNavigateEPCM(String target,
                                         Object mode = null,
                                         Object winFeatures = null,
                                         Object winName = null,
                                         Object history = null,
                                         Object targetTitle = null,
                                         Object context = null,
                                         Object postBodyObj = null,
                                         Object canvAppType = null)
        {
            // The method is async void: it returns to the caller at the first await, and its
            // outcome can only be seen in the log.
            using (new Footprint())
            {
                ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
                // The log and the check run outside the try, so the catch below does not handle
                // the check's exception.
                CheckNavigationAllowed();

                try
                {
                // The post body is prepared asynchronously, and the caller is told whether the
                // active connection is of NW type; everything after this runs after the await.
                Postbody postBody = await JsHelper.GetJsPostBodyForDoNavigate(postBodyObj, RuntimeServices.Connections.IsActiveConnectionType(ConnectionType.NW));
                // A null mode means the default open mode. Otherwise the value goes through
                // Convert.ToInt32, so a non-numeric string throws FormatException, which the catch
                // handles.
                EpcmNavMode epcmNavMode = mode == null ? EpcmNavMode.EPCM_OPEN_DEFAULT : (EpcmNavMode)Convert.ToInt32(mode);

                NavigationResolvingRequest navRequestData = null;

                // null is passed as the starting request; it stays null when an OBN target does
                // not have exactly five segments.
                navRequestData = CreateNavRequestData(winName, target, postBody, epcmNavMode, context, history, targetTitle, winFeatures, navRequestData);

                Connection con = RuntimeServices.Connections.ActiveConnection;
                NwbcConnection activeNwbcConnection = con as NwbcConnection;
                // Navigation is skipped silently when the active connection is not an
                // NwbcConnection or no request could be built.
                if (activeNwbcConnection != null && navRequestData != null)
                    activeNwbcConnection.Backend.ResolveAndNavigate(navRequestData);
                }
                catch (Exception ex)
                {
                    // Failures after the await are logged with the target, and the exception goes
                    // no further.
                    Log.LogException(ex, "Navigation to: " + target + " not possible");
                }
            }
        }

        private NavigationResolvingRequest CreateNavRequestData(object winName, string target, object postBodyObj, EpcmNavMode epcmNavMode, object context, object history, object targetTitle, object winFeatures, NavigationResolvingRequest navRequestData)
        {
            bool isDynamicParamNavigation = IsDynamicParameterNavigation(postBodyObj);
            if (target.StartsWith("OBN://") && !isDynamicParamNavigation)
            {
                // execute Object-based navigation
                string[] targetToken;
                string rawUrlQuery = null;
                // Never assigned a value, so OBN requests built here always carry a null resolving
                // mode.
                string obnResolvingMode = null;
                // Only the part before the first '?' is split into path segments; tokens[1]
                // becomes the OBN parameter string.
                if (target.Contains("?"))
                {
                    string[] tokens = target.Split('?');
                    targetToken = tokens[0].Split('/');
                    rawUrlQuery = tokens[1];
                }
                else
                {
                    targetToken = target.Split('/');
                }
                // Five segments is the only shape accepted: scheme, an empty segment from "//",
                // then object, alias and method.
                if (targetToken.Length == 5)
                {
                    for (int i = 0; i < targetToken.Length; i++)
                    {
                        if (string.IsNullOrEmpty(targetToken[i]))
                        {
                            // The empty segment between the two slashes is left as it is.
                            continue;
                        }
                        int pos = targetToken[i].IndexOf('=');
                        // Keeps only the text after the first '='; "a=Order" becomes "Order",
                        // while a segment with no '=' or starting with '=' becomes empty, as
                        // "OBN:" does.
                        targetToken[i] = pos <= 0 ? String.Empty : targetToken[i].Substring(pos + 1);
                    }
                    // Same value as rawUrlQuery, which is null when the target had no '?'.
                    string urlParams = rawUrlQuery != null ? rawUrlQuery : null;
                    // Segment 3 is passed as system alias and segment 2 as object name, so their
                    // order in the URL is the reverse of the constructor's parameter order.
                    navRequestData = new OBNResolvingRequest(targetToken[3],
                                                             targetToken[2],
                                                             urlParams,
                                                             targetToken[4],
                                                             postBodyObj,
                                                             obnResolvingMode,
                                                             LsapiNavMode.UNKNOWN,
                                                             WindowExternal.Session);
                }
            }
            else
            {
                // default: URL navigation or 'dynamicParameter' navigation
                navRequestData = new NavTargetResolvingRequest(target,
                                                               epcmNavMode.ToLsapiNavMode(),
                                                               context,
                                                               history,
                                                               postBodyObj,
                                                               null,
                                                               WindowExternal.Session,
                                                               targetTitle,
                                                               winFeatures,
                                                               winName,
                                                               null,
                                                               null,
                                                               null);
            }

            // Null only when the OBN branch was taken with a segment count other than five.
            return navRequestData;
        }

        /// <summary>
        /// Case-insensitive substring test on the post body's text: '{"DynamicParameter":"x=1"}'
        /// gives true, and an empty body gives false. Any exception from ToString is logged at
        /// verbose level and also treated as false.
        /// </summary>
        private static bool IsDynamicParameterNavigation(object postBodyObj)
        {
            try
            {
                Log.Verbose("Try to recognize whether it is dynamicparameter navigation, means post body contains string 'dynamicparameter', post body = " + postBodyObj);
                // Null or empty objects, as judged by RuntimeUtil, give a null string, which makes
                // the ?? below return false.
                string postBody = !RuntimeUtil.IsObjectNullOrEmpty(postBodyObj) ? postBodyObj.ToString() : null;
                bool resultOfContainDyParameter = postBody?.ToLower().Contains("dynamicparameter") ?? false;
                return resultOfContainDyParameter;
            }
            catch (Exception e)
            {
                Log.Verbose("Not possible to recognize whether it is dynamic parameter navigation: " + e);
            }
            return false;
        }

        /// <param name="basenodename">
        /// Name of the base node
        /// </param>
        /// <param name="levelsUp">
        /// Levels to traverse the navigation node tree upwards
        /// </param>
        /// <param name="pnameslist">
        /// List of pathnames for the descendant node to search for
        /// </param>
        /// <param name="mode">
        /// Open mode, e.g. new tab
        /// </param>
        /// <param name="winFeat">
        /// Window attributes, e.g top=5, right=6
        /// </param>
        /// <param name="winName">
        /// Window name used for opening new windows
        /// </param>
        /// <param name="history">
        /// Put to history? History refers to the back button
        /// </param>
        /// <param name="addParams">
        /// Additional parameters
        /// </param>
        /// <param name="targetTitle">
        /// Title to be shown
        /// </param>
        /// <param name="context">
        /// Context with which URL access shall be performed
        /// </param>
        /// <param name="postBody">
        /// Parameters as a JSON string used in POST call
        /// </param>
        /// <returns>
        /// Success
        /// </returns>
        [DispId(111)]
        public bool doRelativeNavigateEPCM(Object basenodename = null,
                                           Object levelsUp = null,
                                           Object pnameslist = null,
                                           Object mode = null,
                                           Object winFeat = null,
                                           Object winName = null,
                                           Object history = null,
                                           Object addParams = null,
                                           Object targetTitle = null,
                                           Object context = null,
                                           Object postBody = null)
        {
            // Returns true as soon as the work is started; internalRelativeNavigateEPCM is async
            // void, so its result and any failure never reach the caller.
            using (new Footprint())
            {
                ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
                // The only check that can throw to the caller; everything after it runs inside the
                // async worker.
                CheckNavigationAllowed();

                internalRelativeNavigateEPCM(basenodename,
                                             levelsUp,
                                             pnameslist,
                                             mode,
                                             winFeat,
                                             winName,
                                             history,
                                             addParams,
                                             targetTitle,
                                             context,
                                             postBody);

                return true;
            }
        }

        /// <summary>
        /// Resolves a base node and optionally walks up levelsUp parents and down a path list. If
        /// that fails, it builds a URL node that carries the relative request for the backend. The
        /// resulting node is handed to the UI with a NavigationContext.
        /// </summary>
        private async void internalRelativeNavigateEPCM(
            Object basenodename,
            Object levelsUp,
            Object pnameslist,
            Object mode,
            Object winFeat,
            Object winName,
            Object history,
            Object addParams,
            Object targetTitle,
            Object context,
            Object postBody)
        {
            using (new Footprint())
            {
                // An omitted base node falls back to the current session's node id; a non-string
                // base node becomes null through the as cast.
                string target = RuntimeUtil.IsObjectNullOrEmpty(basenodename) ? getBaseNodeName() : basenodename as string;
                string nodeId = target;
                Connection con = RuntimeServices.Connections.ActiveConnection;
                NwbcConnection activeNwbcConnection = con as NwbcConnection;
                try
                {
                if (activeNwbcConnection != null)
                {
                    // FindNode may return null; in that case the relative walk is skipped and the
                    // fallback below builds a URL node.
                    Node theNode = await activeNwbcConnection.Backend.FindNode(nodeId);
                    // Convert.ToInt32 turns null into 0, so an omitted levelsUp means no relative
                    // step and the found node is used as it is.
                    int levelsUpInt = Convert.ToInt32(levelsUp);
                    // Stays null when no relative step is attempted; only an explicit false from
                    // GetRelativeNavigationNode triggers the fallback on its own.
                    bool? isOk = null;
                    if (levelsUpInt > 0 && theNode != null)
                    {
                        // The path list is cast directly, so a non-string value throws
                        // InvalidCastException, which the outer catch logs.
                        var result = await GetRelativeNavigationNode(theNode, levelsUpInt, (string)pnameslist);
                        isOk = result.Key;
                        theNode = result.Value;
                    }
                    EpcmNavMode epcmNavMode = mode == null ? EpcmNavMode.EPCM_OPEN_DEFAULT : (EpcmNavMode)Convert.ToInt32(mode);
                    // Either no node was found, or the named descendant was missing. In both cases
                    // the request goes to the backend as a URL that carries levelsUp and the path
                    // list.
                    if (theNode == null || isOk == false)
                    {
                        // epcm-style: we only have the name and let the backend do the work
                        NavTargetResolvingRequest requestData = new NavTargetResolvingRequest(
                            string.IsNullOrEmpty((string)basenodename) ? target : basenodename, epcmNavMode.ToLsapiNavMode(), context, history, postBody, addParams, WindowExternal.Session, targetTitle, winFeat, winName, null, levelsUp, pnameslist);
                        // CreateNavigationNodeWithoutResolving always returns a node, so theNode
                        // is non-null after this branch.
                        theNode = CreateNavigationNodeWithoutResolving(requestData);
                    }
                    bool _history = false;
                    // Anything whose text parses as a bool is accepted ("true", "True", "false");
                    // other text leaves _history false.
                    if (history != null)
                        bool.TryParse(history.ToString(), out _history);
                    // The post body is prepared only now, after the node is settled, using the
                    // same NW-connection flag as doNavigateEPCM.
                    Postbody postBodyParams = await JsHelper.GetJsPostBodyForDoNavigate(postBody, RuntimeServices.Connections.IsActiveConnectionType(ConnectionType.NW));
                    if (theNode != null)
                    {
                        // A node whose navigation mode is UNKNOWN is always opened in a new
                        // window, overriding the mode the caller passed.
                        if (theNode.NavigationMode == LsapiNavMode.UNKNOWN)
                        {
                            epcmNavMode = EpcmNavMode.EPCM_OPEN_IN_NEW_WINDOW;
                        }
                    }
                    else
                    {
                        // no node found - check if we have some special navigation
                        // (this is the case for user menu 'WA_MENU' and wa0000 and maybe OBN)
                        if (target != null)
                        {
                            int posX = target.IndexOf('?');
                            string extraApplicationParams = null;
                            // A '?' at position 0 is not split off, because posX must be positive.
                            if (posX > 0 && target.Length > posX)
                            {
                                extraApplicationParams = target.Substring(posX + 1);
                                target = target.Substring(0, posX);
                            }
                            // Example: target "X?a=1" gives the location start plus the
                            // application path, then "?NavigationTarget=X&a=1".
                            string url =
                                activeNwbcConnection.Backend.GetSysParamValue(SystemInfoParamT.PATH_LOCATION_START)
                                + activeNwbcConnection.Backend.GetSysParamValue(SystemInfoParamT.PATH_MYSAP_APPLICATION)
                                + "?NavigationTarget="
                                + target;
                            if (extraApplicationParams != null) url = url + "&" + extraApplicationParams;
                            NavigationNode oneStepNavigationNodeWhichIsALeaf =
                                new NavigationLeaf(activeNwbcConnection, target);
                            oneStepNavigationNodeWhichIsALeaf.SetUrl(url);
                            oneStepNavigationNodeWhichIsALeaf.SetDisplayName(targetTitle == null ? "" : targetTitle.ToString());
                            oneStepNavigationNodeWhichIsALeaf.AppType = AppType.UNKNOWN;
                            // The second assignment decides the type: URLs containing "/webgui/"
                            // are marked WEB_DYNPRO_ABAP, all others UNKNOWN.
                            oneStepNavigationNodeWhichIsALeaf.AppType = url.Contains("/webgui/") ? AppType.WEB_DYNPRO_ABAP : AppType.UNKNOWN;
                            theNode = oneStepNavigationNodeWhichIsALeaf;
                        }
                    }
                    // Null when no window is attached; the context is then built without a calling
                    // session.
                    SessionId sessionId = WindowExternal?.Session.Id;
                    {
                        try
                        {
                            // The context passes the caller's title, history choice and post body,
                            // and window attributes parsed from winFeat or from "". It never
                            // suspends the current session and never marks work as protected.
                            NavigationContext navContext = new NavigationContext(theNode)
                            {
                                CallingSessionId = sessionId,
                                Title = ObjectToString(targetTitle, null),
                                NavigationMode = epcmNavMode.ToLsapiNavMode(),
                                WindowAttributes = WindowOpenAttributes.Parse(
                                    ObjectToString(winFeat, "")),
                                ProtectedWork = false,
                                PutToHistory = _history,
                                Postbody = postBodyParams,
                                SuspendCurrentSession = false,
                                TerminationAttrKey = null
                            };
                            // The UI callback performs the navigation itself; nothing is returned
                            // to this method.
                            RuntimeServices.UiCallbacks.NavigateInUi(navContext);
                        }
                        catch (Exception e)
                        {
                            // Failures inside the UI navigation are ignored here, so they never
                            // reach the outer log message.
                            DebugUtil.IgnoreException(e, "?");
                        }
                    }
                }
                }
                catch (Exception ex)
                {
                    // Covers failures in node lookup, argument conversion and post-body
                    // preparation; each is logged with the target.
                    Log.LogException(ex, "Relative navigation to: " + target + " not possible");
                }
            }
        }

        private string getBaseNodeName()
        {
            string nodeId = null;
            Node node = WindowExternal.Session.Node;
            if (node != null)
            {
                string name = node.Id;
                if (name != null && name.Contains("navurl:"))
                {
                    try
                    {
                        // If the node is not a NavigationNode, or OriginId is null and the node is
                        // not a PortalNode, the cast throws before name is reassigned, so the
                        // original id is kept.
                        name = ((NavigationNode)node).OriginId ?? ((PortalNode)node).TargetId;
                        if ((name != null) && (!name.Contains("ROLES:")) && (!name.Contains("pcd:")))
                        {
                            name = "ROLES://" + name;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Not possible to identify the id of base node: " + node + ". Exception: " + ex);
                    }
                }
                nodeId = name;
            }
            return nodeId;
        }

        /// <summary>
        /// Returns (true, null) when no ancestor exists, (false, null) when a path list was given
        /// but not matched, and otherwise (true, descendant or ancestor).
        /// </summary>
        private async Task<KeyValuePair<bool, Node>> GetRelativeNavigationNode(Node currentNode, int levelsUp, string pnamesList)
        {
            Node ancestor = getAncestor(currentNode, levelsUp);
            Node descendant = null;
            if (ancestor != null)
            {
                // Without a path list, the ancestor itself becomes the result node.
                if (pnamesList.IsSet())
                {
                    descendant = await findDescendant(pnamesList, ancestor);
                    if (descendant == null)
                    {
                        Log.Warn("findDescendant failed");
                        // if a descendant was specified, but not found, we need to use the current node instead
                        return new KeyValuePair<bool, Node>(false, null);
                    }
                }
            }

            return new KeyValuePair<bool, Node>(true, descendant ?? ancestor);
        }

        /// <summary>
        /// Walks Parent up to nLevelsUp times. For a node whose parent P has no parent: levelsUp 1
        /// returns P; levelsUp 2 ends with node null and i equal to 2, so it returns null; levelsUp
        /// 3 stops early at i equal to 2 and also returns null, with a warning.
        /// </summary>
        private Node getAncestor(Node currentNode, int nLevelsUp)
        {
            // Zero is allowed and returns the current node itself; only negative values throw.
            if (nLevelsUp < 0) throw new Exception("Exception: levelsUp parameter cann't be less null");
            int i;
            Node node = currentNode;
            // see how far we can get
            for (i = 0; i < nLevelsUp && node != null; i++)
            {
                node = node.Parent;
            }
            if (i >= nLevelsUp)
            {
                Log.Verbose("getAncestor: found ancestor node:" + node);
                return node;
            }
            node = null;
            Log.Warn("ancestor not found (nLevelsUp %i too big!)");
            return node;
        }

        private async Task<Node> findDescendant(string pnamesListString, Node baseNode)
        {
            // Separators are newline, carriage return, space and '/', with empty parts dropped, so
            // "a/b c" yields "a", "b", "c". An empty list leaves descendant null.
            string[] pathNames = pnamesListString.Split(new[] { '\n', '\r', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries);
            Node descendant = null;
            foreach (var pathName in pathNames)
            {
                string pathNameTrimed = pathName.Trim();
                if (pathNameTrimed.IsSet())
                {
                    // Each search starts from the previous match, so the names describe a nested
                    // path. A miss stops the search and yields null.
                    descendant = await findChildByPath(baseNode, pathName);
                    // After a miss, the null result is returned, so a partial match never counts
                    // as success.
                    if (descendant == null) break;
                    baseNode = descendant;
                }
            }
            return descendant;
        }

        private async Task<Node> findChildByPath(Node baseNode, string pathName)
        {
            IList<Node> nodes = await baseNode.GetChildren();
            // The first child, in GetChildren order, whose Url contains the name as a substring;
            // "inv" would match a child URL ending in "/invoice".
            return nodes.FirstOrDefault(child => child.Url.Contains(pathName));
        }

        /// <summary>
        /// Encodes the relative request as query parameters on the navigation URL. For example:
        /// base?RelativeLevelsup=2&amp;RelativePathlist=&lt;encoded
        /// list&gt;&amp;HistoryMode=&lt;history&gt;&amp;NavMode=&lt;mode&gt;&amp;RelativeNavBase=&lt;target&gt;.
        /// The title and path list are URL-encoded; the context, the extra parameters and the base
        /// node name are appended as given.
        /// </summary>
        private NavigationNode CreateNavigationNodeWithoutResolving(NavTargetResolvingRequest requestData)
        {
            // GetNavigationUrl can return null; string concatenation then treats it as empty, and
            // the URL starts at "?RelativeLevelsup=".
            string newUrl = GetNavigationUrl();

            // ... relativ search parameters
            newUrl = newUrl + "?RelativeLevelsup=" + requestData.LevelsUp.ToString();
            string pnamesList = requestData.PathNamesList;
            if (pnamesList.IsSet())
            {
                newUrl = newUrl + "&RelativePathlist=" + ConvertUtils.UrlEncode(pnamesList);
            }

            // ... history mode
            newUrl = newUrl + "&HistoryMode=" + requestData.History.ToString();
            string targetTitle = requestData.TargetTitle;
            if (targetTitle.IsSet())
            {
                newUrl = newUrl + "&TarTitle=" + ConvertUtils.UrlEncode(targetTitle);
            }

            // ... called from external 
            string context = requestData.Context;
            if (context.IsSet())
            {
                newUrl = newUrl + "&NavigationContext=" + context;
            }

            if (requestData.UnescapedParameters.IsSet())
            {
                newUrl = newUrl + "&" + requestData.UnescapedParameters;
            }

            // ... NwbcNavigationMode
            newUrl = newUrl + "&NavMode=" + requestData.Mode.ToString();
            // ... base node name
            string baseNodeName = requestData.NavigationTarget;


            if (baseNodeName.IsSet())
            {
                newUrl = newUrl + "&RelativeNavBase=" + baseNodeName;
            }

            // Without a base node name, a new GUID gives each such node a distinct id.
            string nodeId = baseNodeName ?? Guid.NewGuid().ToString();
            NavigationNode node = new NavigationLeaf(RuntimeServices.Connections.ActiveConnection, nodeId);
            node.SetUrl(newUrl);
            node.SetDisplayName(targetTitle ?? "");
            node.SetNavigationMode(requestData.Mode);
            node.AppType = AppType.UNKNOWN;
            // As with the leaf built in internalRelativeNavigateEPCM, only URLs containing
            // "/webgui/" get the WEB_DYNPRO_ABAP type.
            node.AppType = newUrl.Contains("/webgui/") ? AppType.WEB_DYNPRO_ABAP : AppType.UNKNOWN;
            return node;
        }

        /// <summary>
        /// Returns the location start joined with the application path, but only when both system
        /// parameters are set; otherwise, or without an NwbcConnection, it returns null.
        /// </summary>
        private string GetNavigationUrl()
        {
            string nwbcNavigationServlet = null;
            NwbcConnection conn = RuntimeServices.Connections.ActiveConnection as NwbcConnection;
            if (conn != null)
            {
                string urlPrefix = conn.Backend.GetSysParamValue(SystemInfoParamT.PATH_LOCATION_START);
                string urlSuffix = conn.Backend.GetSysParamValue(SystemInfoParamT.PATH_MYSAP_APPLICATION);
                if (urlPrefix.IsSet() && urlSuffix.IsSet()) nwbcNavigationServlet = urlPrefix + urlSuffix;
            }
            return nwbcNavigationServlet;
        }

        /// <summary>
        /// Turns "a/b" into "{;a;b}" and URL-encodes it; input that splits into no names gives
        /// null. The same separators as findDescendant are used.
        /// </summary>
        private String ConvertPathnamesList(String pnameslist0)
        {
            String[] pnames = pnameslist0.Split(new[] { '\n', '\r', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries);
            String pnameslist = pnames.Length > 0 ? "{" : null;
            foreach (String p in pnames)
            {
                String p1 = p.Trim();
                if (p1.IsSet())
                {
                    pnameslist += ";" + p1;
                }
            }
            pnameslist = pnameslist == null ? null : ConvertUtils.UrlEncode(pnameslist + "}");
            return pnameslist;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="systemAlias">
        /// Represents an NWBC configured backend connection
        /// </param>
        /// <param name="objectName">
        /// Name of the Business Object
        /// </param>
        /// <param name="obnParms">
        /// Object name parameters
        /// </param>
        /// <param name="methodName">
        /// Method name to invoke
        /// </param>
        /// <param name="postBodyObj">
        /// JavaScript object or JSON string representing the POST body used to invoke the remote URL.
        /// </param>
        /// <returns>
        /// Success
        /// </returns>
        [DispId(112)]
        public bool doObjBasedNavigateEPCM(
            object systemAlias = null,
            object objectName = null,
            object obnParms = null,
            object methodName = null,
            object postBodyObj = null,
            object resolvingMode = null)
        {
            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
            // The Footprint block below repeats the capability check; both calls come before any
            // request is built.
            CheckNavigationAllowed();

            using (new Footprint())
            {
                CheckNavigationAllowed();

                // Same request shape as doObjBasedNavigate: the arguments are passed untyped, with
                // UNKNOWN mode and the window's session.
                OBNResolvingRequest requestData = new OBNResolvingRequest(systemAlias,
                                                                          objectName,
                                                                          obnParms,
                                                                          methodName,
                                                                          postBodyObj,
                                                                          resolvingMode,
                                                                          LsapiNavMode.UNKNOWN,
                                                                          WindowExternal.Session);
                // Unlike doObjBasedNavigate, this resolves against the active connection, and it
                // silently skips navigation when that connection is not an NwbcConnection.
                NwbcConnection conn = RuntimeServices.Connections.ActiveConnection as NwbcConnection;
                conn?.Backend.ResolveAndNavigate(requestData);

                // True whether or not a request was sent.
                return true;
            }
        }

        /// <summary>
        /// Scratch slot that script can write and read back unchanged. Every plugin getter returns
        /// this instance, so the value is visible through all of them.
        /// </summary>
        [DispId(133)]
        public Object tmpval
        {
            get
            {

                Log.Verbose("NwbcRuntime.JSWrapper:           get tmpval");
                return _intTmpVal;
            }
            set
            {
                Log.Verbose("NwbcRuntime.JSWrapper:           set tmpval");
                _intTmpVal = value;
            }
        }

        [ComVisible(false)]
        private static string ObjectToString(object x, string defaultValue)
        {
            // Only null maps to defaultValue; an empty string or any other object is returned as
            // its ToString text.
            return x != null ? x.ToString() : defaultValue;
        }
    }
}
