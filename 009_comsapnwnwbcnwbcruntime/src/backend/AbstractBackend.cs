/*
 * Provides the shared backend behaviour over one connection: a subclass creates the navigation
 * root in InitializeRoot and supplies system info and the navigation tree, and this class handles
 * the rest. Node lookups, tree queries and navigation resolving are passed to that root, and
 * return null, false or an empty list while no root exists. LoadSysInfoAndNavTree needs
 * InitializeRoot to have run first. It fetches system info only when none is cached, then loads
 * the navigation tree, and it disconnects the connection when either step fails. System parameters
 * are read from the cached system info, with some values taken from the connection instead, and
 * they feed the formatted display strings.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.landscape;
using com.sap.nw.nwbc.nwbcruntime.core;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.nwbcruntime.navigation.core;
using com.sap.nw.nwbc.translation.api;
using com.sap.nw.nwbc.nwbcruntime.util;

namespace com.sap.nw.nwbc.nwbcruntime.backend
{
    public abstract class AbstractBackend : IBackend
    {
        protected Connection _connection;
        /// <summary>
        /// Stays null until a subclass's InitializeRoot assigns it, and Clear or a failed load sets
        /// it back to null; NavigationRoot returns this field, so every delegating method below
        /// checks it first.
        /// </summary>
        protected HttpNavigationVirtualRoot _root;
        /// <summary>
        /// Filled by LoadSysInfoAndNavTree from GetSystemInfo or by SetSystemInfo;
        /// LoadSysInfoAndNavTree only fetches when this is null, so a cached value is reused until
        /// Clear.
        /// </summary>
        protected SystemInfo _systemInfo;

        public abstract void InitializeRoot();

        protected abstract Task<ICollection<Node>> GetNavigationTree();

        public abstract Task<KeyValuePair<string, SystemInfo>> GetSystemInfo();

        protected abstract string SystemFromConnection { get; }

        /// <summary>
        /// Written by the Menu case of GetTree and reset by Clear.
        /// </summary>
        private ICollection<Node> _menuTree = null;

        public AbstractBackend(Connection connection)
        {
            _connection = connection;
            _root = null;
            _systemInfo = null;
        }

        public Node Root => _root;

        public SystemInfo SystemInfo => _systemInfo;

        /// <summary>
        /// A SystemInfo whose Configuration or UserInfo is null counts as not loaded.
        /// </summary>
        public bool IsSystemInfoLoaded => SystemInfo is not null && SystemInfo.Configuration is not null && SystemInfo.UserInfo is not null;

        public async Task<Node> FindNode(string nodeId)
        {
            if (NavigationRoot != null)
            {
                Node foundNode = await NavigationRoot.GetNodeById(nodeId);
                return foundNode;
            }
            return null;
        }

        public Node FindNodeByUniqueId(string nodeId)
        {
            if (NavigationRoot != null)
            {
                Node foundNode = NavigationRoot.GetNodeByUniqueId(nodeId);
                return foundNode;
            }
            return null;
        }

        public List<Node> FindMatchingNodes(CanvasAppType canvasAppType, string url)
        {
            if (NavigationRoot != null)
            {
                List<Node> foundNode = NavigationRoot.FindMatchingNodes(canvasAppType, url);
                return foundNode;
            }
            return new List<Node>();
        }

        /// <summary>
        /// The Navigation tree comes from the subclass's GetNavigationTree, while the other kinds
        /// come from the root; a missing root or a tree type with no case gives a null collection.
        /// </summary>
        public async Task<ICollection<Node>> GetTree(BackendTreeType treeType)
        {
            if (NavigationRoot != null)
            {
                switch (treeType)
                {
                    case BackendTreeType.Navigation:
                        return await GetNavigationTree();

                    case BackendTreeType.Menu:
                        _menuTree = await NavigationRoot.GetMenuEntries();
                        return _menuTree;

                    case BackendTreeType.Help:
                        return await NavigationRoot.GetHelpMenu();

                    case BackendTreeType.Perso:
                        return await NavigationRoot.GetPersonalizeMenu();

                    case BackendTreeType.SearchCategory:
                        return await NavigationRoot.GetSearchCategoryMenu();
                }
            }

            return await System.Threading.Tasks.Task.FromResult<ICollection<Node>>(null);
        }

        // Nav. specific
        public async Task<bool> ResolveAndNavigate(NavigationResolvingRequest resolvingRequestData)
        {
            Log.Verbose(" resolvingRequestData is " + resolvingRequestData?.ToString());
            // Only a NavTargetResolvingRequest is checked for an unset target; other request types
            // go straight to the root.
            if (resolvingRequestData is NavTargetResolvingRequest  request && !BasicExtensionMethods.IsSet(request.NavigationTarget))
            {
                Log.Verbose("Resolving for navigation is not possible because target is equal null");
                return false;
            }

            if (NavigationRoot != null)
            {
                return await NavigationRoot.ResolveAndNavigate(resolvingRequestData);
            }

            return false;
        }

        // Nav. specific
        public async Task<NavigationContext> Resolve(NavigationContext context)
        {
            using FootprintBase f = new Footprint();

            // The request carries the node URL in Default mode plus the context's post body and
            // title; the remaining arguments are null.
            NavTargetResolvingRequest requestData = new NavTargetResolvingRequest(context.Node.Url, LsapiNavMode.Default,
                    context, null, context.Postbody, null, null, context.Title);

            // When the target's prefix needs no resolving, null is returned without asking the
            // root, so callers get null both here and when no root exists.
            if (!await ResolvingNeeded(requestData, context.Node.CanvAppType))
                return null;

            if (NavigationRoot != null)
            {
                return await NavigationRoot.Resolve(context, requestData);
            }

            return null;
        }

        // Nav. specific
        public async Task<ResolvingResult> ResolveNwbcUrl(string sapNwbcUrlStr)
        {
            using var f = new Footprint();
            if (!_connection.Url.IsSet())
            {
                throw new NwbcException("NwbcConnection.Backend: FAIL to ResolveNWBC URL from server! The connection has invalid URL.");
            }
            if (!_connection.Url.EndsWith("/"))
                _connection.Url += "/";

            string url = _connection.Url + "~api/RESOLVE_NAVIGATION?append_query_parms_to_url=X";
            // The source URL is added only when set and is URL-encoded; without it the request
            // carries just the append_query_parms_to_url flag.
            if (sapNwbcUrlStr.IsSet())
            {
                url += "&source=";
                url += sapNwbcUrlStr.UrlEncode();
            }

            using WebUtil.ResponseData responseData = await WebUtil.SendHttpRequestAsync(url, _connection, "GET", true);
            string sResponse = responseData.ContentString;

            // Success needs both a successful status and a non-empty body; anything else throws
            // with the body and status code in the message.
            if (responseData.IsSuccessful && sResponse.IsSet())
            {
                string resolvedUrl = null;
                CanvasAppType nodeType = CanvasAppType.None;
                // These are defaults that the parser's out parameters overwrite.
                LsapiNavMode mode = LsapiNavMode.Inplace;   // Set default to inplace
                string nodeId = null;

                NavigationRoot.ParseResolveNavigationResult(sResponse, out resolvedUrl, out nodeType, out mode, out nodeId);

                // The node lookup may yield null, and the ResolvingResult is still built with the
                // resolved URL, type and mode.
                Node foundNode = await FindNode(nodeId);
                f.SetResult($"url={resolvedUrl} nodeType={nodeType.ToString()} mode={mode.ToString()} nodeId={nodeId}");

                return new ResolvingResult(resolvedUrl, nodeType, mode, nodeId, foundNode);
            }
            else
            {
                throw new NwbcException("NwbcConnection.Backend: FAIL to ResolveNWBC URL from server! " +
                                        "The response is [" + sResponse + "] with " + responseData.StatusCode.ToString() + " status.");
            }
        }

        /// <summary>
        /// Reads the value from cached system info first, then overrides three parameters: SystemId
        /// always comes from the connection, LandscapeUrl becomes the connection Url only for a
        /// temporary landscape item, and a missing Language becomes "EN". A null value, or a failed
        /// Convert.ChangeType (for example "abc" as int), is logged where relevant and yields
        /// default(T).
        /// </summary>
        public T GetSysParamValueT<T>(SystemInfoParamT param)
        {
            object value = null;
            if (_systemInfo is not null)
            {
                value = _systemInfo.GetValue(param);
            }

            switch (param)
            {
                case SystemInfoParamT.SystemId:
                    value = _connection.SystemId;
                    break;

                case SystemInfoParamT.LandscapeUrl:
                    if (((ILandscapeItem)_connection.LandscapeService).IsTemporary)
                        value = _connection.Url;
                    break;

                case SystemInfoParamT.Language:
                    if (value == null) value = "EN";
                    break;
            }

            T result;
            if (value != null)
            {
                try
                {
                    result = (T)Convert.ChangeType(value, typeof(T));
                    return result;
                }
                catch (Exception e)
                {
                    Log.LogException(e, "Converting system param does not work as expected");
                }
            }
            result = default(T);
            return result;
        }

        public string GetSysParamValue(SystemInfoParamT param)
        {
            return GetSysParamValueT<string>(param);
        }

        protected string SystemNameFromConnectionUrl
        {
            get
            {
                try
                {
                    return _connection.Url.IsSet() && new Uri(_connection.Url).Host.Split('.').Length > 1 ?
                                new Uri(_connection.Url).Host.Split('.')[0] : _connection.Name;
                }
                catch (System.Exception)
                {
                    return _connection.Name;
                }
            }
        }
        protected string ClientFromConnection
        {
            get
            {
                // Returns an empty string when there is no connection, so the format code below
                // can test and concatenate it.
                return _connection is not null ? _connection.Client : "";
            }
        }

        /// <summary>
        /// Gathers all four parts first: sClient is the CLIENT parameter from system info and
        /// sClient2 is the connection's client. For HostClientProdVersion with host "abc", both
        /// clients "100" and product "7.5", the steps give "abc", then "abc/100", then "abc/100 |
        /// 7.5", then "abc/100 | 7.5 [100]". A type with no case returns "".
        /// </summary>
        public string GetFormattedSystemInfoString(SystemInfoString sysInfoType)
        {
            string sRet = "";

            string sPrd = GetSysParamValue(SystemInfoParamT.ProductVersion);
            string sHost = this.SystemFromConnection;
            string sClient = GetSysParamValue(SystemInfoParamT.CLIENT);
            string sClient2 = this.ClientFromConnection;
            switch (sysInfoType)
            {
                case SystemInfoString.Host:
                    sRet = sHost;
                    break;
                case SystemInfoString.ClientFromConfiguration:
                    sRet = sClient;
                    break;
                case SystemInfoString.ClientFromConnection:
                    sRet = sClient2;
                    break;
                case SystemInfoString.ProdVersion:
                    sRet = sPrd;
                    break;

                case SystemInfoString.HostClient:
                    sRet = sHost;
                    if (sClient2.IsSet()) sRet = sRet + "/" + sClient2;
                    break;
                case SystemInfoString.ProdVersionClient:
                    sRet = sPrd;
                    if (sClient.IsSet()) sRet = sRet + " [" + sClient + "]";
                    break;

                case SystemInfoString.HostClientProdVersion: // "HOST CLIENT | Product Version"
                    sRet = sHost;
                    if (sClient2.IsSet()) sRet = sRet + "/" + sClient2;
                    if (sPrd.IsSet() && sHost.IsSet()) sRet = sRet + " | " + sPrd;
                    if (sClient.IsSet()) sRet = sRet + " [" + sClient + "]";
                    break;

                case SystemInfoString.ProdVersionClientHostClient: // "Product Version CLIENT | HOST CLIENT"
                    sRet = sPrd;
                    if (sClient.IsSet()) sRet = sRet + " [" + sClient + "]";
                    // The separator is added only when both product and host are set, but the host
                    // is appended regardless; with an empty product the result is "abc [100]".
                    if (sPrd.IsSet() && sHost.IsSet()) sRet += " | ";
                    sRet += sHost;
                    if (sClient2.IsSet()) sRet = sRet + " [" + sClient2 + "]";
                    break;
            }
            return sRet;
        }
        /// <summary>
        /// Keeps the connection but drops the root, so InitializeRoot must run again before
        /// LoadSysInfoAndNavTree, which dereferences _root.
        /// </summary>
        public void Clear()
        {
            _root = null;
            _systemInfo = null;
            _menuTree = null;
        }

        internal void SetSystemInfo(SystemInfo systemInfo)
        {
            _systemInfo = systemInfo;
        }

        public HttpNavigationVirtualRoot NavigationRoot => _root;


        public async Task<bool> LoadSysInfoAndNavTree()
        {
            if (_connection == null) return false;
            Log.Verbose("LoadSysInfoAndNavTree");

            // A disconnected connection returns false without a further Disconnect call.
            if (_connection.Status.State == ConnectionState.DISCONNECTED)
            {
                return false;
            }

            string errorDetails;

            if (SystemInfo is null)
            {
                var result = await GetSystemInfo();
                _systemInfo = result.Value;
                if (SystemInfo is null)
                {
                    // A null system info clears the root and disconnects with a translated message
                    // naming the connection.
                    errorDetails = Translation.Get(NwbcTextID.SH_LOGON_FAILED_SYSTEMINFO_SHUTDOWN, _connection.Name);
                    _root = null;
                    _connection.Disconnect(errorDetails);
                    return false;
                }
            }

            //get navigation tree
            var result2 = await _root.TryToLoadAndParseNavigationTree(SystemInfo);
            bool isOk = result2.Key;

            if (!isOk)
            {
                // An AbapSecondaryConnection keeps its root and still returns true when the tree
                // fails to load.
                if (!(_connection is AbapSecondaryConnection))
                {
                    errorDetails = Translation.Get(NwbcTextID.TXTID_FND_NAVIGATION_TREE_FAILED_3, _connection.Name);
                    _root = null;
                    _connection.Disconnect(errorDetails);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Chooses by the prefix that GetPrefix extracts from the request. The listed navigation
        /// prefixes always need resolving. http and https need it only when the target contains the
        /// FLP transaction view prefix, or when the URL maps to UiInternalWebDynpro while the node
        /// is not already of that type. Every other prefix returns false.
        /// </summary>
        private async Task<bool> ResolvingNeeded(NavTargetResolvingRequest requestData,
                CanvasAppType type)
        {
            string value = await NwbcRuntimeUtil.GetPrefix(requestData);
            switch (value)
            {
                case "ls-navigation":
                case "obn":
                case "pcd":
                case "roles":
                case "ls-obn":
                case "ls-ibn":
                case "ls-tr":
                case "sap-lpd":
                    return true;
                case "https":
                case "http":
                    if (requestData.NavigationTarget.Contains(FlpUtil.EpFlpTransactionViewPrefix))
                        return true;
                    if (requestData.NavigationTarget is not null && type != CanvasAppType.UiInternalWebDynpro &&
                        NwbcRuntimeUtil.GetAppTypeForUrl(requestData.NavigationTarget, _connection) == AppType.UiInternalWebDynpro
                        || requestData.NavigationTarget.Contains(FlpUtil.EpFlpTransactionViewPrefix))
                        return true;
                    break;
            }

            return false;
        }
    }
}
