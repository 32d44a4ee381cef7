using System.Threading.Tasks;

namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// The content the host shows: navigation, recently opened nodes and favorites.
    /// </summary>
    public interface IRuntimeContent
    {
        /// <summary>The navigation content changed and is shown again.</summary>
        void ContentChanged();

        /// <summary>Loads the page of the current canvas again.</summary>
        void RefreshSapBrowserCanvas();

        /// <summary>The recently opened nodes, last used first.</summary>
        IRecent[] GetRecentsLru();

        /// <summary>The recently opened nodes, most used first.</summary>
        IRecent[] GetRecentsMfu();

        /// <summary>The favorites.</summary>
        Task<IFavorite[]> GetFavorites();
    }
}
