/*
 * Mutable node for OBN targets; NavigateToTarget keeps nodes of this type out of the navigation
 * history.
 */
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.runtime;
using MutableNode = com.sap.nw.nwbc.model.node.MutableNode;

namespace com.sap.nw.nwbc.nwbcruntime.navigation.core
{
    public class ObnNode : MutableNode
    {
        public ObnNode(Connection connection, string id) : base(connection, id) { }
        public ObnNode(Node node) : base(node) { }
    }
}
