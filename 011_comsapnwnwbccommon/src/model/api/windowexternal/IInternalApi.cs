/*
 * Declares the internal API that page script reaches as window.external.Intapi: it opens and
 * closes session tabs, starts transactions and returns the menu tree, user info and service map as
 * strings.
 */
using System.Threading.Tasks;
using com.sap.nw.nwbc.model.runtime;

namespace com.sap.nw.nwbc.model.api.windowexternal
{
    /// <summary>
    /// The internal API of a page (window.external.Intapi).
    /// </summary>
    public interface IInternalApi
    {
        void Dispose();

        /// <summary>
        /// windowMode defaults to 1, as in openSessionTabByTCode, and sessionId may be left out.
        /// </summary>
        void openSessionTab(string title, string url, string sessionId = null, int windowMode = 1);

        void closeCurrentSessionTab();

        string getMenuTree(string parentalObjectId = null, object success = null, object error = null);

        string getUserInfo();

        Task startTransaction(string tcode, EpcmNavMode mode, string client = null, string server = null, string serviceNo = null, string systemId = null);

        string getServiceMap(string sessionId);

        void openSessionTabByTCode(string title, string tcode, int windowMode = 1);

        string canvasTitle { get; }

        string sessionID { get; }

        string version { get; }
    }
}
