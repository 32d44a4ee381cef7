using System;
using System.IO;
using System.Threading.Tasks;
using com.sap.nw.nwbc.util.sqlite;

namespace com.sap.nw.nwbc.runtime.implementation.history
{
    /// <summary>
    /// Operations on the navigation history.
    /// </summary>
    public static class HistoryManager
    {
        /// <summary>
        /// Deletes the history records of the database and, if asked, the local recents files
        /// (folder LocalApplicationData\SAP\NWBC\Recents).
        /// </summary>
        /// <param name="webOnly">Delete only the visits of web pages (WEB set).</param>
        /// <param name="deleteRecentsFiles">Also delete the recents files.</param>
        /// <returns>true when done.</returns>
        public static Task<bool> DeleteHistory(bool webOnly, bool deleteRecentsFiles)
        {
            SqliteWrapper.Instance.Execute("DELETE FROM Visits WHERE @p0 = 0 OR WEB = 1", webOnly);
            string recents = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SAP", "NWBC", "Recents");
            if (deleteRecentsFiles && Directory.Exists(recents))
            {
                Directory.Delete(recents, true);
            }
            return Task.FromResult(true);
        }
    }
}
