using System.Collections.Generic;
using System.Linq;
using com.sap.nw.nwbc.model.node;

namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// A search result.
    /// </summary>
    public abstract class SearchItem
    {
        /// <summary>The node that opens the result on <paramref name="connection"/>.</summary>
        public abstract Node ToNode(Connection connection);
    }

    /// <summary>
    /// A search result that is a node.
    /// </summary>
    public class SearchItemWithNode : SearchItem
    {
        /// <summary>
        /// Creates the result <paramref name="node"/>.
        /// </summary>
        public SearchItemWithNode(Node node)
        {
            Node = node;
        }

        /// <summary>The node.</summary>
        public Node Node { get; }

        /// <summary>The node.</summary>
        public override Node ToNode(Connection connection)
        {
            return Node;
        }
    }

    /// <summary>
    /// Helpers for search results.
    /// </summary>
    public static class SearchItemExtensions
    {
        /// <summary>The nodes of <paramref name="items"/>, in order.</summary>
        public static List<Node> ToNodes(this List<SearchItem> items, Connection connection)
        {
            return items.Select(item => item.ToNode(connection)).Where(node => node != null).ToList();
        }
    }
}
