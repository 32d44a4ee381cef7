/*
 * Declares a navigation tree entry as page script sees it: its id, texts, URL and post body, level
 * and flags, and children that arrive later through callbacks.
 */
namespace com.sap.nw.nwbc.model.api.windowexternal
{
    /// <summary>
    /// A navigation tree entry as page script sees it.
    /// </summary>
    public interface IJsNode
    {
        string getId();

        string getDisplayName();

        string getDescription();

        string getUrl();

        string getPostbody();

        int getLevel();

        bool hasChildren();

        bool childrenLoaded();

        /// <summary>
        /// The children arrive through the success callback, and error may be left out.
        /// </summary>
        object getChildren(object success, object error = null);

        bool getIsDisabled();

        bool getIsEmphasized();

        bool getIsHidden();

        string getIconUrl();

        string getHomePageDisplayName();

        bool getIsServiceMap();
    }
}
