using System.Collections.Generic;
using System.Threading.Tasks;
using com.sap.nw.nwbc.model.node;

namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// Finds nodes over the navigation trees of all connections and the nodes of the client itself.
    /// </summary>
    public interface INodeService
    {
        /// <summary>The root above the trees of all connections.</summary>
        Node FederatedVirtualRoot { get; }

        /// <summary>The node of the index page.</summary>
        Node IndexPageNode { get; }

        /// <summary>The node of the easy access page.</summary>
        Node EasyAccessPageNode { get; }

        /// <summary>The node of the id <paramref name="id"/>; null when there is none.</summary>
        Task<Node> FindNodeById(string id);

        /// <summary>
        /// The node of the client itself with the id <paramref name="id"/> (null when none), and whether opening
        /// it stays out of the history.
        /// </summary>
        Task<KeyValuePair<bool, Node>> FindClientNode(string id);
    }
}
