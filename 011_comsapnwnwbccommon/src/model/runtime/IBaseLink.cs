namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// A link to a node that the user opened.
    /// </summary>
    public interface IBaseLink
    {
        /// <summary>The id of the node.</summary>
        string NodeId { get; }

        /// <summary>The name shown.</summary>
        string DisplayName { get; }

        /// <summary>The URL opened.</summary>
        string Url { get; }

        /// <summary>The data posted, as query text.</summary>
        string Postbody { get; }
    }
}
