/*
 * Adapts a parsed PortalNavigationNode to the runtime's navigation-node model. Most properties
 * read straight through to the wrapped node. Url combines the backend's full-host and URL-prefix
 * parameters with either the node URI or an escaped target id, depending on the iView type.
 * Children and links are built lazily on first request and cached. Leaf nodes at level 2 or deeper
 * expose their children as a services link collection rather than as tree children. Nodes in the
 * dynamic_views collection are filtered out. GetNodeForNavigation descends to the first visible
 * descendant that has a URL.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.core;
using com.sap.nw.nwbc.nwbcruntime.navigation.core;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.nwbcruntime.navigation.portal
{
    public class PortalNode : NavigationNode
    {
        private readonly PortalNode _parent;
        private readonly PortalNavigationNode _original;
        /// <summary>
        /// Both caches start null and are each filled once, by GetChildren and GetLinks. Later
        /// calls return the same list instances.
        /// </summary>
        private IList<Node> _children;
        private IList<Link> _links;

        public PortalNode(Connection con, PortalNavigationNode item, PortalNode parent) : base(con, item.Id)
        {
            _original = item;
            _parent = parent;
        }

        /// <summary>
        /// ShowInplace opens a new page in the same window and ShowExternal opens a popup. Every
        /// other show type opens a new window.
        /// </summary>
        public override LsapiNavMode NavigationMode
        {
            get
            {
                switch (_original.MyShowType)
                {
                    case PortalNavigationNode.ShowType.ShowInplace:
                        return LsapiNavMode.LSAPI_NAV_NEW_SAME_WINDOW;
                    case PortalNavigationNode.ShowType.ShowExternal:
                        return LsapiNavMode.LSAPI_NAV_POPUP;
                    default:
                        return LsapiNavMode.LSAPI_NAV_NEW_WINDOW;
                }
            }
        }

        public override bool IsHidden { get { return _original.Hidden; } }

        /// <summary>
        /// A missing title becomes an empty string. Description reuses the title.
        /// </summary>
        public override string DisplayName { get { return _original.Title ?? ""; } }

        public override string Description { get { return _original.Title ?? ""; } }

        public override NavigationNode HomePage { get { return null; } }

        internal override bool IsHomePage { get { return _original.IsHomepage; } }

        public string TargetId { get { return _original.TargetId; } }

        /// <summary>
        /// Fiori and Transaction iViews are addressed by target id under the portal root path.
        /// Other types append the node URI to the host and prefix. If Connection is not an
        /// NwbcConnection, the as-cast gives null and every branch logs and returns null.
        /// </summary>
        public override string Url
        {
            get
            {
                if (_original.IviewType.Equals(PortalNavigationNode.IviewTypes.Fiori))
                    return CalculateUrlFiori(Connection as NwbcConnection);
                else if (_original.IviewType.Equals(PortalNavigationNode.IviewTypes.Transaction))
                    return CalculateUrlTransaction(Connection as NwbcConnection);
                else
                    return CalculateUrl(Connection as NwbcConnection, _original.NodeUri);
            }
        }

        /// <summary>
        /// Needs both SP_FULLHOST and SP_URL_PREFIX to be set. For example, host H, prefix P and
        /// node URI U give H+P+U. Otherwise it logs which value is missing and returns null.
        /// </summary>
        private static string CalculateUrl(NwbcConnection con, string nodeUri)
        {
            if (con == null)
            {
                Log.Error("CalculateUrl: Unexpected con==null");
                return null;
            }

            var fullHost = con.Backend.GetSysParamValue(SystemInfoParamT.SP_FULLHOST);
            var urlPrefix = con.Backend.GetSysParamValue(SystemInfoParamT.SP_URL_PREFIX);
            if (fullHost.IsSet())
            {
                if (urlPrefix.IsSet())
                    return fullHost + urlPrefix + nodeUri;

                Log.Error("CalculateUrl: Unexpected urlPrefix==null");
            }
            else
            {
                Log.Error("CalculateUrl: Unexpected fullhost==null");
            }
            return null;
        }

        private string CalculateUrlFiori(NwbcConnection con)
        {
            if (con == null)
            {
                Log.Error("CalculateUrl: Unexpected con==null");
                return null;
            }

            var urlPrefix = con.Backend.GetSysParamValue(SystemInfoParamT.SP_URL_PREFIX);
            var fullHost = con.Backend.GetSysParamValue(SystemInfoParamT.SP_FULLHOST);
            // The URL prefix serves only as a precondition here. The URL itself is built from the
            // full host, the fixed portal root path and the escaped target id.
            if (urlPrefix.IsSet())
                return fullHost + "/irj/servlet/prt/portal/prtroot/" + PrepareTargetID(_original.TargetId);

            Log.Error("CalculateUrlFiori: Unexpected si==null");
            return null;
        }

        private string CalculateUrlTransaction(NwbcConnection con)
        {
            if (con == null)
            {
                Log.Error("CalculateUrl: Unexpected con==null");
                return null;
            }

            var urlPrefix = con.Backend.GetSysParamValue(SystemInfoParamT.SP_URL_PREFIX);
            var fullHost = con.Backend.GetSysParamValue(SystemInfoParamT.SP_FULLHOST);
            if (urlPrefix.IsSet())
            {
                var url = fullHost + "/irj/servlet/prt/portal/prtroot/" + PrepareTargetID(_original.TargetId);
                // Builds the same URL as the Fiori variant, then lets
                // CfgUtil.EnhanceUrlTransaction adjust it before returning.
                return config.CfgUtil.EnhanceUrlTransaction(url);
            }

            Log.Error("CalculateUrlFiori: Unexpected si==null");
            return null;
        }

        /// <summary>
        /// Escapes ':' as "!3a" and '/' as "!2f" so the id fits in one path segment. For example,
        /// "a:b/c" becomes "a!3ab!2fc". Ids that fail IsSet are returned unchanged.
        /// </summary>
        private string PrepareTargetID(string targetId)
        {
            if (!targetId.IsSet())
                return targetId;

            if (targetId.Contains(":"))
                targetId = targetId.Replace(":", "!3a");
            if (targetId.Contains("/"))
                targetId = targetId.Replace("/", "!2f");

            return targetId;
        }

        public override CanvasAppType CanvAppType
        {
            get
            {
                // Transaction iViews run as native transactions. Every other iView type is SCWUI.
                if (this._original.IviewType.Equals(PortalNavigationNode.IviewTypes.Transaction))
                    return CanvasAppType.NATIVE_TRANSACTION;

                return CanvasAppType.SCWUI;
            }
        }

        public override Node Parent { get { return _parent; } }

        /// <summary>
        /// Reports loaded only when the node says it has children and the child list was actually
        /// delivered.
        /// </summary>
        public override bool ChildrenLoaded
        {
            get
            {
                if (_original.HasChildren && _original.ChildNodes != null)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Runs its body once; afterwards the cached list is returned. A missing child list caches
        /// an empty list. Children are created through the backend root, which must be a
        /// PortalNavigationVirtualRoot. If it is not, or if the children are handled as links, the
        /// cached list stays empty. Hidden children are skipped.
        /// </summary>
        public override Task<IList<Node>> GetChildren()
        {
            if (_children == null && _original != null)
            {
                var children = new List<Node>();
                if (_original.ChildNodes == null)
                {
                    _children = children;
                    return Task.FromResult(_children);
                }

                var myRoot = Connection.Backend?.Root as PortalNavigationVirtualRoot;
                if (myRoot != null && !HaveChildrenToBeHandledAsLinkCollection())
                {
                    foreach (var item in _original.ChildNodes)
                    {
                        var node = myRoot.CreatePortalNode(item, this);
                        if (!node.IsHidden) children.Add(node);
                    }
                }

                _children = children;
            }

            return Task.FromResult(_children);
        }

        /// <summary>
        /// GetChildren skips these nodes and GetLinks builds the services collection from them.
        /// Because both use this one test, the same children never show up both as children and as
        /// links.
        /// </summary>
        private bool HaveChildrenToBeHandledAsLinkCollection()
        {
            return _original.IsLeaf && _original.Level >= 2;
        }

        internal bool IsPortalPersonalizeItem { get { return _original != null && _original.IsPersonalizationNode; } }

        /// <summary>
        /// Builds one root Link per navigation collection, titled by collection type. see_also gets
        /// the translated related-links text, and unknown ids are used raw and logged as errors. A
        /// services root follows for children handled as links. The result is cached, even when
        /// empty.
        /// </summary>
        public override async Task<IList<Link>> GetLinks()
        {
            if (_links != null)
                return _links;

            if (_original == null)
            {
                _links = new List<Link>(0);
                return _links;
            }

            var result = new List<Link>();
            if (_original.NavigationCollections != null)
            {
                foreach (var item in _original.NavigationCollections)
                {
                    string collectionNodeName;
                    switch (item.CollectionId)
                    {
                        case "com.sap.portal.collection.see_also":
                            collectionNodeName = translation.api.Translation.Get(translation.api.NwbcTextID.TXTID_RELATED_LINKS);
                            break;
                        case "com.sap.portal.collection.dynamic_views":
                            // continue skips both creating the root link and filling it, so
                            // dynamic_views collections leave no trace in the result.
                            Log.Warn("Filtered out dynamic navigation nodes (com.sap.portal.collection.dynamic_views; s. note 1029940)");
                            continue;
                        default:
                            collectionNodeName = item.CollectionId;
                            Log.Error("NwbcRuntime: Portal connection: Unknown Link Collection type = '" + collectionNodeName + "'");
                            break;
                    }

                    var root = new Link(collectionNodeName, this);
                    result.Add(root);

                    CreateLinkCollections(item, root);
                }
            }

            if (HaveChildrenToBeHandledAsLinkCollection())
            {
                string serviceName = translation.api.Translation.Get(translation.api.NwbcTextID.TXTID_SERVICES);
                var root = new Link(serviceName, this);
                result.Add(root);
                CreateLinkCollectionsFromNodesRecursive(_original, root, this);
            }

            _links = result;
            return _links;
        }

        /// <summary>
        /// Mirrors the node tree as links. Each child kept by IsNodeDynamic becomes a link whose
        /// URL comes from its NodeUri. Children that have their own child lists recurse, with a new
        /// PortalNode as owner. The root's Children is always replaced, with an empty list if there
        /// are no child nodes.
        /// </summary>
        private void CreateLinkCollectionsFromNodesRecursive(PortalNavigationNode parentNode, Link root, PortalNode portalNode)
        {
            List<Link> linkResult = new List<Link>();
            if (parentNode.ChildNodes != null)
            {
                foreach (var item in parentNode.ChildNodes)
                {
                    if (!IsNodeDynamic(item))
                        continue;

                    var link = new Link(item.Id, item.Title, CalculateUrl(Connection as NwbcConnection, item.NodeUri), CanvasAppType.SCWUI, portalNode, root);
                    if (item.ChildNodes != null)
                    {
                        var myRoot = Connection.Backend?.Root as PortalNavigationVirtualRoot;
                        // If the root is not a PortalNavigationVirtualRoot, portalNodeTmp is null
                        // and deeper links are created without an owning node.
                        var portalNodeTmp = myRoot?.CreatePortalNode(item, portalNode);
                        CreateLinkCollectionsFromNodesRecursive(item, link, portalNodeTmp);
                    }
                    linkResult.Add(link);
                }
            }
            root.Children = linkResult;
        }

        /// <summary>
        /// Returns true when the item is kept. It returns false for hidden items and for items that
        /// belong to the dynamic_views collection.
        /// </summary>
        private static bool IsNodeDynamic(PortalNavigationNode item)
        {
            if (item.Hidden)
                return false;

            if (item.NavigationCollections != null)
            {
                foreach (var ent in item.NavigationCollections)
                {
                    // Null collection entries are skipped rather than dereferenced.
                    if (ent != null && ent.CollectionId.Equals("com.sap.portal.collection.dynamic_views"))
                    {
                        Log.Warn("Filtered out dynamic navigation nodes (com.sap.portal.collection.dynamic_views; s. note 1029940)");
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Turns each link of the collection into a child of parentLink, with a URL built from the
        /// link's NodeUri. A null collection gives parentLink an empty child list.
        /// </summary>
        private void CreateLinkCollections(PortalCollectionMapEntry item, Link parentLink)
        {
            List<Link> linkResult = new List<Link>();
            if (item.Collection != null)
            {
                foreach (var link1 in item.Collection.Links)
                {
                    var link = new Link(link1.Id, link1.Title, CalculateUrl(Connection as NwbcConnection, link1.NodeUri), CanvasAppType.SCWUI, this, parentLink);
                    linkResult.Add(link);
                }
            }
            parentLink.Children = linkResult;
        }

        public override bool IsServiceMap { get { return false; } }

        public override string ServiceMapIconURL { get { return null; } }

        public override bool IsSingleTopLevel { get { return false; } }

        /// <summary>
        /// Walks up to the top ancestor and counts one level deeper if that ancestor is single top
        /// level. For nodes that are not the homepage at level 2 or less, it then descends through
        /// first visible children until it reaches one with a URL. If the chain ends first, it
        /// stops at the last node reached.
        /// </summary>
        public override async Task<Node> GetNodeForNavigation()
        {
            Node navigateTo = this;
            int level = GetLevel(navigateTo);
            Node workcenter = navigateTo;
            while (workcenter.Parent != null)
            {
                workcenter = workcenter.Parent;
            }

            if (workcenter.IsSingleTopLevel)
            {
                ++level;
            }

            if (!IsHomePage && level <= 2)
            {
                string url = null;
                // url starts null, so the loop always runs at least once. A node with its own URL
                // is therefore still replaced by its first visible child when one exists.
                while (!url.IsSet())
                {
                    Node child = await FirstVisibleChild(navigateTo);

                    if (child == null)
                    {
                        break;
                    }
                    navigateTo = child;
                    url = child.Url;
                }
            }

            return navigateTo;
        }
    }
}
