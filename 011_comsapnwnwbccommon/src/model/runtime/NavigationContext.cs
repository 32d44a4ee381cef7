using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.util;

namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// What the host opens for a navigation: the node and how to show it.
    /// </summary>
    public class NavigationContext
    {
        /// <summary>
        /// Creates the context that opens <paramref name="node"/>.
        /// </summary>
        public NavigationContext(Node node)
        {
            Node = node;
        }

        /// <summary>The node to open.</summary>
        public Node Node { get; set; }

        /// <summary>The title to show.</summary>
        public string Title { get; set; }

        /// <summary>The session that asked for the navigation.</summary>
        public SessionId CallingSessionId { get; set; }

        /// <summary>Where to open.</summary>
        public LsapiNavMode NavigationMode { get; set; }

        /// <summary>The features of a new window.</summary>
        public WindowOpenAttributes WindowAttributes { get; set; }

        /// <summary>True when unsaved work of the calling session is protected.</summary>
        public bool ProtectedWork { get; set; }

        /// <summary>True when the navigation goes into the history.</summary>
        public bool PutToHistory { get; set; }

        /// <summary>The data posted to the target.</summary>
        public Postbody Postbody { get; set; }

        /// <summary>True when the calling session is suspended and resumed later.</summary>
        public bool SuspendCurrentSession { get; set; }

        /// <summary>The key of the attribute that ends the suspended session.</summary>
        public string TerminationAttrKey { get; set; }

        /// <summary>True when the highlighted node of the navigation tree stays.</summary>
        public bool KeepCurrentHighlighting { get; set; }

        /// <summary>True when the target has been resolved by the backend.</summary>
        public bool IsResolved { get; set; }

        /// <summary>Data of the caller.</summary>
        public object Tag { get; set; }
    }
}
