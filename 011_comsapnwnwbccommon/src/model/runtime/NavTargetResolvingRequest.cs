using System;
using com.sap.nw.nwbc.util;

namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// A navigation to a target: a URL, a navigation scheme such as <c>ls-navigation://</c> or a node id. Query
    /// parameters on the target are kept apart (<see cref="ContainsParameters"/>).
    /// </summary>
    public class NavTargetResolvingRequest : NavigationResolvingRequest
    {
        /// <summary>
        /// Creates the request a script or the shell makes. The parameters are, in order: the target, the mode, the
        /// navigation context, whether the target goes into the history (true, false, or a history mode number,
        /// 2 = not), the post body, the query parameters to add, the session, the window title, the window
        /// features, the window name, whether unsaved work is protected, how many levels up from the target the
        /// relative navigation starts, and the list of node names of the relative path.
        /// </summary>
        public NavTargetResolvingRequest(object url, LsapiNavMode navMode, object alwaysRuntimeAdress, object saveToHistory,
            object queryString, object options, Session session, object windowTitle, object features, object targetWindow,
            object isPostBody, object indexNode, object navigationContext)
            : base(navMode, session, NavigationRequestType.NavTarget)
        {
            NavigationTarget = ToText(url);
            Context = alwaysRuntimeAdress as string;
            History = ToHistory(saveToHistory);
            PostBody = ToPostbody(queryString);
            UnescapedParameters = Unescape(ToText(options));
            TargetTitle = ToText(windowTitle);
            WinFeatures = features;
            WinName = ToText(targetWindow);
            WorkProtect = isPostBody != null && (isPostBody is bool b ? b : bool.TryParse(isPostBody.ToString(), out bool p) && p);
            LevelsUp = indexNode;
            PathNamesList = ToText(navigationContext);
        }

        /// <summary>
        /// Creates the request for <paramref name="navigationTarget"/> that the runtime makes itself, with the
        /// navigation context, history, post body, session, window title, features and name as above.
        /// <paramref name="url"/> is no part of the request (the callers pass null).
        /// </summary>
        public NavTargetResolvingRequest(string navigationTarget, LsapiNavMode mode, object context, object history, object postBody,
            string url = null, Session session = null, object targetTitle = null, object winFeatures = null, object winName = null)
            : this(navigationTarget, mode, context, history, postBody, null, session, targetTitle, winFeatures, winName, null, null, null)
        {
        }

        /// <summary>The target.</summary>
        public string NavigationTarget { get; set; }

        /// <summary>The navigation context passed by the page.</summary>
        public string Context { get; }

        /// <summary>The history mode: 0 not set, 1 into the history, 2 not into the history.</summary>
        public int History { get; set; }

        /// <summary>The data posted to the target.</summary>
        public Postbody PostBody { get; }

        /// <summary>The query parameters to add, decoded.</summary>
        public string UnescapedParameters { get; }

        /// <summary>The window title.</summary>
        public string TargetTitle { get; }

        /// <summary>The window features (a <c>window.open</c> feature string).</summary>
        public object WinFeatures { get; }

        /// <summary>The window name.</summary>
        public string WinName { get; }

        /// <summary>True when unsaved work of the session is protected.</summary>
        public bool WorkProtect { get; }

        /// <summary>How many levels up from the target a relative navigation starts.</summary>
        public object LevelsUp { get; }

        /// <summary>The node names of the path of a relative navigation.</summary>
        public string PathNamesList { get; }

        /// <summary>The target without its query parameters.</summary>
        public string TargetWithoutParameters
        {
            get
            {
                int idx = NavigationTarget?.IndexOf('?') ?? -1;
                return idx < 0 ? NavigationTarget : NavigationTarget.Substring(0, idx);
            }
        }

        /// <summary>
        /// True when the target has query parameters; <paramref name="cutParams"/> gets them (without the "?").
        /// </summary>
        public bool ContainsParameters(out string cutParams)
        {
            int idx = NavigationTarget?.IndexOf('?') ?? -1;
            cutParams = idx < 0 ? null : NavigationTarget.Substring(idx + 1);
            return cutParams != null;
        }

        /// <summary>Returns the target and the mode.</summary>
        public override string ToString()
        {
            return "NavTarget " + NavigationTarget + " mode=" + Mode;
        }

        private static int ToHistory(object history)
        {
            if (history == null)
                return 0;
            if (history is bool b)
                return b ? 1 : 2;
            string text = Convert.ToString(history);
            if (int.TryParse(text, out int mode))
                return mode;
            return bool.TryParse(text, out bool put) ? (put ? 1 : 2) : 0;
        }
    }
}
