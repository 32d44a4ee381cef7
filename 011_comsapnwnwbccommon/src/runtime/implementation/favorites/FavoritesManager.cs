using System.Threading.Tasks;
using com.sap.nw.nwbc.util.sqlite;

namespace com.sap.nw.nwbc.runtime.implementation.favorites
{
    /// <summary>
    /// Operations on the favourites of the local database.
    /// </summary>
    public static class FavoritesManager
    {
        /// <summary>
        /// Deletes all favourites and favourite folders.
        /// </summary>
        /// <param name="includeWebFavorites">Also delete the web favourites (Type WEB).</param>
        /// <returns>true when done.</returns>
        public static Task<bool> DeleteAllFavorites(bool includeWebFavorites)
        {
            SqliteWrapper.Instance.Execute("DELETE FROM Favorites WHERE @p0 = 1 OR Type IS NOT 'WEB'", includeWebFavorites);
            return Task.FromResult(true);
        }
    }
}
