/*
 * Connects the runtime to an ABAP system: it sets up a virtual navigation root, works out the
 * system name, loads the navigation tree and fetches the system info XML. GetSystemInfo builds one
 * URL from the connection and parses the reply, returning both the raw XML and the parsed object.
 * PingAndTryGetSystemInfoAsync first pings every configured base URL prefix at once and keeps the
 * best-priority URL that answered. It then fetches system info from that URL, stores it in
 * _systemInfo, and writes the URL and cookies back to shared state. A semaphore lets only one call
 * of that method run at a time, because it reads and sets the cached URL.
 */
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.core;
using com.sap.nw.nwbc.util.cookiestore;
using com.sap.nw.nwbc.nwbcruntime.util;
using com.sap.nw.nwbc.util;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using com.sap.nw.nwbc.nwbcruntime.navigation.abap;

using com.sap.nw.nwbc.translation.api;
using com.sap.nw.nwbc.config;

namespace com.sap.nw.nwbc.nwbcruntime.backend
{
    /// <summary>
    /// Backend for ABAP connections; system info comes either from the connection URL directly or
    /// from a pinged base URL prefix.
    /// </summary>
    public class AbapBackend : AbstractBackend
    {
        /// <summary>
        /// If it is enabled (true), navigation tree of ABAP system is loaded, if it is disabled (false), GetNavigationTree returns an empty collection
        /// and thus no navigation tree in ABAP system is loading.
        /// </summary>
        public bool IsAllowedToLoadNavigationTree { get; set; } = true;
        /// <summary>
        /// Holds the ping URL that won the last ping round. Once set, later calls skip pinging and
        /// go straight to the system info request; it stays null after a round with no successful
        /// ping, so the next call pings again.
        /// </summary>
        private string _fastestSuccessfulPingedUrl = null;

        /// <summary>
        /// Initial and maximum count of 1, so the semaphore acts as an async lock around
        /// PingAndTryGetSystemInfoAsync.
        /// </summary>
        private SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);

        public AbapBackend(Connection connection) : base(connection)
        {
            
        }

        public override void InitializeRoot()
        {
            // The virtual root is built from the current connection under a fixed identifier.
            _root = new ABAPNavigationVirtualRoot(_connection, "__ABAP_VIRTUAL_ROOT__");
        }

        #region properties

        protected override string SystemFromConnection
        {
            get
            {
                // A null connection or a null SystemId both become the empty string, which IsSet
                // rejects, so the name falls back to one derived from the connection URL.
                string systemName = _connection?.SystemId ?? "";
                if (!systemName.IsSet())
                {
                    systemName = SystemNameFromConnectionUrl;
                }

                return systemName;
            }
        }

        #endregion properties

        #region methods

        protected override async Task<ICollection<Node>> GetNavigationTree()
        {
            //if navigation is not allowed return an empty tree 
            List<Node> nodes = new List<Node>();
            // This check comes first, so a disabled backend never touches NavigationRoot and
            // always returns an empty list.
            if (!IsAllowedToLoadNavigationTree)
            {
                Log<Ambits.Runtime>.Verbose("Loading of navigation tree is disabled by IsAllowedToLoadNavigationTree property (AbapSecondaryConnection).");
                return nodes;
            }

            if (NavigationRoot != null)
            {
                // Only the tree that matches the runtime setting is loaded, and only when it is
                // still null, so repeated calls reuse the tree already parsed.
                if (NwbcRuntime.UseSapMenuTreeInsteadOfRoleTree && NavigationRoot.SapMenusTree == null)
                {
                    await NavigationRoot.ReloadAndParseSapMenuTree(false);
                }
                else if (!NwbcRuntime.UseSapMenuTreeInsteadOfRoleTree && NavigationRoot.UserMenusTree == null) 
                {
                    // Key is the success flag and Value the error details. A failure is only
                    // logged; the method still goes on to read the root's children, which may then
                    // be empty.
                    KeyValuePair<bool, string> result = await NavigationRoot.TryToLoadAndParseNavigationTree(SystemInfo);
                    bool isOk = result.Key;
                    string errorDetails = result.Value;
                    if (!isOk)
                    {
                        Log.Error($"Loading of navigation tree failed. Error details: {errorDetails}");
                    }
                }
            }
            // Guards the GetChildren call below when there is no root; the caller then gets an
            // empty list.
            if (NavigationRoot == null)
            {
                return nodes;
            }
            nodes.AddRange(await NavigationRoot.GetChildren());
            // An empty tree on a connection already in ERROR state replaces the status details
            // with a translated navigation-failure text.
            if (nodes.Count == 0 && _connection != null && _connection.Status.State == ConnectionState.ERROR)
            {
                _connection.Status.Details = Translation.Get(NwbcTextID.TXTID_FND_NAVIGATION_TREE_FAILED_1);
            }

            return nodes;
        }

