using System.Threading.Tasks;
using com.sap.nw.nwbc.util.sqlite;

namespace com.sap.nw.nwbc.runtime.implementation.tabs
{
    /// <summary>
    /// Operations on the persisted tabs.
    /// </summary>
    public static class TabManager
    {
        /// <summary>
        /// Deletes the pinned tabs from the database.
        /// </summary>
        /// <returns>true when done.</returns>
        public static Task<bool> RemovePinnedTabs()
        {
            SqliteWrapper.Instance.Execute("DELETE FROM Tabs WHERE Pinned = 1");
            return Task.FromResult(true);
        }
    }
}
