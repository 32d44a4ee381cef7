/*
 * Declares the COM dispatch interface that page script calls as window.external.lsapi. The members
 * are grouped by dispatch id: 1 to 13 hand out plugin objects, the 20s control the frame, the 30s
 * the help center, the 40s the session and its dirty state, the 50s navigation, the 60s eventing,
 * the 70s trace and log, the 80s menu entries, the 90s history, the 100s printing and screen
 * capture, and the 110s the EPCM-style navigations. Script registers a callback by function name
 * and removes it with the matching unregister call.
 */
using System.Runtime.InteropServices;

namespace com.sap.nw.nwbc.model.api.windowexternal
{
    /// <summary>
    /// The application integration API of a page (window.external.lsapi).
    /// </summary>
    public interface ILShapeApi
    {
        /// <summary>
        /// Dispose has no DispId attribute, unlike the members that script calls.
        /// </summary>
        void Dispose();

        /// <summary>
        /// Every DispId must stay unique within this interface, because dispatch maps each number
        /// to exactly one member. In the main window, getVersion returns "1.1".
        /// </summary>
        [DispId(1)]
        string getVersion();

        [DispId(2)]
        object getImplementor();

        [DispId(3)]
        object getVisualPlugin();

        [DispId(4)]
        object getHelpCenterPlugin();

        [DispId(5)]
        object getSessionPlugin();

        [DispId(6)]
        object getNavigationPlugin();

        [DispId(7)]
        object getEventingPlugin();

        [DispId(8)]
        object getTraceLogPlugin();

        [DispId(9)]
        object getMenuPlugin();

        [DispId(10)]
        object getHistoryPlugin();

        [DispId(11)]
        object getPrintingPlugin();

        [DispId(12)]
        object getScreenCapturingPlugin();

        [DispId(13)]
        object getContextPlugin();

        [DispId(20)]
        void setCanvasTitle(string title);

        [DispId(21)]
        object showModalDialog(object type, string title, string message, object buttons);

        [DispId(22)]
        void refreshLShape();

        [DispId(23)]
        void refreshCollection(string location, string collection);

        [DispId(24)]
        void refreshNavigationTree();

        [DispId(30)]
        void setCurrentHelpPage(string value);

        /// <summary>
        /// In the main window this throws InvalidOperationException once
        /// WindowExternalAbstract.Unusable is set.
        /// </summary>
        [DispId(31)]
        void callHelpCenter(string target);

        [DispId(32)]
        void changePrimaryHelpActivation(bool state);

        [DispId(33)]
        void registerOpenHelpCenterCallback(string functionName);

        [DispId(34)]
        void unregisterOpenHelpCenterCallback(string functionName);

        [DispId(35)]
        void registerPrimaryHelpActivationCallback(string functionName);

        [DispId(36)]
        void unregisterPrimaryHelpActivationCallback(string functionName);

        /// <summary>
        /// Marks the page's session dirty, so the session's IsDirty then reports true.
        /// </summary>
        [DispId(40)]
        void setDirty();

        [DispId(41)]
        void clearDirty();

        [DispId(42)]
        void closeSession();

        /// <summary>
        /// In the main window this throws RuntimeTodoException, which carries the page's current
        /// URL.
        /// </summary>
        [DispId(43)]
        void refreshSession();

        [DispId(44)]
        void registerDirtyCheckCallback(string functionName);

        [DispId(45)]
        void unregisterDirtyCheckCallback(string functionName);

        [DispId(46)]
        void registerBeforeSessionClosureCallback(string functionName);

        [DispId(47)]
        void unregisterBeforeSessionClosureCallback(string functionName);

        [DispId(48)]
        bool isDirty();

        /// <summary>
        /// Only location is required. The other arguments are typed object, so script may leave
        /// them out or pass any script value. If the backend cannot resolve the target, nothing
        /// opens and an error dialog names the target. While window.external is unusable, the call
        /// fails quietly instead of throwing.
        /// </summary>
        [DispId(50)]
        void navigate([In] string location, [In] object title = null, [In] object mode0 = null, [In] object windowAttributes = null, [In] object windowId = null, [In] object workProtect = null, [In] object toHistory = null, [In] object getParamsObj = null, [In] object postBodyObj = null);

        [DispId(51)]
        void navigateAbsolute([In] string target, object title = null, object mode = null, object windowAttributes = null, object windowId = null, object workProtect = null, object toHistory = null, object location = null, object getParams = null, object postBodyObj = null);

        [DispId(52)]
        void navigateObjectBased([In] string systemAlias, [In] string objectName, [In] string obnParameters, [In] string operation, object resolvingMode = null, object mode = null, object windowAttributes = null, object windowId = null, object postBodyObj = null);