        public override async Task<KeyValuePair<string, SystemInfo>> GetSystemInfo()
        {
            // Disposed when the method returns, so the footprint covers the whole request.
            using var foot = new Footprint("AbapBackend.GetSystemInfo for current connection Url: ", _connection.Url);

            // The method relies on _connection being an NwbcConnection, since its members are used
            // without a null check.
            NwbcConnection connection = _connection as NwbcConnection;

            if (!connection.Url.EndsWith("/"))
                connection.Url = connection.Url + "/";

            var url = connection.Url + NwbcRuntimeUtil.SystemInfoPath;

            // Query parameters are added in order: client info, the login URL (the
            // slash-terminated connection URL), the accessibility flag if needed, and usage data.
            UrlTools.AppendClientInfoToUrl(ref url, connection);

            // ALWAYS set login_url for NWBC desktop here (i.e. from this class)
            // (if needed - set it for /navigation too)
            BaseUrlUtil.AddOrReplaceUrlParameter(ref url,
                                                 "sap-nwbc-login-url",
                                                 connection.Url);

            // The accessibility parameter is added only when login data exists and has
            // accessibility mode on.
            if (connection.LoginData != null && connection.LoginData.IsAccessibilityMode)
                BaseUrlUtil.AddOrReplaceUrlParameter(ref url, "sap-accessibility", "X");

            UrlTools.AppendUsageDataUrlParameter(ref url, connection);

            // System info will be sent as XML
            string sapSystemInfoXml = null;
            SystemInfo empSystemInfo = null; // To access Emphasize configuration from NwbcI.
            bool isSuccessful;

            Log.Debug(" Loading The SystemInfo from SERVER: url=[\t" + url + "\t]");

            // The response is disposed as soon as the success flag and the content string are
            // copied out.
            using (WebUtil.ResponseData responseData = await WebUtil.SendHttpRequestAsync(url, connection, "GET", false, null, false, 120000, true, false, true, true))
            {
                isSuccessful = responseData.IsSuccessful;
                sapSystemInfoXml = responseData.ContentString;
            }

            // Parsing is attempted only for a successful response with non-empty content;
            // otherwise empSystemInfo stays null.
            if (isSuccessful && sapSystemInfoXml.IsSet())
            {
                empSystemInfo = SystemInfo.Parse(sapSystemInfoXml);
                if (empSystemInfo != null)
                    Log.Debug(empSystemInfo.ToString());                                   
            }

            // A missing RolesKey counts as a failed load just like a null result. In that case the
            // connection's client and URL are not touched, but the raw XML and any parsed object
            // are still returned to the caller.
            if (empSystemInfo == null || empSystemInfo.UserInfo.RolesKey == null)
            {
                Log.Debug(" FAIL to LOAD SystemInfo from server! " + (empSystemInfo == null ? "The UserInfo is NULL" : ""));
            }
            else
            {
                // Since 1.1.0.36
                // better client driven => set it by ourselves
                // we are setting it at client socket level (so NWBCore or BSP calls may use it)
                connection.Client = empSystemInfo.UserInfo.Client;

                // rewrite host if system used by backend differs from connection url
                if(connection.UsesWebDispatcher)
                {
                    // the content server lists the probably wrong hosts/baseUrls so we have to adapt it accordingly
                    empSystemInfo.Configuration?.AdaptFullHost(connection.Url);
                    // With a Web Dispatcher in use, the hosts given by the server are replaced by
                    // the connection URL so that later requests go through the dispatcher.
                    Log<Ambits.Runtime>.Verbose($"Because this connection uses WebDispatcher, FullBaseUrl and FullHost of the Systeminfo.Configuration are adapted to: {connection.Url}");
                }
            }

            // Either element of the pair may be null, for example when the request failed or
            // parsing returned nothing.
            return new KeyValuePair<string, SystemInfo>(sapSystemInfoXml, empSystemInfo);
        }

