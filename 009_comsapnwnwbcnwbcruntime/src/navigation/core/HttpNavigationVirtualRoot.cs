using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.core;
using com.sap.nw.nwbc.nwbcruntime.navigation.abap;
using com.sap.nw.nwbc.nwbcruntime.util;
using com.sap.nw.nwbc.translation.api;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.cache;
using com.sap.nw.nwbc.util.trace;
using static com.sap.nw.nwbc.model.runtime.RuntimeServices;
using static com.sap.nw.nwbc.nwbcruntime.util.NwbcRuntimeUtil;

namespace com.sap.nw.nwbc.nwbcruntime.navigation.core
{
    /// <summary>
    /// With ClassInterfaceType.None, COM generates no class interface for this type; COM clients
    /// can reach it only through interfaces it implements.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public abstract class HttpNavigationVirtualRoot : Node
    {
        /// <summary>
        /// Flat lookup tables keyed by string and filled by subclasses. They stay null until a
        /// subclass assigns them, and Clear sets them back to null.
        /// </summary>
        protected Dictionary<string, ABAPNavigationTreeNode> _flatUserMenusTree;
        protected Dictionary<string, ABAPNavigationTreeNode> _flatSapMenusTree;
        protected Dictionary<string, ABAPNavigationTreeNode> _flatFavoritesMenuTree;
        /// <summary>
        /// Unlike the menu tables, this one starts as an empty dictionary, so lookups work before
        /// any load. It is null only after Clear.
        /// </summary>
        protected Dictionary<string, Node> _transactionNodes = new Dictionary<string, Node>();

        public HttpNavigationVirtualRoot(Connection connection, string id) : base(connection, id) { }

        /// <summary>
        /// Returns null when the key is absent or after Clear has nulled the table; the
        /// null-conditional call skips TryGetValue in that case, so n stays null. A null key still
        /// throws, because Dictionary rejects null keys.
        /// </summary>
        public Node FindTransactionNodeByKey(string key)
        {
            Node n = null;
            _transactionNodes?.TryGetValue(key, out n);
            return n;
        }

        #region Instances Properties & Methods

        public Dictionary<string, ABAPNavigationTreeNode> SapMenusTree => _flatSapMenusTree;

        internal NwbcConnection NwbcConnection => Connection as NwbcConnection;

        /// <summary>
        /// Uses the NwbcConnection URL when the connection is one, and otherwise falls back to the
        /// plain Connection URL, so this never fails on a non-NWBC connection.
        /// </summary>
        internal string NwbcConnectionUrl => NwbcConnection != null ? NwbcConnection.Url : Connection.Url;

        public Dictionary<string, ABAPNavigationTreeNode> UserMenusTree => _flatUserMenusTree;

        public Dictionary<string, ABAPNavigationTreeNode> FavoritesMenuTree => _flatFavoritesMenuTree;



        public abstract Task<Node> GetNodeById(string id);

        public abstract Node GetNodeByUniqueId(string id);

        public abstract List<Node> FindMatchingNodes(CanvasAppType canvasAppType, string url);

        public abstract Task<KeyValuePair<bool, string>> TryToLoadAndParseNavigationTree(SystemInfo systemInfo);

        public abstract Task ReloadAndParseSapMenuTree(bool refreshCanvas);

        internal abstract Task<ICollection<Node>> GetPersonalizeMenu();

        internal abstract Task<ICollection<Node>> GetHelpMenu();

        internal abstract Task<ICollection<Node>> GetSearchCategoryMenu();

        internal abstract Task<ICollection<Node>> GetMenuEntries();

        public override string Description => string.Empty;

        public override string Url => null;

        public override Node Parent => null;

        public override async Task<IList<Link>> GetLinks() => null;

        public override bool IsRarelyUsed => false;

        /// <summary>
        /// Any request type other than the two handled cases is logged and returns false without
        /// navigating. The as-casts yield null if the object's runtime type does not match its
        /// RequestType.
        /// </summary>
        public virtual async Task<bool> ResolveAndNavigate(NavigationResolvingRequest requestData)
        {
            switch (requestData.RequestType)
            {
                case NavigationRequestType.NavTargetOrSapSystemObjectWithoutParameter:
                    return await ResolveAndNavigateOBN(requestData as OBNResolvingRequest);
                case NavigationRequestType.NavTarget:
                    return await ResolveAndNavigateToTarget(requestData as NavTargetResolvingRequest);
                default:
                    Log.LogException(new Exception(),
                        "Resolving and navigation isn't possible: unknown request data would provided ");
                    return false;
            }
        }

        internal abstract Task<bool> ResolveAndNavigateOBN(OBNResolvingRequest requestData);

        internal abstract Task<bool> ResolveAndNavigateToTarget(NavTargetResolvingRequest navTargetResolvingRequest);

        /// <summary>
        /// A null resolvedNavData means resolving failed. That branch casts requestData to
        /// OBNResolvingRequest, so the request must be of that type, or the cast throws.
        /// </summary>
        internal virtual async Task<bool> NavigateToTarget
        (
            NavigationResolvingRequest requestData,
            NavigationResolvingResult resolvedNavData
        )
        {
            if (resolvedNavData == null) // Resolving Error
            {
                string title = Translation.Get(NwbcTextID.SH_NO_CONTENT_TEXT);
                string message = Translation.Get(NwbcTextID.TXTID_FND_NAVIGATION_FAILED);

                OBNResolvingRequest obnRequestData = (OBNResolvingRequest) requestData;
                // The %0 placeholder becomes SystemAlias.ObjectName.MethodName; for example, alias
                // S1, object Order and method display give S1.Order.display.
                message = message.Replace("%0",
                    obnRequestData.SystemAlias + "." + obnRequestData.ObjectName + "." + obnRequestData.MethodName);

                ShowErrorDialog(title, message);

                return TestContentSimulator.Instance.DoNotNavigate;
            }

            bool keepHighlighting = false;
            // GetTargetNode returns a pair: Key is the updated highlighting flag and Value is the
            // node to open, which may be null.
            KeyValuePair<bool, Node> result = await GetTargetNode(resolvedNavData, requestData.Session.Id, keepHighlighting, null);
            keepHighlighting = result.Key;
            Node targetNode = result.Value;

            if (targetNode != null)
            {
                NavigationContext context = new NavigationContext(targetNode)
                {
                    Title = targetNode.DisplayName,
                    ProtectedWork = false,
                    Postbody = resolvedNavData.Postbody,
                    CallingSessionId = requestData.Session?.Id,
                    PutToHistory = !(targetNode is ObnNode),
                };

                // A nonzero mode on the request wins. Otherwise the node's own mode is used, and
                // AUTO becomes CURRENT_SESSION, so the UI never receives AUTO from this path.
                if (requestData.Mode != 0) context.NavigationMode = requestData.Mode;
                else context.NavigationMode = targetNode.NavigationMode == LsapiNavMode.AUTO ? LsapiNavMode.CURRENT_SESSION : targetNode.NavigationMode;

                UiCallbacks.NavigateInUi(context);
            }
                
            // Returns true even when no target node was found and nothing was navigated.
            return true;
        }

        /// <summary>
        /// Also nulls _transactionNodes. After this call FindTransactionNodeByKey returns null and
        /// the three tree properties return null until a subclass reloads them.
        /// </summary>
        public virtual void Clear()
        {
            Log.Verbose("Clear user menu tree: " + _flatUserMenusTree?.Count + " entries");
            _flatUserMenusTree = null;

            Log.Verbose("Clear user menu tree: " + _flatSapMenusTree?.Count + " entries");
            _flatSapMenusTree = null;

            _flatFavoritesMenuTree = null;

            _transactionNodes = null;
        }

        /// <summary>
        /// Accepts either a Stream or other content and picks AddContentAsStream or AddContent to
        /// match. It returns the cached file name, or an empty string when system info is not yet
        /// loaded. NwbcConnection.Backend is dereferenced directly, so the connection must be an
        /// NwbcConnection.
        /// </summary>
        public string UpdateCache(object content, string cacheKey, string timeStamp, CacheManagerType type, int month = 3)
        {
            // Streams are rewound before anything else, so the cache writes the whole content even
            // if the caller has already read from it.
            if (content is Stream) SetStreamToBegin(content as Stream);
            string fileName = "";

            if (!NwbcConnection.Backend.IsSystemInfoLoaded)
                return fileName;

            // If the Cache Entry is new (i.e ClearCache).
            // or the File for this Cache Entry doesn't exist
            // or there is a new Version of this File on the server,
            // then create a new Cache Entry, add the needed settings and save the file in the somePath.
            CacheManager cMgr = CacheManagerFactory.GetCacheManager(type, true, 0);
            NWBCCacheEntry cEntry = cMgr.GetCacheEntry(cacheKey);
            // With the default month = 3, the entry expires three months from now, stored as a
            // 14-digit yyyyMMddHHmmss string.
            DateTime dtCacheEntryExpires = DateTime.Now.AddMonths(month);

            // A new entry is written when there is no entry, when its file is gone, or when the
            // server timestamp differs; any other case reuses the stored file name.
            if (cEntry == null || !cMgr.IsCacheFileExistsForEntry(cEntry) || timeStamp != cEntry.serverTimeStamp)
            {
                cEntry = new NWBCCacheEntry()
                {
                    serverTimeStamp = timeStamp,
                    id = cacheKey,
                    type = type == CacheManagerType.PERMANENT || type == CacheManagerType.USER_PERMANENT
                        ? NWBCCacheType.TYPE_PERMANENT
                        : NWBCCacheType.TYPE_VOLATILE,
                    expirationDate = dtCacheEntryExpires.ToString("yyyyMMddHHmmss")
                };

                if (content is Stream)
                    fileName = cMgr.AddContentAsStream(cEntry, InternalGetSysParamValue(SystemInfoParamT.SYSTEMINFO_PARAM_SAP_CLIENT) + "_" + InternalGetSysParamValue(SystemInfoParamT.SYSTEMINFO_PARAM_USER) + "_"
                        , content, false);
                else
                    fileName = cMgr.AddContent(cEntry, InternalGetSysParamValue(SystemInfoParamT.SYSTEMINFO_PARAM_SAP_CLIENT) + "_" + InternalGetSysParamValue(SystemInfoParamT.SYSTEMINFO_PARAM_USER) + "_"
                        , content, false);
            }
            else
            {
                // When an entry is reused, USER_PERMANENT maps to permanent here, as it does for a
                // new entry.
                cEntry.type = type == CacheManagerType.PERMANENT || type == CacheManagerType.USER_PERMANENT ? NWBCCacheType.TYPE_PERMANENT : NWBCCacheType.TYPE_VOLATILE;
                cEntry.expirationDate = dtCacheEntryExpires.ToString("yyyyMMddHHmmss");
                fileName = cEntry.fileName;
            }

            // Saves in both branches, so a reused entry's refreshed type and expiry are written
            // out as well.
            cMgr.SaveAll();
            return fileName;
        }

        /// <summary>
        /// Stream-only variant of the method above, with the same rules. A null stream skips the
        /// rewind but is still passed to AddContentAsStream when a new entry is needed.
        /// </summary>
        public string UpdateCache(Stream stream, string cacheKey, string timeStamp, CacheManagerType type, int month = 3)
        {
            if (stream != null) SetStreamToBegin(stream);
            string fileName = "";
            if (!NwbcConnection.Backend.IsSystemInfoLoaded)
                return fileName;

            // If the Cache Entry is new (i.e ClearCache).
            // or the File for this Cache Entry doesn't exist
            // or there is a new Version of this File on the server,
            // then create a new Cache Entry, add the needed settings and save the file in the somePath.
            CacheManager cMgr = CacheManagerFactory.GetCacheManager(type, true, 0);
            NWBCCacheEntry cEntry = cMgr.GetCacheEntry(cacheKey);
            DateTime dtCacheEntryExpires = DateTime.Now.AddMonths(month);

            if (cEntry == null || !cMgr.IsCacheFileExistsForEntry(cEntry) || timeStamp != cEntry.serverTimeStamp)
            {
                cEntry = new NWBCCacheEntry()
                {
                    serverTimeStamp = timeStamp,
                    id = cacheKey,
                    type = type == CacheManagerType.PERMANENT || type == CacheManagerType.USER_PERMANENT
                        ? NWBCCacheType.TYPE_PERMANENT
                        : NWBCCacheType.TYPE_VOLATILE,
                    expirationDate = dtCacheEntryExpires.ToString("yyyyMMddHHmmss")
                };

                fileName = cMgr.AddContentAsStream(cEntry, InternalGetSysParamValue(SystemInfoParamT.SYSTEMINFO_PARAM_SAP_CLIENT) + "_" + InternalGetSysParamValue(SystemInfoParamT.SYSTEMINFO_PARAM_USER) + "_", stream, false);
            }
            else
            {
                cEntry.type = type == CacheManagerType.PERMANENT || type == CacheManagerType.USER_PERMANENT ? NWBCCacheType.TYPE_PERMANENT : NWBCCacheType.TYPE_VOLATILE;
                cEntry.expirationDate = dtCacheEntryExpires.ToString("yyyyMMddHHmmss");
                fileName = cEntry.fileName;
            }

            cMgr.SaveAll();
            return fileName;
        }

        /// <summary>
        /// A special node from CheckForSpecialNodes takes precedence and skips the unique-id
        /// lookup; its Key tells whether the request must stay out of the history.
        /// </summary>
        protected async Task<Node> HandleLsNavigation(NavTargetResolvingRequest requestData, UrlQueryString getParams)
        {
            KeyValuePair<bool, Node> result = await CheckForSpecialNodes(requestData.NavigationTarget);
            bool preventHistory = result.Key;
            Node specialNode = result.Value;

            Node targetNode;

            if (specialNode != null)
            {
                targetNode = specialNode;
                if (preventHistory)
                {
                    requestData.History = 2;
                }
                return targetNode;
            }
            // Returns null after showing an error dialog when no node matches the link.
            targetNode = ResolveLsMinusNavigation(requestData, ref getParams);
            return targetNode;
        }

        private NavigationNode ResolveLsMinusNavigation(NavTargetResolvingRequest requestData, ref UrlQueryString getParams)
        {
            string fullUrlPlusGetParams = requestData.TargetWithoutParameters;
            var lsLength = fullUrlPlusGetParams.StartsWith("nwbc-navigation://") ? "nwbc-navigation://".Length : "ls-navigation://".Length;
            string gotoThat = fullUrlPlusGetParams.Substring(lsLength);

            // Null if there is no NwbcConnection or no matching node. A match that is not a
            // NavigationNode makes the cast throw.
            NavigationNode targetNode = (NavigationNode) NwbcConnection?.Backend.FindNodeByUniqueId(gotoThat);
            if (targetNode == null)
            {
                var title = Translation.Get(NwbcTextID.SH_NO_CONTENT_TEXT);
                var message = Translation.Get(NwbcTextID.TXTID_FND_NAVIGATION_FAILED2, gotoThat ?? "NULL");
                ShowErrorDialog(title, message);
                return null;
            }

            // Parameters cut off the request target are appended to getParams.
            if (requestData.ContainsParameters(out string cutParams))
            {
                getParams.Append(cutParams);
            }

            if (targetNode.Url != null && targetNode.Url.StartsWith("file://"))
                getParams = null;

            return targetNode;
        }

        public abstract IList<Node> GetFavoritesMenuChildren();

        /// <summary>
        /// Shows the same error dialog as NavigateToTarget on a failed resolve; requestData must be
        /// an OBNResolvingRequest, or the cast throws.
        /// </summary>
        protected void ShowError(NavigationResolvingRequest requestData)
        {
            string title = Translation.Get(NwbcTextID.SH_NO_CONTENT_TEXT);
            string message = Translation.Get(NwbcTextID.TXTID_FND_NAVIGATION_FAILED);

            OBNResolvingRequest obnRequestData = (OBNResolvingRequest) requestData;
            message = message.Replace("%0", obnRequestData.SystemAlias + "." + obnRequestData.ObjectName + "." + obnRequestData.MethodName);

            ShowErrorDialog(title, message);
        }

        internal abstract Task<KeyValuePair<bool, Node>> GetTargetNode(NavigationResolvingResult navigationResolveResult,
            SessionId sessionId, bool keepHighlighting, string title);

        internal abstract void ParseResolveNavigationResult(string sResponse,
            out string resolvedUrl, out CanvasAppType nodeType, out LsapiNavMode mode, out string nodeId);

        internal abstract Task<NavigationContext> Resolve(NavigationContext context,
            NavTargetResolvingRequest requestData);

        /// <summary>
        /// Requires the connection to be an NwbcConnection; the value comes from the backend's
        /// system info.
        /// </summary>
        protected string InternalGetSysParamValue(SystemInfoParamT param) => NwbcConnection.Backend.GetSysParamValue(param);

        #endregion Instances Properties & Methods
    }
}
