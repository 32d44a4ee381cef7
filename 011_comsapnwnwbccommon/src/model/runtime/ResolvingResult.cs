using com.sap.nw.nwbc.model.node;

namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// What a backend resolved a <c>sap-nwbc://</c> URL into.
    /// </summary>
    public class ResolvingResult
    {
        /// <summary>
        /// Creates the result.
        /// </summary>
        public ResolvingResult(string url, CanvasAppType nodeType, LsapiNavMode mode, string nodeId, Node node)
        {
            Url = url;
            NodeType = nodeType;
            Mode = mode;
            NodeId = nodeId;
            Node = node;
        }

        /// <summary>The URL to open.</summary>
        public string Url { get; }

        /// <summary>The kind of canvas.</summary>
        public CanvasAppType NodeType { get; }

        /// <summary>Where to open.</summary>
        public LsapiNavMode Mode { get; }

        /// <summary>The id of the node.</summary>
        public string NodeId { get; }

        /// <summary>The node; null when the navigation tree has none of that id.</summary>
        public Node Node { get; }
    }
}
