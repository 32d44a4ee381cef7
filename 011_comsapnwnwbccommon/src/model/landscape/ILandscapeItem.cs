namespace com.sap.nw.nwbc.model.landscape
{
    /// <summary>
    /// An entry of the landscape.
    /// </summary>
    public interface ILandscapeItem
    {
        /// <summary>The id of the entry.</summary>
        string GUID { get; }

        /// <summary>The name shown for the entry.</summary>
        string Name { get; }

        /// <summary>True for an entry made at run time for one start of the client.</summary>
        bool IsTemporary { get; }

        /// <summary>True for an entry of the global landscape, which the administrator keeps.</summary>
        bool CreatedByAdmin { get; }
    }
}
