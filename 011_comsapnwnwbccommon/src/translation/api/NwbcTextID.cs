/*
 * Defines the fixed set of user-interface text ids as static instances, each pairing its id with
 * its English text. Texts use %0, %1 and so on where arguments go. Get finds an instance by id
 * through reflection over the public static fields. ToString gives the id, so an instance can be
 * used wherever the id string is printed.
 */
using System.Linq;
using System.Reflection;

namespace com.sap.nw.nwbc.translation.api
{
    /// <summary>
    /// The id of a user-interface text, with its English text; "%0", "%1", ... mark the places of arguments.
    /// </summary>
    public sealed class NwbcTextID
    {
        /// <summary>
        /// Each field passes its own name through nameof, so Name always equals the field name. Get
        /// depends on this because it matches field names rather than Name, and renaming a field
        /// changes its id.
        /// </summary>
        public static readonly NwbcTextID SH_CUSTOM_THEME_NAME = new NwbcTextID(nameof(SH_CUSTOM_THEME_NAME), "Custom Theme");
        public static readonly NwbcTextID SH_INDEX_PAGE = new NwbcTextID(nameof(SH_INDEX_PAGE), "Index");
        public static readonly NwbcTextID SH_LOGON_FAILED_REASON_UNKNOWN = new NwbcTextID(nameof(SH_LOGON_FAILED_REASON_UNKNOWN), "The logon failed for an unknown reason.");
        public static readonly NwbcTextID SH_LOGON_FAILED_SYSTEMINFO_SHUTDOWN = new NwbcTextID(nameof(SH_LOGON_FAILED_SYSTEMINFO_SHUTDOWN), "The system information of connection %0 could not be loaded. The connection is closed.");
        public static readonly NwbcTextID SH_MESSAGE_TYPE_ERROR = new NwbcTextID(nameof(SH_MESSAGE_TYPE_ERROR), "Error");
        public static readonly NwbcTextID SH_MESSAGE_TYPE_INFO = new NwbcTextID(nameof(SH_MESSAGE_TYPE_INFO), "Information");
        public static readonly NwbcTextID SH_MESSAGE_TYPE_WARNING = new NwbcTextID(nameof(SH_MESSAGE_TYPE_WARNING), "Warning");
        /// <summary>
        /// %0 takes the limit and %1 the measured size. Arguments must follow the placeholder
        /// numbers, not their place in the sentence.
        /// </summary>
        public static readonly NwbcTextID SH_NAVIGATION_DATA_TOO_BIG = new NwbcTextID(nameof(SH_NAVIGATION_DATA_TOO_BIG), "The navigation data exceed the limit of %0 (size: %1). The client is closed.");
        public static readonly NwbcTextID SH_NO_CONTENT_TEXT = new NwbcTextID(nameof(SH_NO_CONTENT_TEXT), "No Content");
        public static readonly NwbcTextID SH_NO_USER_MENU_HEADER = new NwbcTextID(nameof(SH_NO_USER_MENU_HEADER), "No User Menu");
        public static readonly NwbcTextID SH_NO_USER_MENU_TEXT = new NwbcTextID(nameof(SH_NO_USER_MENU_TEXT), "No user menu is assigned to you. The menu of the backend server is shown instead.");
        public static readonly NwbcTextID SH_REFRESH_CVS_AFT_RELOAD = new NwbcTextID(nameof(SH_REFRESH_CVS_AFT_RELOAD), "The menu of the backend server has been loaded again. The page is refreshed.");
        public static readonly NwbcTextID SH_REFRESH_CVS_AFT_RELOAD_CORRUPT = new NwbcTextID(nameof(SH_REFRESH_CVS_AFT_RELOAD_CORRUPT), "The menu of the backend server is still incomplete after loading it again. The menu as sent by the server is shown.");
        public static readonly NwbcTextID SH_REFRESH_CVS_BEFORE_RELOAD = new NwbcTextID(nameof(SH_REFRESH_CVS_BEFORE_RELOAD), "The menu of the backend server is incomplete. It is loaded again in the background.");
        public static readonly NwbcTextID SH_TRANSACTIONS_APPLICATIONS = new NwbcTextID(nameof(SH_TRANSACTIONS_APPLICATIONS), "Transactions and Applications");
        /// <summary>
        /// The text ends with a space, so whatever is appended stays separated from "in".
        /// </summary>
        public static readonly NwbcTextID SH_TRANSACTIONS_APPLICATIONS_IN = new NwbcTextID(nameof(SH_TRANSACTIONS_APPLICATIONS_IN), "Transactions and Applications in ");
        public static readonly NwbcTextID TXTID_FND_NAVIGATION_FAILED = new NwbcTextID(nameof(TXTID_FND_NAVIGATION_FAILED), "The navigation target could not be found.");
        public static readonly NwbcTextID TXTID_FND_NAVIGATION_FAILED2 = new NwbcTextID(nameof(TXTID_FND_NAVIGATION_FAILED2), "The navigation target %0 could not be found. %1");
        public static readonly NwbcTextID TXTID_FND_NAVIGATION_TREE_FAILED_1 = new NwbcTextID(nameof(TXTID_FND_NAVIGATION_TREE_FAILED_1), "The navigation tree could not be loaded.");
        public static readonly NwbcTextID TXTID_FND_NAVIGATION_TREE_FAILED_3 = new NwbcTextID(nameof(TXTID_FND_NAVIGATION_TREE_FAILED_3), "The navigation tree could not be loaded completely (%0).");
        public static readonly NwbcTextID TXTID_RELATED_LINKS = new NwbcTextID(nameof(TXTID_RELATED_LINKS), "Related Links");
        public static readonly NwbcTextID TXTID_SERVICES = new NwbcTextID(nameof(TXTID_SERVICES), "Services");

        /// <summary>
        /// The constructor is private, so the static fields are the only instances. Since Equals is
        /// not overridden, comparing by reference tells ids apart.
        /// </summary>
        private NwbcTextID(string name, string text)
        {
            Name = name;
            Text = text;
        }

        /// <summary>
        /// The id.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The English text.
        /// </summary>
        public string Text { get; }

        /// <summary>
        /// The text id named <paramref name="id"/>; null for an unknown name.
        /// </summary>
        public static NwbcTextID Get(string id)
        {
            // Reads the public static fields on every call and compares their names with id
            // case-sensitively. FirstOrDefault yields null for an unknown or null id. For example,
            // Get("SH_INDEX_PAGE") returns the SH_INDEX_PAGE instance itself, whose Text is
            // "Index". The cast applies to whichever field matches, so every public static field
            // here must be an NwbcTextID.
            return typeof(NwbcTextID).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => f.Name == id).Select(f => (NwbcTextID)f.GetValue(null)).FirstOrDefault();
        }

        /// <summary>
        /// Returns the id, not the English text; Text holds what is displayed.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
