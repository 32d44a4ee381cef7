/*
 * Supplies the navigation root for a portal connection. It loads the portal navigation tree
 * through a SOAP call to the NavigationWS endpoint, or from a disk cache checked against the
 * backend's navigation timestamp, and parses it. It then exposes the root entries as children and
 * keeps each PortalNode it creates in a dictionary keyed by node id. Object-based navigation and
 * direct navigation targets are resolved with further SOAP requests to the same endpoint, with a
 * fallback through the OBN web service, and the raw responses are cached. The resolved node is
 * then passed either to the SAP GUI resolver or to the UI as a NavigationContext.
 * TryToLoadAndParseNavigationTree must succeed before GetChildren can return entries, and it also
 * stores the portal URL prefix into the given SystemInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.core;
using com.sap.nw.nwbc.nwbcruntime.navigation.abap;
using com.sap.nw.nwbc.nwbcruntime.navigation.core;
using com.sap.nw.nwbc.nwbcruntime.navigation.portal.parser;
using com.sap.nw.nwbc.nwbcruntime.util;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.cache;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.nwbcruntime.implementation.navigation.portal;

namespace com.sap.nw.nwbc.nwbcruntime.navigation.portal
{
    /// <summary>
    /// With ClassInterfaceType.None, no class interface is generated for COM, so COM clients reach
    /// this type only through the interfaces it implements.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public class PortalNavigationVirtualRoot : HttpNavigationVirtualRoot
    {
        /// <summary>
        /// Filter value for GetChildren(filter) that selects only root entries marked as portal
        /// personalization items; the unfiltered child list leaves exactly those entries out.
        /// </summary>
        private const String ADDITIONAL_ATTR_PERSONALIZE = "PORTAL_PERSONALIZATION";

        /// <summary>
        /// Separator used between the parts of the navigation-tree cache key, and as the
        /// replacement for spaces in the client number.
        /// </summary>
        private const String UNDERSCORE = "_";

        /// <summary>
        /// Set only by TryToLoadAndParseNavigationTree; while it is null, GetChildren builds
        /// nothing and returns whatever _children holds, which may be null.
        /// </summary>
        private PortalNavigationTree _portalNavigationTree;

        /// <summary>
        /// Unfiltered root list, built once by GetChildren(null) and returned unchanged on later
        /// unfiltered calls; filtered calls never overwrite it.
        /// </summary>
        private IList<Node> _children;

        /// <summary>
        /// Registry of created portal nodes keyed by PortalNavigationNode.Id; CreatePortalNode
        /// returns the stored instance for a repeated id, so there is one PortalNode object per id,
        /// and the lookup methods read only this map.
        /// </summary>
        private readonly Dictionary<string, PortalNode> _portalNodes = new Dictionary<string, PortalNode>();

        public PortalNavigationVirtualRoot(Connection connection, string id) : base(connection, id)
        {
            // Both inherited SAP menu maps start empty with capacity 0; nothing in this class adds
            // entries to them.
            _flatSapMenusTree = new Dictionary<String, ABAPNavigationTreeNode>(0);
            _flatFavoritesMenuTree = new Dictionary<string, ABAPNavigationTreeNode>(0);
        }

        /// <summary>
        /// Looks in the registry first; on a miss it loads the root children and walks every
        /// subtree, then looks again, so it finds only nodes that the walk added to _portalNodes. A
        /// null id, or an id still absent after the walk, gives null.
        /// </summary>
        public override async Task<Node> GetNodeById(string id)
        {
            if (id != null)
            {
                if (_portalNodes.ContainsKey(id))
                    return _portalNodes[id];
                // The await applies before ??, so a null root list (tree not yet loaded) becomes
                // an empty loop; each element is cast to PortalNode, so any other Node type here
                // would throw InvalidCastException.
                foreach (PortalNode child in await GetChildren() ?? new List<Node>(0))
                {
                    await IterateViaChildren(child);
                }

                if (_portalNodes.ContainsKey(id))
                    return _portalNodes[id];
            }

            return null;
        }

        private static bool IsSapGuiNavigation { get; set; }

        /// <summary>
        /// Depth-first walk that discards the child lists; its only effect is that every node's
        /// children get loaded. Recursion depth equals the depth of the tree.
        /// </summary>
        private static async Task IterateViaChildren(PortalNode node)
        {
            if (node == null) return;
            foreach (PortalNode child in await node.GetChildren())
            {
                await IterateViaChildren(child);
            }
        }

        /// <summary>
        /// Reads only the registry and never triggers loading, so nodes not yet created are not
        /// found; id must not be null, because Dictionary.ContainsKey throws on a null key.
        /// </summary>
        public override Node GetNodeByUniqueId(string id)
        {
            if (_portalNodes.ContainsKey(id)) return _portalNodes[id];
            return null;
        }

        /// <summary>
        /// Tests every registered node against the app type and URL in parallel.
        /// </summary>
        public override List<Node> FindMatchingNodes(CanvasAppType canvasAppType, string url)
        {
            List<Node> matchingNodes = new List<Node>();
            if (_portalNodes != null)
            {
                // Parallel.ForEach runs the predicate on several threads, and List<T> is not
                // thread-safe, so each Add is done under a lock on the list.
                Parallel.ForEach(_portalNodes.Values,
                    (node) =>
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

            // Parallel completion order is arbitrary, so two or more matches are sorted by
            // DisplayPath to give callers a deterministic order; a single match needs no sort.
            if (matchingNodes.Count > 1)
                matchingNodes = matchingNodes.OrderBy((n) => n.DisplayPath)
                    .ToList();
            return matchingNodes;
        }

        /// <summary>
        /// Returns (success, details). The details stay null in every failure except a bad or empty
        /// tree response, where they carry that response text. Success requires an online
        /// connection, a set connection URL, a non-empty response (cached or fetched), and it
        /// always ends with LoadPrefix.
        /// </summary>
        public override async Task<KeyValuePair<bool, string>> TryToLoadAndParseNavigationTree(SystemInfo systemInfo)
        {
            String errorDetails = null;


            if (NwbcConnection == null || NwbcConnection.Status.State != ConnectionState.Online)
            {
                return new KeyValuePair<bool, string>(false, errorDetails);
            }

            if (!NwbcConnectionUrl.IsSet())
            {
                Log.Debug("NwbcRuntime: FAIL to LOAD Navigation Tree from PORTAL! LoadNavigationTree does not have correct URL.");
                return new KeyValuePair<bool, string>(false, errorDetails);
            }

            // The key combines client, language and system id, so each logon variant of the same
            // portal gets its own cache file.
            var cacheKey = getCacheKey();

            var cacheManagerPortal =
                CacheManagerFactory.GetCacheManager(CacheManagerType.CacheManagerType_NavigationPortal, true, 2047);
            // The backend's navigation timestamp is passed to the cache check below, so a cached
            // tree is used only together with this timestamp.
            var timeStamp = NwbcConnection.Backend.GetSysParamValue(SystemInfoParamT.navigationTimeStamp);
            var cacheEntryNavTree = cacheManagerPortal.GetCacheEntry(cacheKey);
            String response;
            bool isOk;
            // A cache hit is treated as a successful response without any request; its content
            // still goes through the same parse path as a fetched one.
            if (cacheManagerPortal.IsCacheFileExistsForEntry(cacheEntryNavTree, timeStamp))
            {
                Log.Debug(" The Navigation Tree is loaded from Cache: \n" + cacheEntryNavTree + "\n");
                response = (String)cacheManagerPortal.GetContent(cacheEntryNavTree);
                isOk = true;
            }
            else
            {
                var systemUriString = GetBaseUrl();
                if (systemUriString == null) return new KeyValuePair<bool, string>(false, errorDetails);
                string url = systemUriString + "/NavigationWS/NavigationWSConfig?wsdl=binding&style=document";
                string request = RequestHelper.GetNavigationTree(NwbcConnection);
                using (var response1 = await WebUtil.SendHttpRequestAsync(url, NwbcConnection, "GET", true,
                    request))
                {
                    isOk = response1.IsSuccessful;
                    response = response1.ContentString;
                }

                // Only a successful HTTP response is written to the cache, stored under the same
                // key and timestamp used for the lookup.
                if (isOk) UpdateCache(response, cacheKey, timeStamp, CacheManagerType.CacheManagerType_NavigationPortal);
            }

            PortalNavigationTree resultTree;
            if (isOk && response.IsSet())
            {
                resultTree = PortalNavigationWSParser.ParseNavigationTree(response);

                if (resultTree != null)
                    Log.Debug("Parsing done -> Amout of Nodes under Root = " + ((resultTree.RootNodes != null) ? resultTree.RootNodes.Count : -1));

                // The parsed tree replaces the previous one even if parsing returned null; the
                // children cached in _children are not rebuilt here.
                _portalNavigationTree = resultTree;
                // The URL prefix request needs the tree load to have reached this point; a prefix
                // failure is only logged and does not change the returned success.
                await LoadPrefix(systemInfo);

                return new KeyValuePair<bool, string>(true, errorDetails);
            }

            // A failed request or an empty body ends here, and the raw body becomes the error
            // details for the caller.
            Log.Debug("NwbcRuntime: PORTAL => Navigation Tree response error:");
            Log.Debug(response);
            errorDetails = response;

            return new KeyValuePair<bool, string>(false, errorDetails);
        }

        /// <summary>
        /// A portal root has no SAP menu tree, so a reload has nothing to do and completes at once.
        /// </summary>
        public override Task ReloadAndParseSapMenuTree(bool refreshCanvas)
        {
            return Task.CompletedTask;
        }

        private String GetBaseUrl()
        {
            var systemUriString = NwbcConnection.Backend.GetSysParamValue(SystemInfoParamT.BaseHost);
            if (systemUriString == null)
            {
                var systemUri = GetConnectionUrl();
                if (systemUri == null)
                {
                    Log.Error("NwbcRuntime: BaseUrl is null");
                    return null;
                }

                systemUriString = systemUri.Scheme + @"://" + systemUri.Authority;
            }

            return systemUriString;
        }


        /// <summary>
        /// Builds the key from client, language and system id, each part added only when set. For
        /// example client "100", language "EN" and system "ABC" give "100_EN_ABC", while a missing
        /// client gives "_EN_ABC".
        /// </summary>
        private String getCacheKey()
        {
            String cacheKey = "";
            String sapClient = NwbcConnection.Backend.GetSysParamValue(SystemInfoParamT.ClientNo);
            if (sapClient.IsSet() && !sapClient.Equals(""))
            {
                cacheKey += sapClient.Replace(" ", UNDERSCORE);
            }

            var language = NwbcConnection.Language;
            if (language.IsSet() && !language.Equals(""))
            {
                cacheKey += UNDERSCORE;
                cacheKey += language;
            }

            String systemId = NwbcConnection.Backend.GetSysParamValue(SystemInfoParamT.SystemName);
            if (systemId.IsSet() && !systemId.Equals(""))
            {
                cacheKey += UNDERSCORE;
                cacheKey += systemId;
            }

            return cacheKey;
        }


        /// <summary>
        /// Gives the portal alias for the URL prefix request. A null URI yields "portal/";
        /// "/irj/portal" yields "portal"; a path not starting with "/irj/" is returned unchanged,
        /// including its leading slash.
        /// </summary>
        private static string GetAliasPath(Uri url)
        {
            var aliasPath = url == null ? "portal/" : url.AbsolutePath;
            if (aliasPath.StartsWith("/irj/"))
                aliasPath = aliasPath.Substring("/irj/".Length);
            return aliasPath;
        }

        /// <summary>
        /// Sends a second NavigationWS request for the URL prefix of the connection's alias path
        /// and writes the parsed prefix into systemInfo.URLPrefix; on failure URLPrefix is left as
        /// it was and the response is only logged.
        /// </summary>
        private async Task LoadPrefix(SystemInfo systemInfo)
        {
            var systemUriString = GetBaseUrl();
            if (systemUriString == null)
            {
                Log.Debug("NwbcRuntime: PORTAL => BaseUrl is null; Load prefix is not possible");
                return;
            }

            Uri uri = GetConnectionUrl();
            var aliasPath = GetAliasPath(uri);

            string url = systemUriString + "/NavigationWS/NavigationWSConfig?wsdl=binding&style=document";
            String request = RequestHelper.GetNavigationURLPrefix(aliasPath);
            using (var response = await WebUtil.SendHttpRequestAsync(url, NwbcConnection, "GET", true, request))
            {
                string sResponse = response.ContentString;
                if (response.IsSuccessful && sResponse.IsSet())
                {
                    systemInfo.URLPrefix = PortalNavigationWSParser.ParseNavigationUrlPrefixResponse(sResponse);
                    Log.Debug(sResponse);
                }
                else
                {
                    Log.Debug("NwbcRuntime: PORTAL => Navigation URL Prefix response error:");
                    Log.Debug(sResponse);
                }
            }
        }

        private void ParsePrefixResponse(bool successful, String sResponse)
        {
            if (successful && sResponse.IsSet())
            {
                SystemInfo systemInfo = NwbcConnection.Backend.SystemInfo;

                systemInfo.URLPrefix = PortalNavigationWSParser.ParseNavigationUrlPrefixResponse(sResponse);

                Log.Debug(sResponse);
            }
            else
            {
                Log.Debug("NwbcRuntime: PORTAL => Navigation URL Prefix response error:");
                Log.Debug(sResponse);
            }
        }


        /// <summary>
        /// A malformed connection URL is swallowed and yields null, which GetBaseUrl and
        /// GetAliasPath turn into their fallbacks.
        /// </summary>
        private Uri GetConnectionUrl()
        {
            Uri url = null;
            String sUrl = NwbcConnectionUrl;
            try
            {
                url = new Uri(sUrl);
            }
            catch (UriFormatException e)
            {
                DebugUtil.IgnoreException(e, "No valid URL: " + NwbcConnection.Url);
            }

            return url;
        }


        /// <summary>
        /// Portal navigation goes over HTTP, so this root reports no RFC destination.
        /// </summary>
        public override bool HasRfcDestination
        {
            get { return false; }
        }

        public override Task<IList<Node>> GetChildren()
        {
            return GetChildren(null);
        }

        /// <summary>
        /// With filter null it returns the cached list once built; it builds nothing while the tree
        /// is null. Every root entry goes through CreatePortalNode, so building any list registers
        /// all root nodes, including those the list then excludes.
        /// </summary>
        private Task<IList<Node>> GetChildren(String filter)
        {
            if ((_children != null && filter == null) || _portalNavigationTree == null)
                return Task.FromResult(_children);

            List<Node> navTreeEntries = new List<Node>();

            // root nodes
            foreach (PortalNavigationNode portalNavigationNode in _portalNavigationTree.RootNodes)
            {
                PortalNode portalNode = CreatePortalNode(portalNavigationNode, null);

                if (filter != null)
                {
                    switch (filter)
                    {
                        // The personalization filter keeps only the items the unfiltered list
                        // drops, so the two lists never share an entry.
                        case ADDITIONAL_ATTR_PERSONALIZE:
                            if (portalNode.IsPortalPersonalizeItem)
                                navTreeEntries.Add(portalNode);
                            break;
                        // An unknown filter is logged and contributes nothing, so that call
                        // returns an empty list.
                        default:
                            Log.Debug("NwbcRuntime.PortalNavigationVirtualRoot Filter: ", filter, " doesn't exist");
                            break;
                    }
                }
                else
                {
                    if (!portalNode.IsPortalPersonalizeItem)
                        navTreeEntries.Add(portalNode);
                }
            }
            

            // Filtered results are returned fresh and never stored, so they cannot replace the
            // unfiltered cache in _children.
            if (filter != null)
                return Task.FromResult<IList<Node>>(navTreeEntries);
            _children = navTreeEntries;
            return Task.FromResult(_children);
        }

        /// <summary>
        /// The personalization menu is the root level filtered to personalization items, rebuilt on
        /// each call.
        /// </summary>
        internal override async Task<ICollection<Node>> GetPersonalizeMenu()
        {
            return await GetChildren(ADDITIONAL_ATTR_PERSONALIZE);
        }

        /// <summary>
        /// A portal root offers no help, search category or extra menu entries; these three methods
        /// each return a new empty list.
        /// </summary>
        internal override Task<ICollection<Node>> GetHelpMenu()
        {
            return Task.FromResult((ICollection<Node>) new List<Node>(0));
        }

        internal override Task<ICollection<Node>> GetSearchCategoryMenu()
        {
            return Task.FromResult((ICollection<Node>)new List<Node>(0));
        }

        internal override Task<ICollection<Node>> GetMenuEntries()
        {
            return Task.FromResult((ICollection<Node>)new List<Node>(0));
        }

        /// <summary>
        /// Resolves an object-based navigation: first the OBN cache, then the web service. A parsed
        /// result navigates and returns true; no response, an empty one, or one that does not parse
        /// shows an error and returns false.
        /// </summary>
        internal override async Task<bool> ResolveAndNavigateOBN(OBNResolvingRequest requestData)
        {
            // Key format is UrlBase~object~method~params, so the same OBN call against the same
            // backend hits the same cache entry.
            String cacheKey = CalcObnCacheKey((NwbcConnection)Connection, requestData.ObjectName, requestData.MethodName, requestData.UnescapedParameters);
            bool cachedEntryFound;
            var response = TryGetResponseFromCache(cacheKey, out var isOk);
            cachedEntryFound = isOk;
            if (!isOk)
            {
                var result = await TryGetResolvingResponseFromWs(requestData);
                isOk = result.Key;
                response = result.Value;
            }

            Log.Debug(" OBN Response:");
            Log.Debug(response);
            if (isOk && !string.IsNullOrEmpty(response))
            {
                // The four-argument overload parses as an OBN scenario; a fresh response (no cache
                // hit) is also written to the OBN cache inside that call when the result is
                // cacheable.
                var resolvingResult =
                    ParseResolvingResultFromResponse(requestData.UnescapedParameters, cacheKey, response, !cachedEntryFound);
                if (resolvingResult != null)
                {
                    // A fresh cacheable response is additionally stored in the do-navigate cache
                    // with an empty timestamp.
                    if (resolvingResult.Cacheable && !cachedEntryFound)
                        UpdateCache(response, cacheKey, "", CacheManagerType.CacheManagerType_NavigationDoNavigate, 3);
                    await NavigateToTarget(requestData, resolvingResult);
                    return true;
                }
            }

            ShowError(requestData);
            return false;
        }

        /// <summary>
        /// Builds the selected-path-tree request with the caller's source node and no target id,
        /// and sends it to the NavigationWS endpoint under the UrlBase system parameter.
        /// </summary>
        private async Task<KeyValuePair<bool, string>> TryGetResolvingResponseFromWs(OBNResolvingRequest requestData)
        {
            var connection = (NwbcConnection) Connection;
            string urlBase = connection.Backend.GetSysParamValue(SystemInfoParamT.UrlBase);
            string url = urlBase + "/NavigationWS/NavigationWSConfig?wsdl=binding&style=document";

            var sourceNodeId = GetSourceNodeId(requestData);
            var soapRequest =
                RequestHelper.GetSelectedPathTreeRequest(requestData, sourceNodeId, null, NwbcConnection.Backend.GetSysParamValue(SystemInfoParamT.SystemID));
            var result = await ResolveByWs(soapRequest, url, requestData, sourceNodeId);
            Log.Debug(" The PORTAL NavigationResolvingResult information is loaded from SERVER with state=" + result.Key);
            return result;
        }

        private string GetSourceNodeId(NavigationResolvingRequest requestData)
        {
            //obtain sourceId for future requests to resolve current OBN-navigation (through selectedPathTreeRequest and then getNavigationURLRequest)
            String sourceNodeId = null;
            var session = requestData.Session;
            var sourceNode = session?.Node;
            if (session != null && sourceNode != null)
            {
                sourceNodeId = (sourceNode is PortalNode && ((PortalNode) sourceNode).TargetId != null) ? 
                    ((PortalNode) sourceNode).TargetId : sourceNode.Id;
                if (sourceNodeId != null && sourceNodeId.Contains("pcd:"))
                    sourceNodeId = sourceNodeId.Replace("pcd:", "");
                if(sourceNodeId != null && sourceNodeId.Contains("ROLES://"))
                {
                    //EPCM_DO_NAVIGATE uses this prefix in the node id, but not EPCM_OBN_RESOLVE_NAVIGATION_TARGET
                    //using the prefix to resolve the source node by `getSelectedPathTreeRequest` would not work
                    sourceNodeId = sourceNodeId.Replace("ROLES://", "");
                }
            }
            return sourceNodeId;
        }

        /// <summary>
        /// Reloads the OBN cache before each lookup and checks the entry without any timestamp;
        /// isOk is true only when a cache file exists for the key.
        /// </summary>
        private String TryGetResponseFromCache(string cacheKey, out bool isOk)
        {
            var cacheManager = CacheManagerFactory.GetCacheManager(CacheManagerType.CacheManagerType_OBN);
            cacheManager.LoadCache();
            String response = null;
            isOk = false;

            var cacheEntry = cacheManager.GetCacheEntry(cacheKey);
            if (cacheManager.IsCacheFileExistsForEntry(cacheEntry))
            {
                Log.Debug(" The PORTAL NavigationResolvingResult is loaded from Cache: \n" + cacheEntry + "\n");
                response = (string) cacheManager.GetContent(cacheEntry);
                isOk = true;
            }

            return response;
        }

        /// <summary>
        /// Parses a resolving response. The response is cached only when the result is cacheable
        /// and updateCache is set. An unparseable response returns null, and nothing is cached.
        /// </summary>
        private NavigationResolvingResult ParseResolvingResultFromResponse(string escapedObnParams, string cacheKey, String response,
            bool isObnScenario, bool updateCache)
        {
            var connection = (NwbcConnection) Connection;
            var result = PortalNavigationResolvingResult.Parse(response, connection, escapedObnParams, isObnScenario);
            if (result != null)
            {
                if (result.Cacheable && updateCache)
                    UpdateCache(response, cacheKey, "", CacheManagerType.CacheManagerType_OBN);
                return result;
            }

            return null;
        }

        /// <summary>
        /// Sends the selected-path-tree request. If that response parses, the raw text is returned
        /// for the caller to parse again. If it does not parse, the target is looked up through the
        /// OBN web service and the selected-path-tree request is repeated. The pair returned always
        /// describes the last request that was sent.
        /// </summary>
        private async Task<KeyValuePair<bool, string>> ResolveByWs(string soapRequest, string url, OBNResolvingRequest requestData,
            string sourceNodeId)
        {
            Log.Debug(" Resolving PORTAL NavigationResolvingResult by SERVER: url=[\t" + url + "\t]");
            bool isOk;
            string response;
            using (var responseData = await WebUtil.SendHttpRequestAsync(url, NwbcConnection, "GET", true, soapRequest))
            {
                isOk = responseData.IsSuccessful;
                response = responseData.ContentString;
            }

            if (isOk && response.IsSet())
            {
                var connection = (NwbcConnection) Connection;
                NavigationResolvingResult navigation =  PortalNavigationResolvingResult.Parse(response, connection, requestData.UnescapedParameters, true);
                // An unparseable but successful reply leads to a default TFO request to the OBN
                // web service, whose answer names the iView that becomes the target id of a second
                // selected-path-tree request.
                if (navigation == null)
                {
                    //url & soapRequest can also be OBNWebService request which is already generated -> TFO request
                    //in this case be sure to do correct requests
                    string urlBase = connection.Backend.GetSysParamValue(SystemInfoParamT.UrlBase);
                    string urlObnWebService = urlBase + "/irj/servlet/prt/soap/OBNWebService";
                    var navSourceIdForTfoRequest = GetSourceNodeID(requestData.ResolvingMode, sourceNodeId);

                    soapRequest =
                        RequestHelper.GetDefaultTfoRequest(requestData.SystemAlias, requestData.ObjectName, requestData.UnescapedParameters,
                            requestData.MethodName, navSourceIdForTfoRequest);
                    using (var responseData = await WebUtil.SendHttpRequestAsync(urlObnWebService, NwbcConnection, "GET", true, soapRequest))
                    {
                        isOk = responseData.IsSuccessful;
                        response = responseData.ContentString;
                    }

                    // When the OBN web service call fails, its failure state and body are what the
                    // caller receives.
                    if (isOk)
                    {
                        var navTargetNodeId = PortalNavigationResolvingResult.ParseIViewName(response, connection);
                        soapRequest = RequestHelper.GetSelectedPathTreeRequest(requestData, sourceNodeId, navTargetNodeId, NwbcConnection.Backend.GetSysParamValue(SystemInfoParamT.SystemID));
                        using (var responseData = await WebUtil.SendHttpRequestAsync(url, NwbcConnection, "GET", true, soapRequest))
                        {
                            isOk = responseData.IsSuccessful;
                            response = responseData.ContentString;
                        }
                    }
                }
            }

            return new KeyValuePair<bool, string>(isOk, response);
        }


        /*
         *  prepare navigation source for NavigationWS::getNavigationURL call
         *  make source node ID absolute id with languageCode and extend it with defined currentLocationId if needed
         *  sample of resolved navigation source node ID :  en~OBN~~OBN~ROLES~START~[navigation_target_node_id]~OBN~ROLES~END~,
         *  where language code = en and currentLocationId = navigation_target_node_id
         */
        private string GetSourceNodeID(string resolvingMode, string currentLocationId)
        {
            // The mode comparison ignores case. For example, language "DE", mode "SourceRole" and
            // location "x" give "de~OBN~~OBN~ROLES~START~[x]~OBN~ROLES~END~", while any other mode
            // or an empty location gives just "de".
            var language = NwbcConnection.Language.IsSet() ? NwbcConnection.Language.ToLowerInvariant() :
                "en";
            var navSourceIdForTfoRequest = language;
            if (resolvingMode != null && resolvingMode.ToLowerInvariant().Equals("sourcerole") &&
                !string.IsNullOrEmpty(currentLocationId))
            {
                navSourceIdForTfoRequest += "~OBN~~OBN~ROLES~START~[" + currentLocationId + "]~OBN~ROLES~END~";
            }

            return navSourceIdForTfoRequest;
        }

        /// <summary>
        /// A portal root has no favorites menu, so the list is always empty.
        /// </summary>
        public override IList<Node> GetFavoritesMenuChildren()
        {
            return new List<Node>(0);
        }

        /// <summary>
        /// Wraps the resolved target in an ObnNode and always reports false in the pair's flag,
        /// whatever the input.
        /// </summary>
        internal override async Task<KeyValuePair<bool, Node>> GetTargetNode(NavigationResolvingResult navigationResolveResult,
            SessionId sessionId, bool keepHighlighting, string title)
        {
            var targetNode = new ObnNode(navigationResolveResult.TargetNode);
            return new KeyValuePair<bool, Node>(false, targetNode);
        }

        /// <summary>
        /// Resolves a navigation target by its prefix and then navigates. ls-navigation targets go
        /// to HandleLsNavigation. Other non-HTTP targets are resolved from the do-navigate cache
        /// when the test simulator is on, and through the NavigationWS endpoint otherwise. http and
        /// https targets send no request, and a node is built from the URL itself.
        /// </summary>
        internal override async Task<bool> ResolveAndNavigateToTarget(NavTargetResolvingRequest requestData)
        {
            Node targetNode = null;
            NavigationResolvingResult resolvingResult = null;
            var connection = (NwbcConnection) Connection;
            // A target starting with "/" is made absolute with BaseHost before the prefix is read,
            // so a relative path is then handled as an http or https target.
            requestData.NavigationTarget = IsRelativeUrl(connection, requestData.NavigationTarget);

            var prefix = await NwbcRuntimeUtil.GetPrefix(requestData);
            if (prefix.Equals("ls-navigation"))
            {
                targetNode = await HandleLsNavigation(requestData, new UrlQueryString(requestData.UnescapedParameters));
            }
            else if (!prefix.Equals("http") && !prefix.Equals("https") &&
                     TestContentSimulator.UseSimulator)
            {
                //For tests from UI5 side
                var cacheKey = CalcDoNavigateCacheKey(connection.Backend.SystemInfo, requestData);
                var cacheManager = CacheManagerFactory.GetCacheManager(CacheManagerType.CacheManagerType_NavigationDoNavigate, true,
                    2047);
                var cacheEntry = cacheManager.GetCacheEntry(cacheKey);
                if (cacheManager.IsCacheFileExistsForEntry(cacheEntry))
                {
                    Log.Debug(" The Resolved EPCM_DO_NAVIGATE is loaded from Cache: \n" + cacheEntry + "\n");
                    var response = (string) cacheManager.GetContent(cacheEntry);

                    if (response.IsSet())
                    {
                        requestData.ContainsParameters(out var escapedObnParams);
                        resolvingResult = ParseResolvingResultFromResponse(escapedObnParams, null, response, false, false);
                    }
                }
            }
            else if (!prefix.Equals("http") && !prefix.Equals("https"))
            {
                var sourceNodeId = GetSourceNodeId(requestData);
                var soapRequest = RequestHelper.GetSelectedPathTreeRequest(requestData, sourceNodeId, requestData.TargetWithoutParameters, NwbcConnection.Backend.GetSysParamValue(SystemInfoParamT.SystemID));
                // The UrlBase system parameter is preferred, and the connection URL is used when
                // it is null.
                var urlBase = connection.Backend.GetSysParamValue(SystemInfoParamT.UrlBase) ?? NwbcConnectionUrl;

                string url = urlBase + "/NavigationWS/NavigationWSConfig?wsdl=binding&style=document";
                using (var responseData = await WebUtil.SendHttpRequestAsync(url, NwbcConnection, "GET", true, soapRequest))
                {
                    var response = responseData.ContentString;
                    if (responseData.IsSuccessful && response.IsSet())
                    {
                        requestData.ContainsParameters(out var escapedObnParams);
                        // Parsed as a non-OBN scenario; the result may be cached, but with a null
                        // key.
                        resolvingResult = ParseResolvingResultFromResponse(escapedObnParams, null, response, false, true);
                    }
                }
            }

            // Every History value except 2 puts this navigation into the history.
            bool history = requestData.History != 2;
            var targetTitle = requestData.TargetTitle;
            var postBody = requestData.PostBody;
            // A node from a resolving result takes precedence over one from ls-navigation; only
            // when both are null is a node built from the raw target.
            targetNode = resolvingResult?.TargetNode != null ? resolvingResult.TargetNode : targetNode;
            if (targetNode == null)
            {
                targetNode = await CreateTargetNode(requestData, connection);
            }

            // SAP GUI targets go through the portal SAP GUI resolver, and its flag becomes the
            // result; the UI is not called here.
            if (targetNode.CanvAppType.Equals(CanvasAppType.SapGuiItem))
            {
                var portalTargetResult = await RuntimeUtil.ResolvePortalSapGuiTarget(targetNode, connection);
                return portalTargetResult.Key;
            }
            else
            {
                var sessionId = requestData.Session != null ? requestData.Session.Id : null;
                try
                {
                    var navContext = new NavigationContext(targetNode)
                    {
                        CallingSessionId = sessionId,
                        Title = targetTitle == null ? "" : targetTitle.ToString(),
                        NavigationMode = requestData.Mode,
                        WindowAttributes = WindowOpenAttributes.Parse(requestData.WinFeatures == null ? "" : requestData.WinFeatures.ToString()),
                        ProtectedWork = false,
                        PutToHistory = history,
                        Postbody = postBody,
                        SuspendCurrentSession = false,
                        TerminationAttrKey = null
                    };
                    navContext.NavigationMode = requestData.Mode;

                    // Any exception from building the context or from the UI callback is swallowed
                    // and reported as false.
                    RuntimeServices.UiCallbacks.NavigateInUi(navContext);
                }
                catch (Exception e)
                {
                    DebugUtil.IgnoreException(e, "?");
                    return false;
                }

                return true;
            }
        }

        private async Task<Node> CreateTargetNode(NavTargetResolvingRequest requestData, NwbcConnection connection)
        {
            String target = requestData.NavigationTarget.Contains("ls-navigation//") ? 
                requestData.NavigationTarget.Replace("ls-navigation//", "") :
                requestData.NavigationTarget;

            int parameterIndex = target.IndexOf('?');
            String parameters = null;
            if (parameterIndex > 0 && (target.Length > parameterIndex))
            {
                parameters =  target.Substring(parameterIndex + 1);
                target = target.Substring(0, parameterIndex);
            }
            
            var isHttpUrl = await IsHttpUrl(requestData);
            target = isHttpUrl ? target : connection.Backend.GetSysParamValue(SystemInfoParamT.BaseHost) +
                                          connection.Backend.GetSysParamValue(SystemInfoParamT.UrlApplSuffix) + "?NavigationTarget=" + target;

            if(parameters != null)
                BaseUrlUtil.AddUrlParameter(ref target, parameters);
            var targetNode = new NavigationLeaf(NwbcConnection, target);
            targetNode.SetUrl(target);
            targetNode.SetDisplayName(requestData.TargetTitle == null ? "" : requestData.TargetTitle.ToString());
            targetNode.AppType = AppType.Canvas;

            // This overrides the Canvas set just above: a URL containing "/webgui/" or the EP FLP
            // transaction prefix is typed as SAP, and any other URL as Canvas.
            targetNode.AppType = (target.Contains("/webgui/") || target.Contains(FlpUtil.EpFlpTransactionViewPrefix)) ? AppType.SAP : AppType.Canvas;
            targetNode.SetNavigationMode(requestData.Mode);
            return targetNode;
        }


        /// <summary>
        /// The comparison is case-sensitive, so only the exact prefixes "http" and "https" count as
        /// HTTP.
        /// </summary>
        private static async Task<bool> IsHttpUrl(NavTargetResolvingRequest requestData)
        {
            var prefix = await NwbcRuntimeUtil.GetPrefix(requestData);
            return prefix.Equals("http") || prefix.Equals("https");
        }

        /// <summary>
        /// Prefixes BaseHost to a target beginning with "/", e.g. "/irj/x" becomes
        /// BaseHost+"/irj/x"; any other target, including null or empty, is returned as given.
        /// </summary>
        private static string IsRelativeUrl(NwbcConnection connection, string target)
        {
            if (target.IsSet() && target.StartsWith("/"))
                return connection.Backend.GetSysParamValue(SystemInfoParamT.BaseHost) + target;
            return target;
        }

        /// <summary>
        /// Shortcut that always parses as an OBN scenario.
        /// </summary>
        private NavigationResolvingResult ParseResolvingResultFromResponse(string escapedObnParams, string cacheKey, String response,
            bool updateCache)
        {
            return ParseResolvingResultFromResponse(escapedObnParams, cacheKey, response, true, updateCache);
        }

        /// <summary>
        /// Client URLs are resolved by the backend server's service only; a portal server has none.
        /// </summary>
        internal override void ParseResolveNavigationResult(string sResponse, out string resolvedUrl, out CanvasAppType nodeType, out LsapiNavMode mode, out string nodeId)
        {
            throw new NotSupportedException("Resolving client URLs is not supported by a portal server");
        }

        /// <summary>
        /// Handles only targets containing the EP FLP transaction prefix. It builds the node like a
        /// direct navigation, resolves it without navigating, and returns the resulting context on
        /// success. In every other case it returns null.
        /// </summary>
        internal override async Task<NavigationContext> Resolve(NavigationContext context, NavTargetResolvingRequest requestData)
        {
            if (requestData.NavigationTarget.Contains(FlpUtil.EpFlpTransactionViewPrefix))
            {
                Node targetNode = await CreateTargetNode(requestData, NwbcConnection);
                var portalTargetResult = await RuntimeUtil.ResolvePortalSapGuiTarget(targetNode, NwbcConnection, false);
                bool success = portalTargetResult.Key;
                NavigationContext changedContext = portalTargetResult.Value;
                if (success)
                    return changedContext;
            }

            return null;
        }

        /// <summary>
        /// Returns the registered node for an id already seen. In that case both the new navigation
        /// node and parentNode are ignored, and the stored node keeps its first parent.
        /// </summary>
        public PortalNode CreatePortalNode(PortalNavigationNode portalNavigationNode, PortalNode parentNode)
        {
            String key = portalNavigationNode.Id;

            if (_portalNodes.ContainsKey(key))
                return _portalNodes[key];

            PortalNode portalNode = new PortalNode(Connection, portalNavigationNode, parentNode);
            _portalNodes.Add(key, portalNode);
            return portalNode;
        }

        /// <summary>
        /// calculates unique key for the request parameters.
        /// key is combination of urlBase + objectName + methodName + obnParams
        /// </summary>
        public static string CalcObnCacheKey(NwbcConnection connection, string objectName, string methodName, string obnParms)
        {
            // Separators are added even when a part is empty, so positions stay fixed, e.g.
            // UrlBase "U", object "O", no method and params "p=1" give "U~O~~p=1".
            String cacheKey = connection.Backend.GetSysParamValue(SystemInfoParamT.UrlBase);
            cacheKey += "~";
            if (!string.IsNullOrEmpty(objectName)) cacheKey += objectName;
            cacheKey += "~";
            if (!string.IsNullOrEmpty(methodName)) cacheKey += methodName;
            cacheKey += "~";
            if (!string.IsNullOrEmpty(obnParms)) cacheKey += obnParms;
            return cacheKey;
        }

        /// <summary>
        /// Key is FullHost~target~mode. With a null systemInfo the host part is empty, e.g. "~T~"
        /// followed by the mode name, so requests without system info share entries across hosts.
        /// </summary>
        public static string CalcDoNavigateCacheKey(SystemInfo systemInfo, NavTargetResolvingRequest navTargetRequest)
        {
            String cacheKey = systemInfo == null ? "" : systemInfo.Configuration.FullHost;
            cacheKey += "~";
            if (!string.IsNullOrEmpty(navTargetRequest.NavigationTarget)) cacheKey += navTargetRequest.NavigationTarget;
            cacheKey += "~";
            cacheKey += navTargetRequest.Mode.ToString();
            return cacheKey;
        }
    }
}
