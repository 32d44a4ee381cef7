/*
 * Declares the Shell API that a page gets from window.external.getShellApiOnce(). Lookups that
 * load data take a success callback and an optional error callback. If running success throws,
 * error receives a script Error built from the exception. Once the Shell API is handed out, lsapi,
 * Intapi and the data context read as null.
 */
using System.Threading.Tasks;

namespace com.sap.nw.nwbc.model.api.windowexternal
{
    /// <summary>
    /// The Shell API a page obtains once through window.external.getShellApiOnce().
    /// </summary>
    public interface IShellApi
    {
        void Dispose();

        int getVersion();

        Task startTransaction(string tcode, object options = null);

        void navigate(string target, object options = null);

        object getNavigationTree(object success, object error = null);

        object getRecentsLRU(object success, object error = null);

        object getRecentsMFU(object success, object error = null);

        void addSapSearchProvider(string url);

        object getFavorites(object success, object error = null);

        object getIndexNode();

        object getEasyAccessNode();

        object getNodeById(string id);

        /// <summary>
        /// This form passes the found node to success as a JsNode.
        /// </summary>
        object getNodeById(string id, object success, object error = null);

        object getLocalizationInfo();

        object getAdminSettingValueByName(string name);

        object getObjectFromId(string id);

        string getTranslatedText(string id);

        string getThemedIconUrl(string id, bool rtl);

        object getSystemInfo();

        object Clone();

        void trace(string message);
    }
}
