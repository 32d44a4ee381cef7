/*
 * Subclasses MutableNode with the canvas application type fixed to WdneCanvas, so callers supply
 * only the connection, display name, id and url.
 */
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.runtime;

namespace com.sap.nw.nwbc.nwbcruntime.search {
    /// <summary>
    /// Application panel results in application search.
    /// </summary>
    internal class AbapWebDynproNode : MutableNode {
        public AbapWebDynproNode(Connection connection, string displayName, string id, string url)
          : base(connection, displayName, id, url, CanvasAppType.WdneCanvas) { }
    }
}