        [DispId(53)]
        void navigateRelative([In] object levelsUp, object nodesToDescendInto = null, object title = null, object mode = null, object windowAttributes = null, object windowId = null, object workProtect = null, object toHistory = null, object getParams = null, object postBodyObj = null);

        [DispId(54)]
        void setHierarchyPosition([In] string location);

        [DispId(55)]
        void registerTargetUrlCalculationCallback([In] string functionName);

        [DispId(56)]
        void unregisterTargetUrlCalculationCallback([In] string functionName);

        [DispId(57)]
        void resumeURL([In] string url, object toHistory = null, object encodedPostBody = null);

        /// <summary>
        /// predefinedEventId is optional, and the returned string is the id that unsubscribeEvent
        /// takes.
        /// </summary>
        [DispId(60)]
        string subscribeEvent([In] string nameSpace, [In] string name, [In] [Optional] object predefinedEventId);

        [DispId(61)]
        void raiseEvent([In] string nameSpace, [In] string name, [In] string parameters);

        [DispId(62)]
        void unsubscribeEvent([In] string eventId);

        [DispId(63)]
        void registerReceiveEventCallback([In] string functionName);

        [DispId(64)]
        void unregisterReceiveEventCallback([In] string functionName);

        [DispId(65)]
        void raiseOpenerEvent(string nameSpace, string name, object parameters, object sourceId = null);

        [DispId(70)]
        void trace([In] object level, [In] string message);

        [DispId(71)]
        void log([In] object level, [In] string message);

        [DispId(80)]
        void addMenuEntry([In] string menuId, [In] string entryId, [In] object type, [In] string text, [In] bool @checked, [In] bool enabled, [In] object sortIndex);

        [DispId(81)]
        void xAbleMenuEntry([In] string menuId, [In] string entryId, [In] bool enabled);

        [DispId(82)]
        void xCheckMenuEntry([In] string menuId, [In] string entryId, [In] bool @checked);

        [DispId(83)]
        bool getMenuEntryState([In] string menuId, [In] string entryId);

        [DispId(84)]
        void removeMenuEntry([In] string menuId, [In] string entryId);

        [DispId(85)]
        void registerMenuSelectionCallback([In] string functionName);

        [DispId(86)]
        void unregisterMenuSelectionCallback([In] string functionName);

        /// <summary>
        /// Returns the entry's fields through out parameters, and getHistoryEntry does the same for
        /// the entry at index.
        /// </summary>
        [DispId(90)]
        void getCurrentHistoryEntry(out string url, out string title, out string location, out string obnParameters, out string postBody);

        [DispId(91)]
        object getHistoryListSize();

        [DispId(92)]
        void getHistoryEntry([In] object index, out string url, out string title, out string location, out string obnParameters, out string postBody);

        /// <summary>
        /// Takes the same parameter list as doObjBasedNavigateEPCM, but each has its own DispId (99
        /// and 112).
        /// </summary>
        [DispId(99)]
        bool doObjBasedNavigate(object systemAlias = null, object objectName = null, object obnParms = null, object methodName = null, object postBodyObj = null, object resolvingMode = null);

        /// <summary>
        /// Returns an int, unlike the other register calls, which return nothing.
        /// </summary>
        [DispId(100)]
        int registerPrintCallback([In] string functionName);

        [DispId(101)]
        int unregisterPrintCallback([In] string functionName);

        [DispId(105)]
        bool isScreenCapturingEnabled();

        [DispId(106)]
        void captureScreen([Optional, In] object silent);

        [DispId(110)]
        void doNavigateEPCM(string target, object mode = null, object winFeatures = null, object winName = null, object history = null, object targetTitle = null, object context = null, object postBodyObj = null, object canvAppType = null);

        /// <summary>
        /// basenodename names the starting entry and levelsUp how many levels to climb. For
        /// example, base VA01 with levelsUp 1 opens its folder SALES_ORDERS.
        /// </summary>
        [DispId(111)]
        bool doRelativeNavigateEPCM(object basenodename = null, object levelsUp = null, object pnameslist = null, object mode = null, object winFeat = null, object winName = null, object history = null, object addParams = null, object targetTitle = null, object context = null, object postBody = null);

        [DispId(112)]
        bool doObjBasedNavigateEPCM(object systemAlias = null, object objectName = null, object obnParms = null, object methodName = null, object postBodyObj = null, object resolvingMode = null);

        /// <summary>
        /// tmpval is the interface's only property, and script can both read and write it.
        /// </summary>
        [DispId(133)]
        object tmpval { get; set; }
    }
}
