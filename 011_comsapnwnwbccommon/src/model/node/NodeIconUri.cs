namespace com.sap.nw.nwbc.model.node
{
    /// <summary>
    /// One icon of a node: its URL or icon key and where it comes from.
    /// </summary>
    public class NodeIconUri
    {
        public NodeIconUri(string url, NodeIconType type)
        {
            Url = url;
            Type = type;
        }

        /// <summary>URL or theme icon key.</summary>
        public string Url { get; }

        public NodeIconType Type { get; }
    }
}
