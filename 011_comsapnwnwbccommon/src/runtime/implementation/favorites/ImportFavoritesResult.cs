namespace com.sap.nw.nwbc.runtime.implementation.favorites
{
    /// <summary>
    /// Outcome of <see cref="FavoritesTransferUtil.ImportFavorites"/>.
    /// </summary>
    public enum ImportFavoritesResult
    {
        /// <summary>The favourites were imported.</summary>
        success,

        /// <summary>The archive holds no user with the given user key.</summary>
        userNotFound
    }
}