        /// <summary>
        /// Tries to get system info. First part checks which base url to the server can be used for 
        /// obtaining a system info xml. The base urls are sorted by priority. The second part tries
        /// to retrieve the system info xml by the found pingable base url.
        /// </summary>
        public async Task<bool> PingAndTryGetSystemInfoAsync()
        {
            // The wait comes before the try, so the finally block releases only a semaphore that
            // was actually acquired.
            await _semaphoreSlim.WaitAsync();
            try
            {
                using var foot = new Footprint("AbapBackend.TryGetSystemInfo started, current document url = ", _connection.Url);
                try
                {
                    NwbcConnection connection = _connection as NwbcConnection;

                    // The ping phase runs only while no URL is cached.
                    if (_fastestSuccessfulPingedUrl == null)
                    {
                        // The cookies for the connection URL are attached only when the SSO token
                        // setting is on; otherwise a plain client without them is used.
                        ICookieStore intCookieStore = (CookieHandler.Instance.GetInternalCookieStore());
                        CookieContainer cookieCollection = intCookieStore.GetCookiesForUrlAsContainer(new Uri(connection.Url));
                        bool useSSOToken = CfgSingleProperty.Get<bool>(CfgEnums.NWBC_USE_SSO_TOKEN);
                        HttpClient client;
                        if (useSSOToken)
                        {
                            var httpClientHandlerUsingSsoToken = new HttpClientHandler { CookieContainer = cookieCollection };
                            // Each ping is limited to 10 seconds, and "Connection: close" stops
                            // the pooled connection from being reused.
                            client = new HttpClient(httpClientHandlerUsingSsoToken) { Timeout = new TimeSpan(0, 0, 10) };
                            client.DefaultRequestHeaders.Add("Connection", "close");
                        }
                        else
                            client = new HttpClient() { Timeout = new TimeSpan(0, 0, 10) };

                        Uri uri = new Uri(_connection.Url);
                        string cleanBase = uri.Scheme.IsSet() ? (uri.Scheme + "://" + uri.Host) : uri.Host;
                        cleanBase = uri.Port <= 0 ? cleanBase : (cleanBase + (":" + uri.Port));

                        // File URIs have no usable host, so their absolute path is used as the
                        // base.
                        if (uri.IsFile)
                            cleanBase = uri.AbsolutePath;

                        List<Task<WebUtil.PingResult>> tasks = new List<Task<WebUtil.PingResult>>();
                        // Priority follows the order of BaseUrlPrefixes: the first prefix gets 1,
                        // which is the best, and each later prefix gets the next number.
                        int prio = 1;
                        foreach (string s in connection.BaseUrlPrefixes) // connection.BaseUrlPrefixes are all different (no extra storing of already checked values necessary)
                        {
                            // The prefix is made to end in "/" so the system info path joins onto
                            // it cleanly.
                            string prefix = (s.EndsWith("/")) ? s : s + "/";
                            string url = cleanBase + prefix + NwbcRuntimeUtil.SystemInfoPath;

                            if (connection.Client.IsSet()) BaseUrlUtil.AddOrReplaceUrlParameter (ref url, "sap-client", connection.Client);
                            if (connection.Language.IsSet()) BaseUrlUtil.AddOrReplaceUrlParameter (ref url, "sap-language", connection.Language);
                            Log.Verbose(" Try to locate system info at url: " + url);
                            
                            // In simulator mode every candidate URL is recorded for inspection.
                            if (TestContentSimulator.UseSimulator)
                                TestContentSimulator.Instance.HttpRequestUrls.Add(url);

                            // All pings start at once; none is awaited here.
                            Task<WebUtil.PingResult> t = WebUtil.Ping(client, cleanBase, url, prio);
                            tasks.Add(t);
                            ++prio;
                        }

                        WebUtil.PingResult fastestResult = null;
                        int fasted = int.MaxValue;
                        DateTime now = DateTime.Now;
                        // Trace: prefixes A(1), B(2), C(3). B succeeds first, so fasted=2. A then
                        // fails and is ignored. C succeeds, but 3 is not below 2. The loop stops
                        // when no tasks are left and B wins. If A succeeds at any point, fasted
                        // becomes 1 and the loop ends without waiting for the other pings.
                        while (fasted > 1 && tasks.Count > 0 ||   // exit the while loop when the "Prio 1" connection was found (= pinged)
                            fastestResult != null && DateTime.Now.Subtract(now).Milliseconds > 1000)
                        {
                            Task<WebUtil.PingResult> finishedTask = await Task.WhenAny(tasks);
                            Task<WebUtil.PingResult> doneTask = finishedTask;
                            // The task has already completed, so Result does not block. If a ping
                            // task faulted, reading Result throws, and the outer catch logs it and
                            // the method returns false.
                            if (doneTask.Result.Ok && doneTask.Result.Prio < fasted)
                            {
                                fastestResult = doneTask.Result;
                                fasted = doneTask.Result.Prio;
                            }

                            // Removing the finished task keeps WhenAny from returning the same
                            // completed task again.
                            tasks.Remove(doneTask);
                        }

                        if (fastestResult != null)
                            _fastestSuccessfulPingedUrl = fastestResult.Url;
                    }

                    if (_fastestSuccessfulPingedUrl != null)  // the first part (= finish loop for finding the best fitting prefix linked with the current uri) could have found a suitable url 
                    {
                        // Try to get system info
                        string url = _fastestSuccessfulPingedUrl;
                        UrlTools.AppendClientInfoToUrl(ref url, connection);

                        // ALWAYS set login_url for NWBC desktop here (i.e. from this class)
                        // (if needed - set it for /navigation too)
                        string sLoginUrl = NwbcRuntimeUtil.GetConnectionUrl(RuntimeServices.Connections.ActiveConnection);
                        // Unlike GetSystemInfo, the login URL here comes from the runtime's active
                        // connection, and it is added only when that URL is set.
                        if (sLoginUrl.IsSet())
                            BaseUrlUtil.AddOrReplaceUrlParameter(ref url,
                                                                 "sap-nwbc-login-url",
                                                                 sLoginUrl);

                        // appends the usage data url parameter
                        UrlTools.AppendUsageDataUrlParameter(ref url, connection);
                        
                        // The configuration value is cast to bool and passed as the last argument
                        // of the request.
                        bool altNwbc8Strategy = (bool)NwbcConfiguration.Instance.GetSingleProperty(CfgEnums.NWBC_USE_ALTERNATIVE_BASEURL_STRATEGY_FOR_NWBC8).Value;
                        WebUtil.ResponseData responseData = await WebUtil.SendHttpRequestAsync(url, connection, "GET", false, null, false, 120000, true, false, true, true, null, null, altNwbc8Strategy);
                        // The reply counts only when the status is 200 and the body is valid XML.
                        if (responseData.StatusCode.Equals(HttpStatusCode.OK) && WebUtil.IsValidXml(responseData))
                        {  
                            string sapSystemInfoXml = responseData.ContentString;
                            if (sapSystemInfoXml.IsSet())
                            {
                                // The parsed info is stored in the backend's _systemInfo field and
                                // stays there for later use.
                                _systemInfo = SystemInfo.Parse(sapSystemInfoXml);  
                                if (_systemInfo != null)
                                {
                                    Log.Verbose("AbapSecondaryConnection SystemInfo loaded:\n" + SystemInfo?.ToString());

                                    // write back the authenticated connection url to the primary connection
                                    if (!connection.Url.Equals(SystemInfo.Configuration.FullBaseUrl)){
                                        // Replaces the connection URL with the server's full base
                                        // URL, so later requests use the address that
                                        // authenticated.
                                        connection.Url = SystemInfo.Configuration.FullBaseUrl;
                                    }
                                    
                                    if (responseData.Cookies != null)
                                    {
                                        foreach (CookieData data in responseData.Cookies)
                                        {
                                            // Cookies from the response are copied into the
                                            // internal cookie store so that later requests send
                                            // them.
                                            CookieHandler.Instance.GetInternalCookieStore().Add(data.Uri, data.Cookie, data.CookieHeader, true);
                                        }
                                    }
                                    
                                    // It is necessary that the primary connection will check this new secondary
                                    RuntimeServices.Connections.PrimaryConnection?.CheckSecondaryConnection(connection);
                                    
                                    // Returning here still runs the finally block, which releases
                                    // the semaphore.
                                    return true;
                                }
                            }
                        }
                    }

                    Log.Verbose("Could not get system info!");
                }
                catch (Exception ex)
                {
                    // Every exception is logged and swallowed, and the method then returns false.
                    Log.LogException(ex, "AbapSecondaryConnection.TryToGetSystemInfo(), current document url = " + _connection.Url);
                }
            }
            finally
            {
                _semaphoreSlim.Release();
            }
            // False means no system info was parsed on this call, whether pinging, the request or
            // parsing failed.
            return false;
        }

        #endregion methods
    }
}
