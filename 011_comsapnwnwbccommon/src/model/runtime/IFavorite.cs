namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// A favorite of the user.
    /// </summary>
    public interface IFavorite
    {
        /// <summary>The id of the node.</summary>
        string NodeId { get; }

        /// <summary>The name.</summary>
        string Name { get; }

        /// <summary>The URL.</summary>
        string Url { get; }
    }
}
