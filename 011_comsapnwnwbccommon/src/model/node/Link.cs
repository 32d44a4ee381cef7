using System.Collections.Generic;
using com.sap.nw.nwbc.model.runtime;

namespace com.sap.nw.nwbc.model.node
{
    /// <summary>
    /// An entry of a link collection of a node; a link without URL heads a group of links.
    /// </summary>
    public class Link
    {
        public Link(string id, string displayName, string url, CanvasAppType type, Node node, Link parent)
        {
            Id = id;
            DisplayName = displayName;
            Url = url;
            Type = type;
            Node = node;
            Parent = parent;
        }

        /// <summary>
        /// The head of a group of links owned by the node.
        /// </summary>
        public Link(string displayName, Node node)
        {
            DisplayName = displayName;
            Node = node;
        }

        public string Id { get; }

        public string DisplayName { get; }

        public string Url { get; }

        public CanvasAppType Type { get; }

        /// <summary>The node that owns the link.</summary>
        public Node Node { get; }

        public Link Parent { get; }

        public IList<Link> Children { get; set; }
    }
}
