/*
 * Folder node in the navigation tree that can have a designated home-page child and takes its icon
 * from local settings or from that home page. HomePage finds the child once and caches it.
 * IdentifyIconUris tries, in order, a locally configured icon for the folder's own URL, then one
 * for the home page URL. Failing both, it copies the home page's best icon when the folder has
 * none of its own.
 */
using System.Collections.Generic;
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.util;
using com.sap.nw.nwbc.settings;
using com.sap.nw.nwbc.uiutil.implementation;
using com.sap.nw.nwbc.util;
using static com.sap.nw.nwbc.util.trace.Log;

namespace com.sap.nw.nwbc.nwbcruntime.navigation.core
{
    public class NavigationFolder : NavigationNode
    {
        private NavigationNode _homePage;

        public NavigationFolder(Connection connection, string id, NavigationNodeType type) : base(connection, id, type)
        {
        }

        public override NavigationNode HomePage
        {
            get
            {
                // Only a found home page is cached; when there is none, the children are searched
                // again on every access.
                if (_homePage != null) return _homePage;

                IList<Node> nodes = GetChildren(ChildrenFilterDelegate.onlyHomePage);
                if (nodes != null && nodes.Count > 0)
                {
                    // If several children pass the home-page filter, the first one is used and a
                    // warning is logged.
                    _homePage = (NavigationNode) nodes[0];
                    if (nodes.Count > 1)
                    {
                        Warn("NwbcRuntime.HomePage:  The Node with ID=[" + Id + "] contains " + nodes.Count +
                             " home pages inside.");
                    }
                }

                return _homePage;
            }
        }

        public string HomePageDisplayName => HomePage != null ? HomePage.DisplayName : null;

        internal void IdentifyIconUris()
        {
            // Case 1:
            if (_serviceMap && TryToAddLocallyDefinedIconForUrl(Url, this)) { }
            else
            {
                // Case 2:
                NavigationNode homePg = HomePage;
                if (homePg != null && TryToAddLocallyDefinedIconForUrl(homePg.Url, this)) { }
                else
                {
                    // Case 3.1 (Necessary for the Analyzer to force the Desktop Shell to display the icon of the HomePage child instead of the icon of the parent folder):
                    NodeIconUri bestIconUri = IconUris.BestValidIconUri;
                    // A font icon already on the folder is kept as it is, and no home-page icon is
                    // copied over it.
                    if (bestIconUri != null && bestIconUri.Type.Equals(NodeIconType.icon_fontIcon)) return;
                    // Case 3.2:
                    if (bestIconUri == null && homePg != null)
                    {
                        NodeIconUri homePgIconUri = homePg.IconUris.BestValidIconUri;
                        // The home page's icon is copied only when the folder has no valid icon at
                        // all and the home page's icon type is not icon_none.
                        if (homePgIconUri != null && !homePgIconUri.Type.Equals(NodeIconType.icon_none))
                            IconUris.Add(homePgIconUri.Type, homePgIconUri);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when it added a new client-side icon. An unset URL, a null node, a
        /// missing or unconvertible setting, or an icon already present for that URL all return
        /// false.
        /// </summary>
        private static bool TryToAddLocallyDefinedIconForUrl(string currentUrl, Node currentNode)
        {
            if (!currentUrl.IsSet() || currentNode == null) return false;

            // This eliminate the dependency to theming settings ("...&sap-theme=sap_hcb"):
            currentUrl = UiUtil.RemovePattern(currentUrl, "&sap-theme=").ToLowerInvariant();

            string settScope = currentNode.Connection?.SettingsScope ?? string.Empty;
            // The URL, lowercased and without the theme parameter, is the settings key, looked up
            // in the connection's settings scope; without a connection the empty scope is used.
            string locallyDefinedIcon = Settings.Fetch<string>(currentUrl, string.Empty, settScope);

            if (locallyDefinedIcon.IsSet() &&
                NwbcRuntimeUtil.TryToGetCorrespondingIconKeyLocally(ref locallyDefinedIcon) &&
                !currentNode.IconUris.ContainsIconUrisThisUrl(NodeIconType.icon_clientSideConvenience, locallyDefinedIcon))
            {
                currentNode.IconUris.AddOrReplaceIconUri(
                    new NodeIconUri(locallyDefinedIcon, NodeIconType.icon_clientSideConvenience));
                return true;
            }

            return false;
        }
    }
}
