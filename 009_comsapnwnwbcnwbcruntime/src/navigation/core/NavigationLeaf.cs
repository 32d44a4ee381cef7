/*
 * Navigation node with no home page; it is used both for typed nodes and for nodes created with
 * only a connection and id.
 */
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.runtime;

namespace com.sap.nw.nwbc.nwbcruntime.navigation.core
{
    public class NavigationLeaf : NavigationNode
    {
        public NavigationLeaf(Connection connection, string id, NavigationNodeType type) : base(connection, id, type) { }
        public NavigationLeaf(Connection connection, string id) : base(connection, id) { }

        public override NavigationNode HomePage => null;
    }
}
