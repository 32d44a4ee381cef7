/*
 * Builds and serves the navigation trees of an ABAP backend connection and resolves navigation
 * requests against that backend. TryToLoadNavigationTree gets the tree XML from a disk cache or
 * from the server, ParseAndSetupTree reads up to three trees from it, and SetupTree turns each
 * tree into a flat dictionary through CreateTreeFromFlatList. That step also fills the transaction
 * index and an Id-keyed node cache. The getters for children, menus, favorites and nodes read
 * those dictionaries under locks on the dictionary instances, and GetChildren memoizes its root
 * list under a count-based key. Resolve dispatches a target by its prefix to EPCM server calls, a
 * wrapped web link or an id path lookup, then builds the NavigationContext the UI navigates with.
 */
using com.sap.nw.nwbc.nwbcruntime.core;
using com.sap.nw.nwbc.nwbcruntime.navigation.core;
using com.sap.nw.nwbc.nwbcruntime.util;
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.sapgui_com.api;
using com.sap.nw.nwbc.translation.api;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.cache;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.config;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;
using System.Linq;
using System.Threading.Tasks;

namespace com.sap.nw.nwbc.nwbcruntime.navigation.abap
{
    /// <summary>
    /// Navigation root for an ABAP connection. It works on the flat user menu, SAP menu and
    /// favorites dictionaries plus its own Id-keyed cache. It is the entry point for tree loading,
    /// node lookup and navigation resolving.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public class ABAPNavigationVirtualRoot : HttpNavigationVirtualRoot
    {
        /// <summary>
        /// Display names of the top-level container nodes for the help, personalize and search
        /// menus. ExtractMenuTree uses them as filters, and GetChildren hides every root whose name
        /// starts with "@".
        /// </summary>
        public const string MENU_FILTER_HELP = "@HELP@";
        public const string MENU_FILTER_PERSONALIZE = "@PERSONALIZE@";
        public const string MENU_FILTER_SEARCH = "@SEARCH@";

        /// <summary>
        /// Every node seen by CreateTreeFromFlatList across all three trees, keyed by node.Id
        /// rather than ObjectId. Only SAP menu setup lets a later node replace an existing entry;
        /// everywhere else the first node stays. Emptied by Clear.
        /// </summary>
        Dictionary<string, NavigationNode> _cachedAbapNavigationTrees = new Dictionary<string, NavigationNode>();

        public ABAPNavigationVirtualRoot(Connection connection, string id)
            : base(connection, id)
        {
            // A null cached list, together with the still-null key, means the first GetChildren
            // call always builds the list.
            _childrenCache = null;
        }

        public override bool HasRfcDestination
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Reported as loaded because GetChildren reads directly from the flat dictionaries filled
        /// during tree setup.
        /// </summary>
        public override bool ChildrenLoaded
        {
            get
            {
                return true;
            }
        }

        // set up cache to improve performance
        // use "flat tree" to only re-create the same structure if no new nodes where added
        private const Char CacheKeySeparator = '~';
        /// <summary>
        /// Key of the last built root list, for example "_C42_F_C5". Null forces the next
        /// GetChildren call to rebuild.
        /// </summary>
        private string _childrenCacheKey;
        private List<Node> _childrenCache;

        /// <summary>
        /// Collects the visible top-level nodes. They come from the user menu (URL apps only, no
        /// side panels) or from the SAP menu, depending on the runtime flag, plus the favorites
        /// roots when mixing is enabled. A node without a parent id counts as a root, including
        /// nodes whose missing parent was cleared in CreateTreeFromFlatList.
        /// </summary>
        public override async System.Threading.Tasks.Task<IList<Node>> GetChildren()
        {
            // Calc the cache key based on the three possible nodes-sources and their number of entries (isSet)    
            var useUserMenu = _flatUserMenusTree != null && !NwbcRuntime.UseSapMenuTreeInsteadOfRoleTree;
            // User menu and SAP menu exclude each other here, because the two flags test opposite
            // values of UseSapMenuTreeInsteadOfRoleTree. Favorites can be added on top of either.
            var useSapMenu = _flatSapMenusTree != null && NwbcRuntime.UseSapMenuTreeInsteadOfRoleTree;
            var useFavMenu = NwbcRuntime.MixRemoteFavoritesIntoNavigationTree && _flatFavoritesMenuTree != null;

            // The key records, per source, whether it is used and its entry count. With 42 user
            // menu entries, the SAP menu unused and 5 favorites, it is "_C42_F_C5". A tree rebuilt
            // with the same counts gives the same key, so the earlier list is returned until Clear
            // or ClearCache resets the key.
            var currentCacheKey = $"_{(useUserMenu ? "C" + _flatUserMenusTree.Count.ToString() : "F")}" +
                                  $"_{(useSapMenu ? "C" + _flatSapMenusTree.Count.ToString() : "F")}" +
                                  $"_{(useFavMenu ? "C" + _flatFavoritesMenuTree.Count.ToString() : "F")}";
            if (currentCacheKey.Equals(_childrenCacheKey)) return _childrenCache;

            // now really calculate the children
            var result = new List<Node>();
            if (useUserMenu)
            {
                // Each reader in this class locks on the dictionary instance it enumerates.
                lock (_flatUserMenusTree)
                {
                    foreach (ABAPNavigationTreeNode abapNode in _flatUserMenusTree.Values)
                    {
                        NavigationNode node = abapNode.Item;
                        // Names starting with "@" are the special menu containers such as
                        // MENU_FILTER_HELP. Menu entries and side panels are served by
                        // GetMenuChildren and GetNodeSpecificSidePanels instead.
                        if (!node.IsHidden && !node.IsSidePanel && !node.IsMenuEntry && !node.ParentId.IsSet() && node.AppType == AppType.URL && !node.DisplayName.StartsWith("@"))
                            result.Add(node);
                    }
                }
            }
            else if (useSapMenu)
            {
                lock (_flatSapMenusTree)
                {
                    foreach (ABAPNavigationTreeNode abapNode in _flatSapMenusTree.Values)
                    {
                        NavigationNode node = abapNode.Item;
                        // Unlike the user menu branch, SAP menu roots are not limited by app type
                        // or by the side panel flag.
                        if (!node.IsHidden && !node.IsMenuEntry && !node.ParentId.IsSet() && !node.DisplayName.StartsWith("@"))
                            result.Add(node);
                    }
                }
            }

            if (useFavMenu)
            {
                lock (_flatFavoritesMenuTree)
                {
                    foreach (ABAPNavigationTreeNode abapNode in _flatFavoritesMenuTree.Values)
                    {
                        NavigationNode node = abapNode.Item;
                        // Favorites roots are taken without the hidden, menu-entry or name checks
                        // applied to the other sources.
                        if (!node.ParentId.IsSet())
                            result.Add(node);
                    }
                }
            }

            // Key and list are stored together, so a matching key always comes with the list built
            // for it.
            _childrenCacheKey = currentCacheKey;
            _childrenCache = result;
            return _childrenCache;
        }

        private IList<Node> GetChildren(string filter)
        {
            List<Node> entries = new List<Node>();
            var flatTree = _flatUserMenusTree ?? _flatSapMenusTree;
            if (flatTree != null)
            {
                lock (flatTree)
                {
                    try
                    {
                        foreach (ABAPNavigationTreeNode abapNode in flatTree.Values)
                        {
                            NavigationNode node = abapNode.Item;
                            if (!node.ParentId.IsSet() && !node.IsServiceMap && !node.IsHidden && filter.Equals(node.DisplayName))
                            {
                                entries.Add(node);
                            }
                        }

                    }
                    catch (InvalidOperationException ex)
                    {
                        // An enumeration that fails because the dictionary changed meanwhile is
                        // logged, and the entries found so far are returned.
                        DebugUtil.IgnoreException(ex, "?");
                        Log.Warn("NwbcRuntime: issue with async modification for flatTree");
                    }
                }
            }
            return entries;
        }

        /// <summary>
        /// Returns root nodes flagged as menu entries, from the user menu only, skipping service
        /// maps and hidden nodes. ExtractMenuTree later removes the "@" containers from this list.
        /// </summary>
        private IList<Node> GetMenuChildren()
        {
            List<Node> entries = new List<Node>();
            if (_flatUserMenusTree != null)
            {
                lock (_flatUserMenusTree)
                {
                    foreach (ABAPNavigationTreeNode abapNode in _flatUserMenusTree.Values)
                    {
                        NavigationNode node = abapNode.Item;
                        if (!node.ParentId.IsSet() && !node.IsServiceMap && !node.IsHidden && node.IsMenuEntry)
                        {
                            entries.Add(node);
                        }
                    }
                }
            }
            return entries;
        }

        /// <summary>
        /// The four menu getters differ only in the filter. A filter constant selects the children
        /// of that container, and null selects all top-level menu entries.
        /// </summary>
        internal override async System.Threading.Tasks.Task<ICollection<Node>> GetPersonalizeMenu()
        {
            return await ExtractMenuTree(MENU_FILTER_PERSONALIZE);
        }

        internal override async System.Threading.Tasks.Task<ICollection<Node>> GetHelpMenu()
        {
            return await ExtractMenuTree(MENU_FILTER_HELP);
        }

        internal override async System.Threading.Tasks.Task<ICollection<Node>> GetSearchCategoryMenu()
        {
            return await ExtractMenuTree(MENU_FILTER_SEARCH);
        }

        internal override async System.Threading.Tasks.Task<ICollection<Node>> GetMenuEntries()
        {
            return await ExtractMenuTree(null);
        }

        /// <summary>
        /// Collects favorites one level below a top-level entry. A node qualifies when it has a
        /// parent id, a linked Parent object, and that parent has a null ParentId. Each match is
        /// wrapped in a new NavigationMenu.
        /// </summary>
        public override IList<Node> GetFavoritesMenuChildren()
        {
            var result = new List<Node>();
            if (_flatFavoritesMenuTree != null)
            {
                lock (_flatFavoritesMenuTree)
                {
                    foreach (var abapNode in _flatFavoritesMenuTree.Values)
                    {
                        NavigationNode node = abapNode.Item;
                        if (node.ParentId.IsSet() && node.Parent != null && ((NavigationNode)node.Parent).ParentId == null)
                            result.Add(new NavigationMenu(node));

                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The setup methods replace the whole dictionary reference. A reader already locked on the
        /// old instance keeps enumerating that instance.
        /// </summary>
        private void SetupUserMenuTree(List<NavigationNode> abapNavigationTree)
        {
            _flatUserMenusTree = CreateTreeFromFlatList(abapNavigationTree);
        }

        /// <summary>
        /// disableNodes marks every node disabled, which is used for an invalid SAP menu.
        /// replaceOldNodesByNew lets these nodes overwrite same-Id entries in the Id cache.
        /// </summary>
        private void SetupSapMenusTree(List<NavigationNode> abapNavigationTree, bool disableNodes,
            bool replaceOldNodesByNew)
        {
            _flatSapMenusTree = CreateTreeFromFlatList(abapNavigationTree, disableNodes, replaceOldNodesByNew);
        }

        private void SetupSapFavoritesTree(List<NavigationNode> abapNavigationTree)
        {
            _flatFavoritesMenuTree = CreateTreeFromFlatList(abapNavigationTree);
        }

        /// <summary>
        /// Waits 60 seconds, then reloads the SAP menu on a pool thread with a canvas refresh.
        /// Callers do not await it, so they continue at once. Any exception is caught and logged
        /// here.
        /// </summary>
        private async Task AsyncBackgroundLoadSapMenu()
        {
            try
            {
                await System.Threading.Tasks.Task.Delay(60000);
                await System.Threading.Tasks.Task.Run(async () =>
                {
                    Log.Verbose("Starting reloading of SAP Menu: ");
                    await ReloadAndParseSapMenuTree(true);
                    Log.Verbose("Finished reloading of SAP Menu ");
                });
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Avoided potential AsyncVoid crash");
            }
        }

        /// <summary>
        /// Chooses the SAP menu or the user menu as the tree to load, measures the load, and parses
        /// the content only on success. Returns the success flag plus, on failure, a short error
        /// text taken from the content. A parse error is logged inside ParseAndSetupTree and does
        /// not change the returned flag.
        /// </summary>
        public override async System.Threading.Tasks.Task<KeyValuePair<bool, string>> TryToLoadAndParseNavigationTree(SystemInfo systemInfo)
        {
            var cacheType = NwbcRuntime.UseSapMenuTreeInsteadOfRoleTree
                ? CacheManagerType.SapMenu
                : CacheManagerType.UserMenu;

            string errorDetails = null;

            PerformanceKpiBits bits = new PerformanceKpiBits();
            bits.Set(PerformanceKpiBits.END_TO_END_RESPONSE_TIME);
            bits.Set(PerformanceKpiBits.CPU_MEMORY_CHANGES);
            PerformanceMeasurement.StartMeasurement(PerformanceMeasurement.MeasurementScenario.NAVIGATION_TREE_LOADING,
                bits);
            var result = await TryToLoadNavigationTree(cacheType);
            PerformanceMeasurement.StopMeasurement(PerformanceMeasurement.MeasurementScenario.NAVIGATION_TREE_LOADING);
            var treeContent = result.Value;
            bool isOk = result.Key;
            if (isOk)
            {
                // No informer is registered for this parse.
                var informers = new List<IParserInformer>();
                ParseAndSetupTree(treeContent, informers);
            }
            else
            {
                errorDetails = ReturnErrorDetails(treeContent);
            }

            return new KeyValuePair<bool, string>(isOk, errorDetails);
        }

        /// <summary>
        /// Returns at most the first 600 characters of a string response. For a stream, the stream
        /// itself is described only when it is no longer than 600 bytes; otherwise a fixed message
        /// is returned. Any failure, such as null content hitting the stream cast, gives null.
        /// </summary>
        private static string ReturnErrorDetails(object treeContent)
        {
            string errorDetails;
            try
            {
                if (treeContent is string)
                {
                    errorDetails = ((string)treeContent).IsSet() && ((string)treeContent).Length > 600 ? ((string)treeContent).Substring(0, 600) : treeContent as string ;
                }
                else
                {
                    long streamLength = ((Stream)treeContent).Length;
                    errorDetails = streamLength <= 600 ? ((Stream)treeContent).ToString() : "Navigation tree content is not available";
                }
            }
            catch (Exception ex)
            {
                Log.Verbose("Not possible to return error details while reading tree content", ex.Message);
                errorDetails = null;
            }

            return errorDetails;
        }

        /// <summary>
        /// Reads the tree XML from a string or a MemoryStream and runs the parser up to three
        /// times, because one response can carry several trees one after another. Each parsed tree
        /// is set up right away. Errors are logged rather than thrown, and a content stream is
        /// closed in every case.
        /// </summary>
        internal void ParseAndSetupTree(object treeContent, List<IParserInformer> informers)
        {
            int childrenCount = 0;
            StringReader treeAsReader = null;
            XmlReader reader = null;
            StreamReader streamReader = null;
            try
            {
                Log.Verbose("Start of parsing navigation tree");
                // A string is read through XmlTextReader with DTDs ignored. The stream path uses
                // reader settings that skip whitespace.
                if (treeContent is string)
                {
                    treeAsReader = new StringReader(treeContent as string);
                    reader = new XmlTextReader(treeAsReader);
                    Log.Verbose("Parsing will be done using tree content as string");
                    ((XmlTextReader)reader).DtdProcessing = DtdProcessing.Ignore;
                }
                else // (treeContent is MemoryStream)
                {
                    var settings = new XmlReaderSettings()
                    {
                        IgnoreWhitespace = true
                    };

                    ((MemoryStream)treeContent).Position = 0;
                    // The content is rewound and copied, so the parser reads its own stream from
                    // position 0. SetupTree can then rewind the original for validation and
                    // caching.
                    var streamed = new MemoryStream();
                    ((MemoryStream)treeContent).CopyTo(streamed);
                    streamed.Position = 0;

                    // The true argument lets StreamReader detect the encoding from a byte order
                    // mark.
                    streamReader = new StreamReader(streamed, true);
                    reader = XmlReader.Create(streamReader, settings);
                    Log.Verbose("Parsing will be done using tree content as stream");
                }

                NavigationNodeType navigationNodeType;
                var navigationTreeAsList = new List<NavigationNode>();

                // The transaction index is emptied first, because CreateTreeFromFlatList only adds
                // keys that are not present yet.
                _transactionNodes.Clear();

                // The reader is passed by ref, so each call continues where the previous one
                // stopped. The out value tells which tree was read. An empty list means there was
                // no further tree, and nothing is set up.
                ABAPNavigationTreeParser.Parse(ref reader, navigationTreeAsList, Connection, informers, false,
                    out navigationNodeType);
                if (navigationTreeAsList.Count > 0)
                {
                    Log.Verbose("Parsing of navigation tree with type: " + navigationNodeType.ToString() +
                                " is done; count of menu nodes is " + navigationTreeAsList.Count);
                    childrenCount += navigationTreeAsList.Count;
                    // SetupTree clears the shared list at its end, which keeps the nodes of this
                    // tree out of the next parse pass.
                    SetupTree(navigationNodeType, navigationTreeAsList, treeContent);
                }

                // Second pass, same pattern, for the next tree in the content.
                ABAPNavigationTreeParser.Parse(ref reader, navigationTreeAsList, Connection, informers, false,
                    out navigationNodeType);
                if (navigationTreeAsList.Count > 0)
                {
                    Log.Verbose("Parsing of navigation tree with type: " + navigationNodeType.ToString() +
                                " is done; count of menu nodes is " + navigationTreeAsList.Count);
                    childrenCount += navigationTreeAsList.Count;
                    SetupTree(navigationNodeType, navigationTreeAsList, treeContent);
                }

                // Third and last pass; any tree beyond this one is not read.
                ABAPNavigationTreeParser.Parse(ref reader, navigationTreeAsList, Connection, informers, false,
                    out navigationNodeType);
                if (navigationTreeAsList.Count > 0)
                {
                    Log.Verbose("Parsing of navigation tree with type: " + navigationNodeType.ToString() +
                                " is done; count of menu nodes is " + navigationTreeAsList.Count);
                    childrenCount += navigationTreeAsList.Count;
                    SetupTree(navigationNodeType, navigationTreeAsList, treeContent);
                }

                Log.Verbose("Navigation tree is parsed and setup successfully");
            }
            catch (Exception ex)
            {
                // An error ends the remaining passes. Trees already set up stay in place.
                Log.Warn("ParseAndSetupTree: ", ex);
            }
            finally
            {
                // The content stream is closed here, so callers cannot read it again after
                // parsing.
                if (treeContent is Stream)
                {
                    ((Stream)treeContent).Close();
                    ((Stream)treeContent).Dispose();
                }

                reader?.Close();
                reader?.Dispose();
                treeAsReader?.Close();
                treeAsReader?.Dispose();
                streamReader?.Close();
                streamReader?.Dispose();
                // Forces a full garbage collection after the readers and streams are released.
                GC.Collect();
            }
        }

        /// <summary>
        /// Installs one parsed tree into its dictionary and writes valid content to the disk cache
        /// under the keys TryToGetNavTreeFromCache reads. The user menu uses system alias plus
        /// client, with the user. The SAP menu uses full name plus client, with the system name.
        /// Favorites are installed but not cached here.
        /// </summary>
        private void SetupTree(NavigationNodeType type, List<NavigationNode> menu, object treeContent)
        {
            // The stream is rewound so that validation and the cache update both start reading at
            // the beginning.
            if (treeContent is Stream)
                NwbcRuntimeUtil.SetStreamToBegin(treeContent as Stream);
            NwbcConnection nwbcConnection = (NwbcConnection)Connection;
            switch (type)
            {
                case NavigationNodeType.UserMenuTree:
                    SetupUserMenuTree(menu);
                    UpdateCache(treeContent,
                        this.InternalGetSysParamValue(SystemInfoParamT.SYSPARAM_SYSTEM_ALIAS) +
                        this.InternalGetSysParamValue(SystemInfoParamT.SYSPARAM_CLIENT), 
                        this.InternalGetSysParamValue(SystemInfoParamT.SYSPARAM_USER), CacheManagerType.UserMenu);
                    break;
                case NavigationNodeType.SapMenuTree:

                    // An invalid SAP menu is still installed, but with every node disabled, and it
                    // is not written to the cache.
                    bool isSapMenuValid = NwbcRuntimeUtil.IsSapMenuValid(treeContent);
                    SetupSapMenusTree(menu, !isSapMenuValid, true);
                    if (isSapMenuValid)
                    {
                        UpdateCache(treeContent,
                            this.InternalGetSysParamValue(SystemInfoParamT.SYSPARAM_FULLNAME) +
                            this.InternalGetSysParamValue(SystemInfoParamT.SYSPARAM_CLIENT), 
                            this.InternalGetSysParamValue(SystemInfoParamT.SYSPARAM_SYSTEMNAME), 
                            CacheManagerType.SapMenu);
                    }
                    else
                    {
                        // Background reloads are attempted while the connection's counter is below
                        // 2 and asynchronous requests are enabled. From the third invalid load on,
                        // an error dialog is shown instead.
                        if (NwbcConnection.ReloadCounter < 2)
                        {
                            Log.Verbose("Navigation tree is invalid, try to load Tree asynchronously again");
                            if (NwbcConnection.RequestValidSapMenuAsynchron)
                            {
                                NwbcRuntimeUtil.ShowMessageAndRefresh(NwbcTextID.SH_REFRESH_CVS_BEFORE_RELOAD,
                                    NwbcTextID.SH_MESSAGE_TYPE_WARNING, false, 2);
                                // Not awaited: the reload runs after its own 60 second delay while
                                // setup continues here.
                                AsyncBackgroundLoadSapMenu();
                                NwbcConnection.ReloadCounter = NwbcConnection.ReloadCounter + 1;
                            }
                        }
                        else
                        {
                            String popupTitle = Translation.Get(NwbcTextID.SH_MESSAGE_TYPE_WARNING);
                            String message = Translation.Get(NwbcTextID.SH_REFRESH_CVS_BEFORE_RELOAD);
                            NwbcRuntimeUtil.ShowErrorDialog(popupTitle, message);
                        }
                    }
                    break;
                case NavigationNodeType.FavoritesTree:
                    SetupSapFavoritesTree(menu);
                    break;
            }
            // Clearing the caller's list is required because ParseAndSetupTree reuses the same
            // list for its next parse pass.
            menu.Clear();
        }

        /// <summary>
        /// Turns the parser's flat node list into a dictionary keyed by ObjectId, then links each
        /// node to its parent and to its side-panel owner inside that dictionary. Along the way it
        /// fills the transaction index and the Id cache. Duplicate ObjectIds keep the first node,
        /// and null entries are not added.
        /// </summary>
        private Dictionary<string, ABAPNavigationTreeNode> CreateTreeFromFlatList(IEnumerable<NavigationNode> listOfNavigationEntries,
            bool invalidateAllNodes, bool replaceOldNodesByNew)
        {
            Dictionary<string, ABAPNavigationTreeNode> tempCacheTree = new Dictionary<string, ABAPNavigationTreeNode>();
            lock (tempCacheTree)
            {
                foreach (NavigationNode node in listOfNavigationEntries)
                {
                    if (invalidateAllNodes) node.SetDisabled(true);

                    if (node != null && tempCacheTree.ContainsKey(node.ObjectId))
                    {
                        continue;
                    }

                    if (node != null)
                    {
                        ABAPNavigationTreeNode item = new ABAPNavigationTreeNode(node);

                        tempCacheTree.Add(node.ObjectId, item);

                        // Only transaction nodes that are not side panels are indexed. Each is
                        // registered under up to three keys, most specific first. For transaction
                        // T1 on host h, client 100, system S1, the keys are "T1|h|100", "T1|S1"
                        // and "T1". A key already present keeps its earlier node.
                        if (node.AppType == AppType.Transaction && !node.IsSidePanel)
                        {
                            var transactionNodeInfo = new SapguiUrl(node.Url);
                            if (transactionNodeInfo.Host.IsSet())
                            {
                                var hostKey = transactionNodeInfo.Transaction + "|" + transactionNodeInfo.Host + "|" + transactionNodeInfo.Client;
                                if (_transactionNodes != null && !_transactionNodes.ContainsKey(hostKey))
                                    _transactionNodes.Add(hostKey, node);
                            }
                            if (transactionNodeInfo.SystemId.IsSet())
                            {
                                var sidKey = transactionNodeInfo.Transaction + "|" + transactionNodeInfo.SystemId;
                                if (_transactionNodes != null && !_transactionNodes.ContainsKey(sidKey))
                                    _transactionNodes.Add(sidKey, node);
                            }
                            if (transactionNodeInfo.Transaction.IsSet())
                            {
                                var transactionOnlyKey = transactionNodeInfo.Transaction;
                                if (_transactionNodes != null && !_transactionNodes.ContainsKey(transactionOnlyKey))
                                    _transactionNodes.Add(transactionOnlyKey, node);
                            }
                        }

                        // The Id cache replaces an existing Id only when replaceOldNodesByNew is
                        // set; otherwise the first node registered under that Id stays.
                        if (!_cachedAbapNavigationTrees.ContainsKey(node.Id))
                            _cachedAbapNavigationTrees.Add(node.Id, node);
                        else if (_cachedAbapNavigationTrees.ContainsKey(node.Id) & replaceOldNodesByNew)
                        {
                            _cachedAbapNavigationTrees.Remove(node.Id);
                            _cachedAbapNavigationTrees.Add(node.Id, node);
                        }
                    }
                }

            }

            // Linking runs as a second pass, so a parent listed after its child is still found.
            foreach (KeyValuePair<string, ABAPNavigationTreeNode> abapNode in tempCacheTree)
            {
                ABAPNavigationTreeNode item = abapNode.Value;
                NavigationNode nav = item.Item;

                // A parent id that names no node in this list is cleared. That turns the node into
                // a root, which GetChildren and the menu getters then pick up.
                if (!string.IsNullOrEmpty(nav.ParentId))
                {
                    if (tempCacheTree.ContainsKey(nav.ParentId))
                    {
                        ABAPNavigationTreeNode parent = tempCacheTree[nav.ParentId];
                        parent.AddChildrenNode(nav);
                    }
                    else
                    {
                        nav.SetParentId(null);
                    }
                }

                // A side panel is attached to the node named by its RefId. A side panel whose
                // RefId is not in the list stays unattached but remains in the dictionary.
                if (nav.IsSidePanel && !string.IsNullOrEmpty(nav.RefId))
                {
                    if (tempCacheTree.ContainsKey(nav.RefId))
                    {
                        ABAPNavigationTreeNode parent = tempCacheTree[nav.RefId];
                        parent.AddNodeSpecificSidePanel(nav);
                    }
                }
            }
            return tempCacheTree;
        }

        /// <summary>
        /// This async override passes NavigationNodeType.Unknown, so only the Id cache and then the
        /// user menu are searched.
        /// </summary>
        public override async Task<Node> GetNodeById(string id)
        {
            return GetNodeById(id, NavigationNodeType.Unknown);
        }

        /// <summary>
        /// Searches the dictionary of the given type by ObjectId key first, then the Id-keyed
        /// cache, then the user menu by ObjectId, so one string is tried against both key kinds.
        /// Returns null for a null id or when nothing matches.
        /// </summary>
        public Node GetNodeById(string id, NavigationNodeType type)
        {
            if(id == null) return null;

            switch (type)
            {
                case NavigationNodeType.UserMenuTree:
                    if (_flatUserMenusTree != null && _flatUserMenusTree.ContainsKey(id))
                        return _flatUserMenusTree[id].Item;
                    break;
                case NavigationNodeType.SapMenuTree:
                    if (_flatSapMenusTree != null && _flatSapMenusTree.ContainsKey(id))
                        return _flatSapMenusTree[id].Item;
                    break;
                case NavigationNodeType.FavoritesTree:
                    if (_flatFavoritesMenuTree != null && _flatFavoritesMenuTree.ContainsKey(id))
                        return _flatFavoritesMenuTree[id].Item;
                    break;
            }
            if (_cachedAbapNavigationTrees != null && _cachedAbapNavigationTrees.ContainsKey(id))
            {
                return _cachedAbapNavigationTrees[id];
            }

            if (_flatUserMenusTree != null && _flatUserMenusTree.ContainsKey(id))
                return _flatUserMenusTree[id].Item;

            return null;
        }

        /// <summary>
        /// Searches only the Id-keyed cache. A null or empty id, or a missing entry, gives null.
        /// </summary>
        public override Node GetNodeByUniqueId(string id)
        {
            if (_cachedAbapNavigationTrees == null || String.IsNullOrEmpty(id)) return null;

            if (_cachedAbapNavigationTrees.ContainsKey(id))
                return _cachedAbapNavigationTrees[id];

            return null;
        }

        /// <summary>
        /// Collects nodes matching the canvas type and URL, first from the Id cache and then from
        /// the user menu. The result is sorted by DisplayPath when it holds more than one node.
        /// </summary>
        public override List<Node> FindMatchingNodes(CanvasAppType canvasAppType, string url)
        {
            var matchingNodes = new List<Node>();
            if (_cachedAbapNavigationTrees != null)
            {
                //parallel
                Parallel.ForEach(_cachedAbapNavigationTrees.Values, (node) =>
                {
                    if (node.Matches(canvasAppType, url))
                    {
                        lock (matchingNodes)
                        {
                            matchingNodes.Add(node);
                        }
                    }
                });
            }

            // BW IBNs might only be in flatUserMenusTree, but not in CacheTree, because of duplicates found later
            if (_flatUserMenusTree != null)
            {
                Parallel.ForEach(_flatUserMenusTree.Values, (treeNode) =>
                {
                    if (treeNode.Item.Matches(canvasAppType, url))
                    {
                        lock (matchingNodes)
                        {
                            // A node already found through the Id cache is not added a second
                            // time.
                            if (!matchingNodes.Contains(treeNode.Item))
                                matchingNodes.Add(treeNode.Item);
                        }
                    }
                });
            }

            if (matchingNodes.Count > 1)
                matchingNodes = matchingNodes.OrderBy(n => n.DisplayPath).ToList();
            return matchingNodes;
        }

        /// <summary>
        /// Returns the side panels attached to a user menu node. The ObjectId finds the entry, and
        /// the unique id must equal its item id. A mismatch or an unknown id gives null.
        /// </summary>
        public IList<Node> GetNodeSpecificSidePanels(string objectId, string uniqueId)
        {
            if (objectId == null)
                return null;

            if (_flatUserMenusTree != null && _flatUserMenusTree.ContainsKey(objectId))
            {
                var node = _flatUserMenusTree[objectId];
                if (!node.GetItemId().Equals(uniqueId))
                    return null;
                return node.NodeSpecificSidePanels();
            }
            return null;
        }

        /// <summary>
        /// Looks for the node in the user menu, then the SAP menu, then favorites, accepting only
        /// an entry whose item id equals uniqueId. Children for which the filter returns true are
        /// left out. Returns an empty list when nothing is found, and null only for a null
        /// objectId.
        /// </summary>
        public IList<Node> GetChildrenById(string objectId, string uniqueId,
            NavigationNode.ChildrenFilter filter)
        {
            if (objectId == null)
                return null;

            HashSet<NavigationNode> children = null;

            if (_flatUserMenusTree != null && _flatUserMenusTree.ContainsKey(objectId))
            {
                var node = _flatUserMenusTree[objectId];
                // If the user menu holds the ObjectId but the unique id differs, children stays
                // null and the next tree is tried.
                if (node.GetItemId().Equals(uniqueId)) children = node.GetChildren();
            }

            if (children == null && _flatSapMenusTree != null && _flatSapMenusTree.ContainsKey(objectId))
            {
                var node = _flatSapMenusTree[objectId];
                if (node.GetItemId().Equals(uniqueId)) children = node.GetChildren();
            }

            if (children == null && _flatFavoritesMenuTree != null && _flatFavoritesMenuTree.ContainsKey(objectId))
            {
                var node = _flatFavoritesMenuTree[objectId];
                if (node.GetItemId().Equals(uniqueId)) children = node.GetChildren();
            }

            if (children != null && children.Count > 0)
            {
                var recodes = new List<Node>(children.Count);
                foreach (var child in children)
                {
                    if (!filter(child))
                    {
                        recodes.Add(child);
                    }
                }

                return recodes;
            }

            return new List<Node>();
        }

        /// <summary>
        /// Resolves an object-based navigation request through the EPCM object navigation service,
        /// checking the EPCM disk cache first, then navigates to the parsed target. Returns true
        /// after navigating, or when the test simulator suppresses navigation. Otherwise it shows
        /// an error and returns false.
        /// </summary>
        internal override async System.Threading.Tasks.Task<bool> ResolveAndNavigateOBN(OBNResolvingRequest requestData)
        {
            var cacheManager = CacheManagerFactory.GetCacheManager(CacheManagerType.EPCM);
            cacheManager.LoadCache();
            NwbcConnection nwbcConnection = (NwbcConnection)this.Connection;
            // The key covers the system alias and every request field, so a cached answer is
            // reused only for an identical request.
            var cacheKey = CalcObnCacheKey(nwbcConnection, requestData);
            var cachedEntryFound = false;
            NWBCCacheEntry cacheEntry = cacheManager.GetCacheEntry(cacheKey);
            string response;
            bool isOk;

            if (cacheManager.IsCacheFileExistsForEntry(cacheEntry))
            {
                Log.Debug(" The NavigationResolvingResult is loaded from Cache: \n" + cacheEntry + "\n");
                response = (string)cacheManager.GetContent(cacheEntry);
                // A cache hit counts as successful and is not written back to the cache later.
                isOk = true;
                cachedEntryFound = isOk;
            }
            else
            {
                string fullBaseUrl = this.InternalGetSysParamValue(SystemInfoParamT.SYSPARAM_BASEURL);
                // The base URL system parameter is preferred; the connection URL is used when that
                // parameter is not set.
                string url = (fullBaseUrl.IsSet() ? fullBaseUrl : NwbcConnectionUrl) + "~api/EPCM_DO_OBJECT_BASED_NAVIGATE";
                UrlTools.AppendToUrl("nwbc_context=", requestData.DecodedNwbcContext, ref url);
                UrlTools.AppendToUrl("system_alias=", requestData.SystemAlias, ref url);
                UrlTools.AppendToUrl("business_object_name=", requestData.ObjectName, ref url);
                UrlTools.AppendToUrl("operation=", requestData.MethodName, ref url);
                UrlTools.AppendToUrl("object_value=", requestData.UnescapedParameters, ref url);
                UrlTools.AppendToUrl("resolving_mode=", requestData.ResolvingMode, ref url);
                Log.Debug(" Resolving NavigationResolvingResult by SERVER: url=[\t" + url + "\t]");
                var asStringQuery = requestData.PostBody == null ? "" : requestData.PostBody.AsStringQuery;
                using (var responseData = await WebUtil.SendHttpRequestAsync(url, Connection, "GET", true, 
                    asStringQuery, false, 120000, true, false, true,true))
                {
                    isOk = responseData.IsSuccessful;
                    response = responseData.ContentString;
                }
                Log.Debug(" The NavigationResolvingResult information is loaded from SERVER with state=" + isOk);
            }

            Log.Debug(" OBN Response:");
            Log.Debug(response);
            Log.Debug(" Parse response OBN XML and navigate ");
            NavigationResolvingResult resolvingResult;
            if (isOk && !string.IsNullOrEmpty(response))
            {
                // A successful response that does not contain the service name is rejected as not
                // coming from that service.
                if (!response.Contains("EPCM_DO_OBJECT_BASED_NAVIGATE"))
                {
                    Log.Error("EPCM_DO_OBJECT_BASED_NAVIGATE Resolving failed. Response does not come from EPCM_DO_OBJECT_BASED_NAVIGATE service. Response contains folowing data:" + response);
                    ShowError(requestData);
                    if (TestContentSimulator.Instance.DoNotNavigate) return true;
                    return false;
                }
                resolvingResult = AbapNavigationResolvingResult.Parse(response, nwbcConnection, requestData.DecodedNwbcContext);
                if (resolvingResult != null)
                {
                    // Only answers the server marks as cacheable, and that did not come from the
                    // cache, are stored.
                    if (resolvingResult.Cacheable && !cachedEntryFound)
                        UpdateCache(response, cacheKey, string.Empty, CacheManagerType.EPCM);

                    // ok, resolving seams to be fine, navigate now
                    await NavigateToTarget(requestData, resolvingResult);
                    return true;
                }
            }

            if (TestContentSimulator.Instance.DoNotNavigate) return true;
            ShowError(requestData);
            return false;
        }

        /// <summary>
        /// Builds a "~"-separated key from a fixed prefix, system alias, context, location, mode
        /// name and post body. Empty fields keep their separators, so field positions never shift.
        /// Alias SYS, no context, location L, mode M and no body give "EPCM.doNavigate~SYS~~L~M~".
        /// </summary>
        public static string CalcDoNavigateCacheKey(NwbcConnection connection, string decodedNwbcContext, string location, EpcmNavMode mode, UrlQueryString postBody)
        {
            var cacheKey = "EPCM.doNavigate";
            cacheKey += "~";
            cacheKey += connection.Backend.GetSysParamValue(SystemInfoParamT.SYSPARAM_SYSTEM_ALIAS);
            cacheKey += "~";
            if (!String.IsNullOrEmpty(decodedNwbcContext)) cacheKey += decodedNwbcContext;
            cacheKey += "~";
            if (!String.IsNullOrEmpty(location)) cacheKey += location;
            cacheKey += "~";
            cacheKey += mode.ToString();
            cacheKey += "~";
            if (postBody.IsSet()) cacheKey += postBody.AsStringQuery;
            return cacheKey;
        }

        /// <summary>
        /// Same scheme for object-based navigation, with eight separated fields after the prefix:
        /// backend alias, context, request alias, object name, method, parameters, post body and
        /// resolving mode.
        /// </summary>
        public static string CalcObnCacheKey(NwbcConnection nwbcConnection, OBNResolvingRequest requestData)
        {
            var cacheKey = "EPCM.doObjBasedNavigate";
            cacheKey += "~";
            cacheKey += nwbcConnection.Backend.GetSysParamValue(SystemInfoParamT.SYSPARAM_SYSTEM_ALIAS);
            cacheKey += "~";
            if (!String.IsNullOrEmpty(requestData.DecodedNwbcContext)) cacheKey += requestData.DecodedNwbcContext;
            cacheKey += "~";
            if (!String.IsNullOrEmpty(requestData.SystemAlias)) cacheKey += requestData.SystemAlias;
            cacheKey += "~";
            if (!String.IsNullOrEmpty(requestData.ObjectName)) cacheKey += requestData.ObjectName;
            cacheKey += "~";
            if (!String.IsNullOrEmpty(requestData.MethodName)) cacheKey += requestData.MethodName;
            cacheKey += "~";
            if (!String.IsNullOrEmpty(requestData.UnescapedParameters)) cacheKey += requestData.UnescapedParameters;
            cacheKey += "~";
            if (requestData.PostBody.IsSet()) cacheKey += requestData.PostBody.AsStringQuery;
            cacheKey += "~";
            if (!string.IsNullOrEmpty(requestData.ResolvingMode)) cacheKey += requestData.ResolvingMode;
            return cacheKey;
        }

        /// <summary>
        /// Resolves a target through the EPCM navigate service of the given connection. When that
        /// connection is not an NwbcConnection, this root's connection is used instead. A cached
        /// answer is used only when it is valid XML. Returns the parsed result, or null after an
        /// optional error dialog.
        /// </summary>
        private async Task<NavigationResolvingResult> ResolveEPCMDoNavigate(NavTargetResolvingRequest requestData, 
            string decodedNwbcContext, string windowTitle, string windowAttr, 
            string postBody, string lastNavigationTargetUrl, Connection connection)
        {
            var nwbcConnection = connection as NwbcConnection ?? NwbcConnection;

            var location = requestData.NavigationTarget;
            var mode = requestData.Mode.ToEpcmNavMode();

            var cacheKey = CalcDoNavigateCacheKey(nwbcConnection, decodedNwbcContext, 
                location, mode, new UrlQueryString(postBody));

            string response = null;
            var isOk = false;
            var cachedEntryFound = false;
            var cacheManager = CacheManagerFactory.GetCacheManager(CacheManagerType.EPCM);
            cacheManager.LoadCache();
            NWBCCacheEntry cacheEntry = cacheManager.GetCacheEntry(cacheKey);
            if (cacheManager.IsCacheFileExistsForEntry(cacheEntry))
            {
                Log.Debug(" The Resolved EPCM_DO_NAVIGATE is loaded from Cache: \n" + cacheEntry + "\n");
                response = (string)cacheManager.GetContent(cacheEntry);
                isOk = WebUtil.IsValidXml(response);
                cachedEntryFound = isOk;
            }

            // The server is asked whenever the cache gave nothing usable: no entry, invalid XML or
            // empty content.
            if (!isOk || string.IsNullOrEmpty(response)) // xml ok == cache miss
            {
                string baseUrl = nwbcConnection.Backend.GetSysParamValue(SystemInfoParamT.SYSPARAM_BASEURL);
                string url = (baseUrl.IsSet() ? baseUrl : NwbcConnectionUrl) + "~api/EPCM_DO_NAVIGATE";
                if (!url.IsSet()) return null;
                UrlTools.AppendToUrl("nwbc_context=", decodedNwbcContext, ref url);
                // The context goes out under two parameter names, the second one only when the
                // context is set.
                if (decodedNwbcContext.IsSet()) UrlTools.AppendToUrl("sap-nwbc-context=", decodedNwbcContext, ref url);
                UrlTools.AppendToUrl("target=", location, ref url);
                UrlTools.AppendToUrl("resume_url=", lastNavigationTargetUrl, ref url);
                // The mode is sent as its integer value.
                UrlTools.AppendToUrl("mode=", ((int)mode).ToString(), ref url);
                UrlTools.AppendToUrl("windows_features=", windowAttr, ref url);
                UrlTools.AppendToUrl("windows_title=", windowTitle, ref url);

                Log.Debug("Resolving ResolveEPCMDoNavigate by SERVER: url=[\t" + url + "\t]");

                using (var responseData = await WebUtil.SendHttpRequestAsync(url, nwbcConnection, "GET", true, postBody, false, 120000, true, false, true,true))
                {
                    // An answer that is not valid XML leaves isOk false, so the failure path below
                    // runs.
                    if (WebUtil.IsValidXml(responseData))
                    {
                        isOk = responseData.IsSuccessful;
                        response = responseData.ContentString;
                    }
                    else
                    {
                        Log.Error("EPCM_DO_OBJECT_BASED_NAVIGATE Resolving failed. Response is invalid. Response contains folowing data:" + response);
                    }
                }
                Log.Debug(" The ResolveEPCMDoNavigate information is loaded from SERVER with state=" + isOk);
            }
            Log.Debug(" ResolveEPCMDoNavigate Response:");
            Log.Debug(response);

            if (isOk && !string.IsNullOrEmpty(response))
            {
                Log.Debug("Resolving response is OK and will be parsed.");
                var navigation = AbapNavigationResolvingResult.Parse(response, nwbcConnection, decodedNwbcContext);
                SessionId sessionId = requestData.Session != null ? requestData.Session.Id : null;
                // An unresolved answer is still accepted when a suspended URL exists for the
                // session, so GetTargetNode can resume it.
                if (!navigation.Unresolved || (navigation.Unresolved && RuntimeServices.UiCallbacks.SuspendedURLExists(sessionId)))
                {     
                    // Answers that suspend the session, are unresolved, or came from the cache are
                    // never written to the cache.
                    if (navigation.Cacheable && !navigation.SuspendCurrentSession && !cachedEntryFound && !navigation.Unresolved)
                    {
                        Log.Debug("Cache is getting update with new resolving response");
                        UpdateCache(response, cacheKey, string.Empty, CacheManagerType.EPCM);
                    }

                    ObnNode node = navigation.TargetNode as ObnNode;
                    // An OBN target without a display name takes the window title, when one is
                    // given.
                    if (node != null && !node.DisplayName.IsSet() && windowTitle.IsSet())
                    {
                        node.Change.DisplayName = windowTitle;
                    }

                    return navigation;
                }
            }

            Log.Debug("OBN resolving is failed by server");
            // The error text shown in the dialog is taken from the server response.
            var localNavigationResolvingResult = AbapNavigationResolvingResult.Error(response);
            String popupTitle = Translation.Get(NwbcTextID.SH_NO_CONTENT_TEXT);
            String message = Translation.Get(NwbcTextID.TXTID_FND_NAVIGATION_FAILED2,location ?? "", localNavigationResolvingResult.ErrorText);
            // No dialog is shown when the target is a fallback scenario on a secondary ABAP
            // connection; Resolve then simply gets null.
            if (!IsFallBackScenario(requestData.NavigationTarget, connection))
                NwbcRuntimeUtil.ShowErrorDialog(popupTitle, message);
            Log.Debug("Null is returning");
            return null;
        }

        /// <summary>
        /// True when the target starts with obn, ls-obn or roles, compared case-insensitively, and
        /// the connection is a secondary ABAP connection. Resolve uses this to retry a failed
        /// resolution on the secondary connection.
        /// </summary>
        private bool IsFallBackScenario(string navigationTarget, Connection connection)
        {
            if (!navigationTarget.IsSet() || connection == null) return false;
            var ruTarget = navigationTarget.ToLowerInvariant();
            return (ruTarget.StartsWith("obn") || ruTarget.StartsWith("ls-obn") || ruTarget.StartsWith("roles")) && connection is AbapSecondaryConnection;
        }

        /// <summary>
        /// Reads a resolve-navigation XML answer into URL, canvas type, window mode and node id.
        /// Each text value is assigned to the most recently opened element name, and unknown
        /// elements are only logged. Malformed XML is rethrown as NwbcException carrying the raw
        /// content.
        /// </summary>
        internal override void ParseResolveNavigationResult(string xml, out string resolvedUrl, out CanvasAppType nodeType, out LsapiNavMode mode, out string nodeId)
        {
            resolvedUrl = null;
            nodeType = CanvasAppType.Unknown;
            mode = LsapiNavMode.Unknown;
            nodeId = null;
            String rootElement = null;

            try
            {
                using (var reader = new XmlTextReader(new StringReader(xml)))
                {
                    reader.DtdProcessing = DtdProcessing.Ignore;
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.None:
                                break;
                            case XmlNodeType.Document:
                                break;
                            case XmlNodeType.Element:
                                rootElement = reader.Name;
                                break;
                            case XmlNodeType.EndElement:
                                break;
                            case XmlNodeType.Text:
                                {
                                    switch (rootElement)
                                    {
                                        case "URL":
                                            // The first URL text wins; later URL elements are
                                            // ignored.
                                            resolvedUrl = resolvedUrl.IsSet() ? resolvedUrl : reader.Value;
                                            break;
                                        case "OBJECT_ID":
                                            nodeId = reader.Value;
                                            break;
                                        case "CANVAS__WINDOW":
                                            switch (reader.Value)
                                            {
                                                case "main":
                                                    mode = LsapiNavMode.Root;
                                                    break;
                                                case "app":
                                                    mode = LsapiNavMode.Sub;
                                                    break;
                                                default:
                                                    Log.Debug("NwbcRuntime.RESOLVE_NAVIGATION: Unknown Canvas Window ['" + reader.Value + "']");
                                                    break;
                                            }
                                            break;
                                        case "CANVAS__TYPE":
                                            // Only TR maps to a GUI canvas. The other known types
                                            // open as URL, and any unknown type resets the result
                                            // to Unknown.
                                            switch (reader.Value)
                                            {
                                                case "BSP":
                                                    nodeType = CanvasAppType.URL;
                                                    break;
                                                case "WDA":
                                                    nodeType = CanvasAppType.URL;
                                                    break;
                                                case "URL":
                                                    nodeType = CanvasAppType.URL;
                                                    break;
                                                case "TR":
                                                    nodeType = CanvasAppType.GUI;
                                                    break;
                                                case "WUI":
                                                    nodeType = CanvasAppType.URL;
                                                    break;
                                                case "ES":
                                                    nodeType = CanvasAppType.URL;
                                                    break;
                                                default:
                                                    nodeType = CanvasAppType.Unknown;
                                                    Log.Debug("NwbcRuntime.RESOLVE_NAVIGATION: Unknown Canvas type ['" + reader.Value + "']");
                                                    break;
                                            }
                                            break;
                                        case "QUERY_PARMS":
                                            // Query parameters are appended after "?": URL "/x"
                                            // followed by QUERY_PARMS "a=1" gives "/x?a=1". If
                                            // QUERY_PARMS comes first, its text becomes the URL,
                                            // and a later URL element is then ignored.
                                            resolvedUrl = (resolvedUrl == null) ? reader.Value : resolvedUrl + "?" + reader.Value;
                                            break;
                                        case "ANSWER_CACHEABLE":
                                            // Nothing to do
                                            break;
                                        case "CLIENT__TYPE":
                                            // Nothing to do
                                            break;
                                        case "NAVIGATION_ENTRY":
                                            // Nothing to do
                                            break;
                                        default:
                                            Log.Debug("NwbcRuntime: Unknown parameter in RESOLVE_NAVIGATION => '" + rootElement + "'='" + reader.Value + "'");
                                            break;
                                    }
                                    break;
                                }
                        }
                    }

                    // wrapped gui or e.g. tabular data report may give back a relative path
                    if (resolvedUrl != null && resolvedUrl.StartsWith("/"))
                    {
                        // A relative URL gets the HOST system parameter as prefix; without an
                        // NwbcConnection it becomes null.
                        resolvedUrl = NwbcConnection != null ? this.InternalGetSysParamValue(SystemInfoParamT.SYSPARAM_HOST) + resolvedUrl : null;
                    }
                }
            }
            catch (XmlException xmle)
            {
                throw new NwbcException("Failed to parse XML! Server provides the following SystemInfo 'XML' data:[[[\r\n" + xml + "\r\n]]]", xmle);
            }
        }
        
        /// <summary>
        /// Empties the Id cache and the memoized root list, then lets the base class clear its
        /// part.
        /// </summary>
        public override void Clear()
        {
            using (new Footprint("Clear nav. tree "))
            {
                if (_cachedAbapNavigationTrees != null)
                    _cachedAbapNavigationTrees.Clear();
                _childrenCache = null;
                _childrenCacheKey = null;
                base.Clear();
            }
        }

        /// <summary>
        /// Chooses the node to navigate to and whether the current tree highlight is kept.
        /// Suspend-and-resume results resume the stored URL with the result's post body and return
        /// a null node. Otherwise the tree node with the target's id is looked up. A hidden home
        /// page is replaced by its parent, and when no tree node exists, the highlight is kept.
        /// </summary>
        internal override async Task<KeyValuePair<bool, Node>> GetTargetNode(NavigationResolvingResult navigationResolveResult, SessionId sessionId, bool keepHighlighting, string title)
        {
            using (new Footprint("AbapNavVirtualRoot: getting target node"))
            {
                Node targetNode = null;
                bool unresolvedByServerButSuspendedUrlExists = navigationResolveResult.Unresolved &&
                                                               RuntimeServices.UiCallbacks.SuspendedURLExists(sessionId);
                if (navigationResolveResult.ResumeLastSession || unresolvedByServerButSuspendedUrlExists)
                {
                    Log.Verbose("This a Suspend&Resume scenario for session id " + sessionId +
                                "; ResumeLastSession = " + navigationResolveResult.ResumeLastSession +
                                " and unresolvedByServerButSuspendedUrlExists = " +
                                unresolvedByServerButSuspendedUrlExists);

                    RuntimeServices.UiCallbacks.ResumeSuspendedURL(NwbcConnection, sessionId,
                        navigationResolveResult.TargetNode.Url, true, navigationResolveResult.Postbody);
                    return new KeyValuePair<bool, Node>(keepHighlighting, null);
                }
                if (!navigationResolveResult.ResumeLastSession)
                {
                    targetNode = navigationResolveResult.TargetNode;
                    var nodeToHighlight =
                        NwbcConnection != null ? await NwbcConnection.Backend.FindNode(navigationResolveResult.TargetNode.Id) : null;
                    if (isHomePage(nodeToHighlight) && nodeToHighlight != null)
                        targetNode = nodeToHighlight.Parent;
                    // The target has no node in the tree, so there is nothing new to highlight.
                    if (nodeToHighlight == null)
                        keepHighlighting = true;
                }
                var nodeName = targetNode != null ? targetNode.DisplayName : null;
                Log.Verbose("target node = " + nodeName);
                return new KeyValuePair<bool, Node>(keepHighlighting, targetNode);
            }
        }

        /// <summary>
        /// A node counts as a home page only when it is hidden and has a parent, so that parent can
        /// be shown in its place.
        /// </summary>
        private bool isHomePage(Node nodeToHighlight)
        {
            return nodeToHighlight != null && nodeToHighlight.IsHidden &&
                   ((NavigationNode)nodeToHighlight).IsHomePage && nodeToHighlight.Parent != null;
        }

        /// <summary>
        /// With a filter, the children of every container named by it become top-level
        /// NavigationMenu items and lose their parent id. Without a filter, the root menu entries
        /// are returned minus the three containers. Returns null only when no child list was
        /// produced.
        /// </summary>
        private async Task<ICollection<Node>> ExtractMenuTree(String menuFilter)
        {
            var children = menuFilter != null
                ? GetChildren(menuFilter)
                : GetMenuChildren();
            if (children != null)
            {
                if (menuFilter.IsSet())
                {
                    IList<Node> topMenu = new List<Node>();
                    foreach (Node virtualRoot in children)
                    {
                    	var nodes = await virtualRoot.GetChildren();
                        foreach (NavigationNode menuEntry in nodes)
                        {
                            NavigationMenu menuItem = new NavigationMenu(menuEntry);
                            // Clearing the parent id changes the tree node itself, so the entry
                            // also acts as a root from now on.
                            menuEntry.SetParentId(null);
                            topMenu.Add(menuItem);
                        }
                    }
                    return topMenu;
                }
                IList<Node> menu = new List<Node>();
                foreach (Node node in children)
                {
                    var name = node.DisplayName;
                    if (MENU_FILTER_HELP.Equals(name) || MENU_FILTER_PERSONALIZE.Equals(name) || MENU_FILTER_SEARCH.Equals(name))
                    {
                        continue;
                    }
                    menu.Add(node);
                }
                return menu;
            }
            return null;
        }

        /// <summary>
        /// Reloads the SAP menu while the connection is online. A valid menu replaces the current
        /// one after the SAP cache is cleared. An invalid one turns off asynchronous requests and
        /// builds a disabled tree if none exists. It then schedules a background retry while the
        /// reload counter is below 2, and otherwise rebuilds from the loaded data with a warning.
        /// </summary>
        public override async Task ReloadAndParseSapMenuTree(bool refreshCanvas)
        {
            if (Connection.Status.State != ConnectionState.Online) return;

            var result = await TryToLoadNavigationTree(CacheManagerType.SapMenu);
            var isOk = result.Key;
            if(!isOk) return;

            object treeAsStream = result.Value;
            var informers = new List<IParserInformer>();

            long start = Environment.TickCount;

            // IsSapMenuValid reads the content, but ParseAndSetupTree works on a copy rewound to
            // position 0, so the read position left behind does not matter.
            if (NwbcRuntimeUtil.IsSapMenuValid(treeAsStream))
            {
                RecreateSapMenuTree(treeAsStream, informers, true);
                if (refreshCanvas)
                {
                    NwbcRuntimeUtil.ShowMessageAndRefresh(NwbcTextID.SH_REFRESH_CVS_AFT_RELOAD,
                                        NwbcTextID.SH_MESSAGE_TYPE_INFO, true, 3);
                }
            }
            else
            {
                NwbcConnection nwbcConnection = (NwbcConnection)Connection;
                // SetupTree schedules its own background reload only while this flag is set.
                nwbcConnection.RequestValidSapMenuAsynchron = false;
                if (_flatSapMenusTree == null || (_flatSapMenusTree != null && _flatSapMenusTree.Count == 0))
                {
                    // With no SAP tree yet, the invalid data is still installed without clearing,
                    // and SetupTree disables its nodes.
                    RecreateSapMenuTree(treeAsStream, informers, false);
                    NwbcRuntimeUtil.ShowMessageAndRefresh(NwbcTextID.SH_REFRESH_CVS_BEFORE_RELOAD,
                                        NwbcTextID.SH_MESSAGE_TYPE_WARNING, false, 2);

                }

                if (NwbcConnection.ReloadCounter < 2)
                {
                    Log.Verbose("Navigation tree is invalid, try to load Tree asynchronously again");
                    AsyncBackgroundLoadSapMenu();
                    nwbcConnection.ReloadCounter = nwbcConnection.ReloadCounter + 1;
                }
                else
                {
                    // recreate the Sap menu tree with data given by the server instead of the cached data, after the cache data is cleared
                    RecreateSapMenuTree(treeAsStream, informers, true);
                    NwbcRuntimeUtil.ShowMessageAndRefresh(NwbcTextID.SH_REFRESH_CVS_AFT_RELOAD_CORRUPT,
                        NwbcTextID.SH_MESSAGE_TYPE_WARNING, true, 2);
                }
            }

            // Elapsed milliseconds from Environment.TickCount, used only for the log.
            long total = Environment.TickCount - start;
            Log.Verbose("The Sap menu Tree Parsing and Building done.");
            Log.Verbose(" Processing time: " + total + " milliseconds.");
        }

        /// <summary>
        /// Clearing first drops the old SAP dictionary entries and the root list, so parsing builds
        /// from the new content alone.
        /// </summary>
        private void RecreateSapMenuTree(object treeAsStream, List<IParserInformer> informers, bool clearCache)
        {
            if(clearCache) ClearCache();
            ParseAndSetupTree(treeAsStream, informers);
        }

        /// <summary>
        /// Default overload: nodes stay enabled and existing Id cache entries are kept. The user
        /// menu and favorites are set up through it.
        /// </summary>
        private Dictionary<string, ABAPNavigationTreeNode> CreateTreeFromFlatList(List<NavigationNode> listOfNavigationEntries)
        {
            return CreateTreeFromFlatList(listOfNavigationEntries,false,false);
        }

        /// <summary>
        /// Resets only the SAP menu and the root list; the user menu, favorites and the Id cache
        /// stay as they are.
        /// </summary>
        internal void ClearCache()
        {
            if (_flatSapMenusTree != null) _flatSapMenusTree.Clear();
            if (_childrenCache != null) _childrenCache.Clear();
            _childrenCacheKey = null;
        }
        /// <summary>
        /// Gets the tree content for the given type, from the disk cache when possible and
        /// otherwise from the server, as a string or a stream. Returns false when the URL or the
        /// runtime version parameter is missing, when the server call fails, or when the XML check
        /// marks the content invalid.
        /// </summary>
        internal async Task<KeyValuePair<bool, object>> TryToLoadNavigationTree(CacheManagerType typeOfTree)
        {
            PerformanceMeasurement.LogToMeasurement(PerformanceMeasurement.MeasurementScenario.NAVIGATION_TREE_LOADING, "Loading of Nav. Tree is started");

            object response = null;
            if (string.IsNullOrEmpty(NwbcConnectionUrl))
            {
                Log.Verbose(" NwbcRuntime: LoadNavigationTree the URL is NOT set!");
                return new KeyValuePair<bool, object>(false, response);
            }

            var runtimeVersion = InternalGetSysParamValue(SystemInfoParamT.SYSPARAM_ARS_NWBC_VERSION);

            bool useNewApiToLoadNavTree;
            if (runtimeVersion.IsSet())
            {
                // The new API is used from runtime version 3.5.0 on, or for any URL containing
                // "/ui2/". For example, "3.4.2" on a URL without "/ui2/" selects the old API. The
                // old API also sets SAP Easy Access to read-only and turns off the SAP menu mode
                // for the whole runtime.
                useNewApiToLoadNavTree = new Version(runtimeVersion) >= new Version("3.5.0") || NwbcConnectionUrl.Contains("/ui2/");
                if (!useNewApiToLoadNavTree)
                {
                    NwbcConfiguration.Instance.SetSapEasyAccessToReadOnly();
                    NwbcRuntime.UseSapMenuTreeInsteadOfRoleTree = false;
                }
            }
            else
            {
                return new KeyValuePair<bool, object>(false, response);
            }

            var isXmlInvalid = false;

            // A cache hit returns without contacting the server.
            if (TryToGetNavTreeFromCache(useNewApiToLoadNavTree, out response, typeOfTree))
            {
                // The emptiness check may set isXmlInvalid, which turns the result into a failure
                // even for cached content.
                if (useNewApiToLoadNavTree) VerifyWhetherUserMenuIsEmpty(response, typeOfTree, ref isXmlInvalid);
                return new KeyValuePair<bool, object>(!isXmlInvalid, response);
            }

            try
            {
                // Favorites are always requested, together with either the user menu or the SAP
                // menu.
                var userMenuMustBeLoaded = false; var sapMenuMustBeLoaded = false; var favoritesMustBeLoaded = true;
                if (typeOfTree.Equals(CacheManagerType.UserMenu)) userMenuMustBeLoaded = true;
                else sapMenuMustBeLoaded = true;
                var result = await GetNavTreeFromBackend(useNewApiToLoadNavTree, userMenuMustBeLoaded, sapMenuMustBeLoaded, favoritesMustBeLoaded);
                response = result.Value;
                if (!result.Key) return new KeyValuePair<bool, object>(false, response);
                if (useNewApiToLoadNavTree) VerifyWhetherUserMenuIsEmpty(response, typeOfTree, ref isXmlInvalid);
                return new KeyValuePair<bool, object>(!isXmlInvalid, response);
            }
            catch (NullReferenceException exc)
            {
                Log.Warn(exc.Message);
                return new KeyValuePair<bool, object>(false, response);
            }
        }

        /// <summary>
        /// When the check reports an empty user menu while the user menu is requested, the
        /// connection is marked as having only the SAP menu. The XML validity flag is handed back
        /// to the caller through the ref parameter.
        /// </summary>
        private void VerifyWhetherUserMenuIsEmpty(object response, CacheManagerType typeOfTree, ref bool isXmlInvalid)
        {
            var isValid = response is Stream
                ? NwbcRuntimeUtil.IsUserMenuEmpty(response as Stream, ref isXmlInvalid)
                : NwbcRuntimeUtil.IsUserMenuEmpty(response as string, ref isXmlInvalid);
            if (isValid && typeOfTree == CacheManagerType.UserMenu)
                NwbcConnection.HasOnlySapMenu = true;
        }

        /// <summary>
        /// Looks up the cache entry for the requested tree. With the new API, the user menu is
        /// keyed by system alias plus client, checked for the user, and must pass ResponseIsValid.
        /// The SAP menu is keyed by full name plus client, checked for the system name, and gets
        /// only a size check. With the old API, only the user menu is looked up, keyed by system
        /// alias alone.
        /// </summary>
        private bool TryToGetNavTreeFromCache(bool useNewApiToLoadNavTree, out object cacheContent, CacheManagerType cacheType)
        {
            // The configured size in MB is handed to the cache managers. GetNavTreeFromBackend
            // reads the same setting as its stream threshold.
            var cacheSizeInMB = CfgSingleProperty.Get<int>(CfgEnums.NAV_TREE_CACHE_SIZE);
            cacheContent = null;

            if (useNewApiToLoadNavTree)
            {
                var cacheManagerUserMenu = CacheManagerFactory.GetCacheManager(CacheManagerType.UserMenu, true, cacheSizeInMB);
                var cacheManagerSapMenu = CacheManagerFactory.GetCacheManager(CacheManagerType.SapMenu, true, cacheSizeInMB);
                NWBCCacheEntry sapMenuCacheEntry = cacheManagerSapMenu.GetCacheEntry(this.InternalGetSysParamValue(SystemInfoParamT.SYSPARAM_FULLNAME) + this.InternalGetSysParamValue(SystemInfoParamT.SYSPARAM_CLIENT));
                NWBCCacheEntry userMenuCacheEntry = cacheManagerUserMenu.GetCacheEntry(this.InternalGetSysParamValue(SystemInfoParamT.SYSPARAM_SYSTEM_ALIAS) + this.InternalGetSysParamValue(SystemInfoParamT.SYSPARAM_CLIENT));
                if (cacheType.Equals(CacheManagerType.UserMenu) && 
                    cacheManagerUserMenu.IsCacheFileExistsForEntry(userMenuCacheEntry, this.InternalGetSysParamValue(SystemInfoParamT.SYSPARAM_USER)))
                {
                    Log.Verbose(" Start loading of the navigation tree from Cache: \n" + userMenuCacheEntry + "\n");
                    var isXmlInvalid = false;
                    var cachedResponse = cacheManagerUserMenu.GetContent(userMenuCacheEntry);
                    if (ResponseIsValid(useNewApiToLoadNavTree, cachedResponse, isXmlInvalid))
                    {
                        cacheContent = cachedResponse;
                        Log.Verbose("Nav tree(User Menu) is loaded from cache");
                        return true;
                    }
                }

                if (cacheType.Equals(CacheManagerType.SapMenu) && 
                    cacheManagerSapMenu.IsCacheFileExistsForEntry(sapMenuCacheEntry, this.InternalGetSysParamValue(SystemInfoParamT.SYSPARAM_SYSTEMNAME)))
                {
                    Log.Debug(" Start loading SAP menu from Cache: \n" + sapMenuCacheEntry + "\n");
                    cacheContent = cacheManagerSapMenu.GetContent(sapMenuCacheEntry);
                    VerifySizeOfContent(cacheContent);
                    Log.Verbose("Nav tree(SAP Menu) is loaded from cache");
                    return true;
                }
            }
            else
            {
                var cacheManagerUserMenu = CacheManagerFactory.GetCacheManager(CacheManagerType.UserMenu, true, cacheSizeInMB);
                NWBCCacheEntry userMenuCacheEntry = cacheManagerUserMenu.GetCacheEntry(this.InternalGetSysParamValue(SystemInfoParamT.SYSPARAM_SYSTEM_ALIAS));
                if (cacheManagerUserMenu.IsCacheFileExistsForEntry(userMenuCacheEntry, this.InternalGetSysParamValue(SystemInfoParamT.SYSPARAM_USER)))
                {
                    Log.Debug(" Start loading of navigation tree(User Menu) rom cache: \n" + userMenuCacheEntry + "\n");
                    cacheContent = cacheManagerUserMenu.GetContent(userMenuCacheEntry);
                    Log.Verbose("Nav tree(User Menu) is loaded from cache");
                    return true;
                }
            }

            Log.Verbose("Not possible to load nav tree from cache");
            return false;
        }

        /// <summary>
        /// Content is valid when present and, under the new API, not an empty user menu; under the
        /// old API any content counts. The size check runs first and may close the client.
        /// </summary>
        private bool ResponseIsValid(bool useNewApiToLoadNavTree, object responseUserMenuTree, bool isXmlInvalid)
        {
            VerifySizeOfContent(responseUserMenuTree);

            return (responseUserMenuTree != null &&
                    !NwbcRuntimeUtil.IsUserMenuEmpty(responseUserMenuTree, ref isXmlInvalid)) || (responseUserMenuTree != null && !useNewApiToLoadNavTree);
        }

        /// <summary>
        /// Applies only to streams. The limit is 20 * 1024 * 1024 * 10 = 209,715,200 bytes, the 200
        /// MB named in the message. A larger stream disconnects the connection and closes the
        /// client with that message.
        /// </summary>
        private void VerifySizeOfContent(object content)
        {
            if (!(content is Stream)) return;
            var maxSizeOfNavDataInBytes  = 20 * 1024 * 1024 * 10;
            var navDataSizeInBytes = ((Stream)content).Length;

            if (navDataSizeInBytes > maxSizeOfNavDataInBytes)
            {
                var popupTitle = Translation.Get(NwbcTextID.SH_MESSAGE_TYPE_ERROR);
                var message = Translation.Get(NwbcTextID.SH_NAVIGATION_DATA_TOO_BIG, "200 MB", ConvertUtils.GetReadableLength(navDataSizeInBytes));
                Log.Verbose(message);
                Connection.Disconnect(message);
                NwbcConfiguration.Instance.ShowMessageBoxAndCloseClient(message, popupTitle, true);
            }
        }

        /// <summary>
        /// Requests the tree from the server. The body is returned as a stream when it reaches the
        /// configured threshold, and as a string otherwise. An empty body or an unsuccessful
        /// request gives false, and the latter also drops the content.
        /// </summary>
        private async Task<KeyValuePair<bool, object>> GetNavTreeFromBackend(bool useNewApiToLoadNavTree, bool userMenuMustBeLoaded, bool sapMenuMustBeLoaded, bool favoritesMustBeLoaded)
        {
            var fullBaseUrl = this.InternalGetSysParamValue(SystemInfoParamT.SYSPARAM_BASEURL);
            var url = fullBaseUrl.IsSet() ? fullBaseUrl : NwbcConnectionUrl;

            // An empty URL is reported by exception, which TryToLoadNavigationTree catches.
            if (string.IsNullOrEmpty(url)) throw new NullReferenceException("Not possible to get nav tree from backend, url to backend is empty");
            // Assemble the complete NavTree URL
            if (useNewApiToLoadNavTree) url += GetNavigationTreeUrl(sapMenuMustBeLoaded, userMenuMustBeLoaded, favoritesMustBeLoaded);
            else url += "~api/GetNavigationTree?";
            Log.Debug(" Loading The Navigation Tree from SERVER: url=[\t" + url + "\t]");

            bool isOk = false;
            // The enterprise portal setting is passed to the request as its HTML handling flag.
            var handleHtmlResponses = (bool)NwbcConfiguration.Instance.GetSingleProperty(CfgEnums.ENTERPRISE_PORTAL).Value;

            object response = null;
            using (var responseData = await WebUtil.SendHttpRequestAsync(url, NwbcConnection, "GET", true, 
                null, false, 120000, true, false, true, true, default(System.Threading.CancellationToken?),
                default(bool?), handleHtmlResponses))
            {
                     isOk = responseData.IsSuccessful;
                    var lengthOfTreeToTakeStream = CfgSingleProperty.Get<int>(CfgEnums.NAV_TREE_CACHE_SIZE);
                    // The setting is in MB: a value of 5 gives 5 * 1024 * 1024 = 5,242,880 bytes,
                    // so a response of that size or larger is kept as a stream.
                    lengthOfTreeToTakeStream = lengthOfTreeToTakeStream*1024 * 1024;

                Log.Verbose("Size of navigation data retrieved by backend: " + ConvertUtils.GetReadableLength(responseData.ContentLength));
                // A zero content length ends the load as a failure before any content is read.
                if (responseData.ContentLength == 0)
                {
                    Log.Warn("Navigation data response retrieved by backend is empty ");
                    return new KeyValuePair<bool, object>(false, null);
                }

                if (lengthOfTreeToTakeStream <= responseData.ContentLength)
                {
                    Log.Verbose("Content length of http response is big enough to return is as stream and not as string; predefined length for using stream is equal =  " + ConvertUtils.GetReadableLength(lengthOfTreeToTakeStream) + " and length of response is " + ConvertUtils.GetReadableLength(responseData.ContentLength));
                    response = responseData.GetContentStream(true);

                }
                else
                    response = responseData.ContentString;
            }
            Log.Debug(" The Navigation Tree is loaded from SERVER with state=" + isOk);

            // The size limit is checked before the success flag, so an oversized stream closes the
            // client even for a failed request.
            VerifySizeOfContent(response);

            if (!isOk)
                response = null;
            return new KeyValuePair<bool, object>(isOk, response);
        }

        /// <summary>
        /// Builds the new-API path, inserting "&amp;" only after an earlier request_ parameter.
        /// User menu plus favorites give
        /// "~api/getnavigationtrees?request_user_menu=X&amp;request_favorites=X".
        /// </summary>
        private string GetNavigationTreeUrl(bool loadSapMenu, bool loadUserMenu, bool loadFavorites)
        {
            var navigationTreeUrl = "~api/getnavigationtrees?";
            if (loadUserMenu)
            {
                navigationTreeUrl = navigationTreeUrl + "request_user_menu=X";
            }
            if (loadSapMenu)
            {
                if (navigationTreeUrl.Contains("request_"))
                {
                    navigationTreeUrl = navigationTreeUrl + "&";
                }
                navigationTreeUrl = navigationTreeUrl + "request_sap_menu=X";
            }

            if (loadFavorites)
            {
                if (navigationTreeUrl.Contains("request_"))
                {
                    navigationTreeUrl = navigationTreeUrl + "&";
                }
                navigationTreeUrl = navigationTreeUrl + "request_favorites=X";
            }

            return navigationTreeUrl;
        }
        
        /// <summary>
        /// Resolves a navigation request into a NavigationContext. Relative targets are made
        /// absolute first, then the target prefix selects the path: ls-navigation, EPCM server
        /// resolving for OBN-like prefixes, a wrapped web link for http and https, or an id path
        /// lookup for anything else. Returns null when no session id or no target node is found.
        /// </summary>
        internal override async Task<NavigationContext> Resolve(NavigationContext context, NavTargetResolvingRequest requestData)
        {
            string titleStr = requestData.TargetTitle;
            string windowAttributesStr = requestData.WinFeatures != null ? requestData.WinFeatures.ToString() : null;
            string windowIdStr = requestData.WinName;
            UrlQueryString getParams = new UrlQueryString(requestData.UnescapedParameters);
            Postbody postBody = requestData.PostBody;
            Node targetNode = null;
            bool suspendCurrSession = false;

            // A relative target gets the Fiori host for OData connections when that host is known,
            // and the HOST system parameter otherwise. Without an NwbcConnection, the target
            // becomes null.
            if (requestData.NavigationTarget != null && requestData.NavigationTarget.StartsWith("/"))
            {
                NwbcRuntimeUtil.GetHostByUrl(this.Connection, out var hostOfFiori);
                var fullHost = this.Connection.Type == ConnectionType.OdataConnection && hostOfFiori.IsSet()
                    ? hostOfFiori
                    : this.InternalGetSysParamValue(SystemInfoParamT.SYSPARAM_HOST);
                requestData.NavigationTarget = NwbcConnection != null ? fullHost + requestData.NavigationTarget : null;
            }

            var prefix = await NwbcRuntimeUtil.GetPrefix(requestData);
            bool keepHighlighting = false;

            var callingSessionId = context != null ? context.CallingSessionId : null;
            var sessionId = requestData.Session != null ? requestData.Session.Id : callingSessionId;
            // Resolving needs a session id, taken from the request's session or else from the
            // calling context.
            if (sessionId == null)
            {
                Log.Error("Resolving could be done because of missing session id");
                return null;
            }
            switch (prefix)
            {
                case "ls-navigation":    // LSAPI <---- everything that was returned trough LSAPI, will call that...
                    targetNode = await HandleLsNavigation(requestData, getParams);
                    break;
                case "obn":
                case "pcd":
                case "roles":
                case "ls-obn": // OBN <---- returned by LSAPI
                case "ls-ibn": // IBN <---- returned by LSAPI or // IBN which is not known by ABAP Backend
                case "ls-tr": // TR  <---- returned by LSAPI
                case "sap-lpd": // LinkPresentationDefinition <---- returned by LSAPI
                    // The back target resumes the suspended URL and leaves targetNode null, so
                    // Resolve returns null afterwards.
                    if (requestData.NavigationTarget != null &&
                        requestData.NavigationTarget.ToLower().Equals("roles://portal_content%2fnwbc_back"))
                    {
                        RuntimeServices.UiCallbacks.ResumeSuspendedURL(NwbcConnection, sessionId,
                            requestData.NavigationTarget, true, requestData.PostBody);
                    }
                    else
                    {
                        // The calling session's start URL supplies the nwbc context and serves as
                        // the resume URL sent to the server.
                        string currentUrl = RuntimeServices.UiCallbacks.GetStartUrl(sessionId);
                        string decodedNwbcContext = RuntimeUtil.DecodedNwbcContextValueFromUrl(currentUrl);
                        string postBodyStr = requestData.PostBody != null ? requestData.PostBody.ToString() : null;
                        Log.Debug("Resolve: start for calculating resolving result ");

                        var activePrimaryConnection = RuntimeServices.Connections.ActiveConnection;
                        var epcmResolvingResult = await ResolveEPCMDoNavigate(requestData, decodedNwbcContext,
                            titleStr, windowAttributesStr,
                            postBodyStr, currentUrl, activePrimaryConnection);

                        // When the active connection cannot resolve a fallback target, the
                        // secondary connection owning the current URL is tried.
                        var secondaryConnection = RuntimeServices.Connections.PrimaryConnection?.FindSecondaryConnectionByUrl(currentUrl);
                        if (epcmResolvingResult == null && IsFallBackScenario(requestData.NavigationTarget, secondaryConnection))
                        {
                            epcmResolvingResult = await ResolveEPCMDoNavigate(requestData, decodedNwbcContext,
                                titleStr, windowAttributesStr,
                                postBodyStr, currentUrl, secondaryConnection);
                        }

                        if (epcmResolvingResult == null)
                        {
                            Log.Debug("Resolving result is empty, nothing would be done");
                            return null;
                        }

                        var result = await GetTargetNode(epcmResolvingResult, sessionId, keepHighlighting, null);
                        keepHighlighting = result.Key;
                        targetNode = result.Value;
                        suspendCurrSession = epcmResolvingResult.SuspendCurrentSession;
                        // The post body from the server answer replaces the request's post body.
                        postBody = epcmResolvingResult.Postbody;
                    }

                    break;
                case "https":
                case "http":
                    // link to a web site
                    // wrap a NVN around it
                    NavigationLeaf navigationLeaf = new NavigationLeaf(
                        Connection, "NAV:" + Guid.NewGuid());
                    // Web links are wrapped in a new leaf with a unique "NAV:" id. A missing title
                    // becomes an empty display name.
                    navigationLeaf.SetUrl(requestData.NavigationTarget);
                    navigationLeaf.SetDisplayName(requestData.TargetTitle == null ? "" : requestData.TargetTitle);
                    // set app type
                    if (requestData.NavigationTarget != null && NwbcConnection != null) navigationLeaf.AppType = NwbcRuntimeUtil.GetAppTypeForUrl(requestData.NavigationTarget, NwbcConnection);
                    targetNode = navigationLeaf;
                    break;
                default:
                    // Any other prefix is treated as an id path, and its last segment is looked up
                    // in the backend tree.
                    targetNode = await ResolveIdPath(NwbcConnection, requestData.NavigationTarget);
                    break;
            }

            if (targetNode == null)
            {
                Log.Warn("Resolving returned targetNode= null");
                return null;
            }

            bool workProtectionMode = requestData.WorkProtect;
            // A History value of 2 keeps this navigation out of the history; any other value adds
            // it.
            bool history = requestData.History != 2;
            WindowOpenAttributes windowAttributes = WindowOpenAttributes.Parse(windowAttributesStr);
            LsapiNavMode navMode = PimpNavModeByNode(requestData.Mode, targetNode, windowAttributes);

            NavigationContext changedContext;
            // A link presentation target is resolved again with the node's URL as the new target,
            // so that URL's own prefix decides the second pass.
            if (prefix.Equals("sap-lpd"))
            {
                requestData.NavigationTarget = targetNode.Url;
                changedContext = await Resolve(context, requestData);
            }
            else
            {
                changedContext = CreateContext(sessionId, requestData.TargetTitle, windowAttributes, keepHighlighting,
                    targetNode, postBody, navMode,
                    workProtectionMode, history, suspendCurrSession, windowIdStr);
            }

            return changedContext;
        }

        /// <summary>
        /// Builds the context for the UI. A target whose URL names the service map view model is
        /// wrapped as a Menu canvas node and also stored in Tag. Any exception is logged and yields
        /// null.
        /// </summary>
        private NavigationContext CreateContext(SessionId sessionId, string titleStr, WindowOpenAttributes windowAttributes,
            bool keepHighlighting, Node targetNode, Postbody postBody,
            LsapiNavMode navMode, bool workProtectionMode, bool history,
            bool suspendCurrSession, string windowIdStr
            )
        {
            NavigationContext changedContext = null;
            try
            {
                var isMenu = false;
                if (targetNode.Url.Contains("com.sap.nw.nwbc.core.implementation.TabbedBrowsing.ViewModels.ServiceMapViewModel"))
                {
                    var changedNode = new MutableNode(targetNode);
                    ((IMutableNode2)changedNode).CanvAppType = CanvasAppType.Menu;
                    targetNode = changedNode;
                    isMenu = true;
                }

                changedContext = new NavigationContext(targetNode)
                {
                    CallingSessionId = sessionId,
                    Title = titleStr,
                    NavigationMode = navMode,
                    WindowAttributes = windowAttributes,
                    ProtectedWork = workProtectionMode,
                    PutToHistory = history,
                    KeepCurrentHighlighting = keepHighlighting,
                    Postbody = postBody,
                    SuspendCurrentSession = suspendCurrSession,
                    TerminationAttrKey = null,
                    IsResolved = true
                };
                // The window id is set after construction, on the attributes parsed from the
                // request.
                changedContext.WindowAttributes.WindowId = new WindowId(windowIdStr);
                if (isMenu) changedContext.Tag = targetNode;
             }
            catch (Exception e)
            {
                Log.LogException(e, "Navigation failed");
            }

            return changedContext;
        }

        /// <summary>
        /// Resolves the request and hands the context to the UI. NavigateInUi receives the context
        /// even when it is null; the check after it only turns the return value into false.
        /// Exceptions are logged and also give false.
        /// </summary>
        internal override async Task<bool> ResolveAndNavigateToTarget(NavTargetResolvingRequest requestData)
        {
            using (new Footprint(null, "(location='", requestData.NavigationTarget, "',title=[",
                requestData.TargetTitle, "],mode=", requestData.Mode, ", windowID=",
                requestData.WinName, ", getParams=", requestData.UnescapedParameters, ", postBody=",
                requestData.PostBody, ")"))
            {
                try
                {
                    NavigationContext navContext = await Resolve(null, requestData);
                    RuntimeServices.UiCallbacks.NavigateInUi(navContext);
                    if (navContext == null) return false;
                }
                catch (Exception e)
                {
                    Log.LogException(e, "Navigation failed");
                    return false;
                }
            }

            return true;
        }

        

        /// <summary>
        /// Adjusts the mode: Sub becomes Extern when the window attributes force external display.
        /// A link collection node with Unknown mode opens as Sub, which also overrides that Extern.
        /// </summary>
        private static LsapiNavMode PimpNavModeByNode(LsapiNavMode navMode, Node targetNode, WindowOpenAttributes windowAttributes)
        {
            if (navMode == LsapiNavMode.Sub && windowAttributes.ForceExternalInNwbc)
                navMode = LsapiNavMode.Extern;

            if (targetNode is NavigationNode && ((NavigationNode)targetNode).IsLinkCollection)
            {
                if (targetNode.NavigationMode == LsapiNavMode.Unknown)
                    navMode = LsapiNavMode.Sub;

            }
            return navMode;
        }

        /// <summary>
        /// Uses the part after the last colon as node id when that colon is not at position 0.
        /// "a:b:123" gives "123", while ":123" is looked up whole. Returns null when there is no
        /// connection.
        /// </summary>
        private static async Task<NavigationNode> ResolveIdPath(Connection currentConnection, string location)
        {
            int index = location.LastIndexOf(":");
            string id = location;
            if (index > 0)
                id = location.Substring(index + 1);
            NavigationNode node = currentConnection != null ? (NavigationNode)await currentConnection.Backend.FindNode(id) : null;
            return node;
        }
    }
}
