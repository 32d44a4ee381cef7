/*
 * Implements the portal backend. Its root is a PortalNavigationVirtualRoot, its system name comes
 * from the connection URL's host, and its navigation tree is the root's direct children. System
 * info is built from the portal's ConfigurationWS response, which is requested once with the true
 * body flag and then retried with false. When neither request succeeds with content, the returned
 * SystemInfo is null, and the raw response is still handed back as the key.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.nwbcruntime.core;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.nwbcruntime.navigation.core;
using com.sap.nw.nwbc.nwbcruntime.navigation.portal;
using com.sap.nw.nwbc.translation.api;
using com.sap.nw.nwbc.nwbcruntime.implementation.navigation.portal;
using com.sap.nw.nwbc.nwbcruntime.navigation.portal.configuration;
using com.sap.nw.nwbc.nwbcruntime.util;
using System.Threading;
using com.sap.nw.nwbc.config;

namespace com.sap.nw.nwbc.nwbcruntime.backend
{
    public class PortalBackend : AbstractBackend
    {
        public PortalBackend(Connection connection) : base(connection)
        {
        }

        public override void InitializeRoot()
        {
            _root = new PortalNavigationVirtualRoot(_connection, "__PORTAL_VIRTUAL_ROOT__");
        }

        protected override string SystemFromConnection => SystemNameFromConnectionUrl;

        protected override async Task<ICollection<Node>> GetNavigationTree()
        {
            List<Node> nodes = new List<Node>();
            if (NavigationRoot == null) return nodes;

            nodes.AddRange(await NavigationRoot.GetChildren());

            // An empty tree on an online connection only sets a translated status detail; the
            // empty list is still returned.
            if (nodes.Count == 0 && _connection.Status.State == ConnectionState.Online)
                _connection.Status.Details =
                        Translation.Get(NwbcTextID.TXTID_FND_NAVIGATION_TREE_FAILED_1);

            return nodes;
        }

        /// <summary>
        /// Portal specific machanism to get SystemInfo
        /// </summary>
        /// <returns>string response from backend for backward compatibility</returns>
        public override async Task<KeyValuePair<string, SystemInfo>> GetSystemInfo()
        {
            SystemInfo systemInfo = null;
            string response = null;


            // A URL that is not absolute skips every request and returns a null response with null
            // system info.
            if (Uri.TryCreate(_connection.Url, UriKind.Absolute, out Uri uri))
            {
                NwbcConnection nwbcConnection = _connection as NwbcConnection;

                string baseUrl = uri.Scheme + "://" + uri.Authority;
                string url = baseUrl + "/ConfigurationWS/ConfigurationWSConfig?wsdl&style=document&mode=standard";
                RequestHelper.ConfigWsFillBody(nwbcConnection.Url, true, out string body);
                bool isOk;
                using (WebUtil.ResponseData responseData = await WebUtil.SendHttpRequestAsync(url, nwbcConnection, "GET", true, body))
                {
                    isOk = responseData.IsSuccessful;
                    response = responseData.ContentString;
                }
                // no alias for SSO infrastructure
                if (!isOk)
                {
                    RequestHelper.ConfigWsFillBody(nwbcConnection.Url, false, out body);
                    using (WebUtil.ResponseData responseData = await WebUtil.SendHttpRequestAsync(url, nwbcConnection, "GET", true, body))
                    {
                        isOk = responseData.IsSuccessful;
                        response = responseData.ContentString;
                    }
                }

                // Both a successful status and a non-empty body are required before parsing.
                if (isOk && response.IsSet())
                {
                    systemInfo = new SystemInfo();
                    PortalConfigurationWSParser config = PortalConfigurationWSParser.Parse(response);

                    config.versionData.TryGetValue("PORTAL", out string portalVersion);
                    // A missing "PORTAL" version entry gives id "EP_NONE" and an empty release.
                    systemInfo.Configuration.System.id = "EP_" + (portalVersion ?? "NONE");
                    systemInfo.Configuration.System.type = "PORTAL";
                    systemInfo.Configuration.System.release = portalVersion ?? "";

                    systemInfo.UserInfo.RolesTimeStamp = config.lastCacheCleaned;
                    systemInfo.UserInfo.WelcomeMessage = config.welcomeMessage;
                    systemInfo.UserInfo.Language = config.language ?? GetLanguageFallback();

                    // BaseUrl and FullHost are both scheme plus authority, while FullBaseUrl keeps
                    // the full connection URL with its path.
                    systemInfo.Configuration.BaseUrl = baseUrl;
                    systemInfo.Configuration.FullHost = baseUrl;
                    systemInfo.Configuration.FullBaseUrl = nwbcConnection.Url;
                }
                else
                {
                    // On failure systemInfo stays null and the response is only written to the
                    // debug log.
                    Log.Debug("NwbcRuntime: PORTAL => ConfigurationWS response error:");
                    Log.Debug(response);
                }
            }
            return new KeyValuePair<string, SystemInfo>(response, systemInfo);
        }

        /// <summary>
        /// Get fallback language from accept language header or thread
        /// if non can be detected EN will be used as fallback.
        /// </summary>
        /// <returns></returns>
        private static string GetLanguageFallback()
        {
            string sysLanguage = null;
            try
            {
                // Tries the Accept-Language value first, then the current thread culture's
                // two-letter name converted to a client language, and finally "EN"; an exception
                // is logged and also ends in "EN".
                sysLanguage = WebUtil.GetAcceptLanguage();
                if (!sysLanguage.IsSet()) sysLanguage = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName.ToNwbcClientLanguage().ToString();

            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Language could not be determined");
            }
            if (!sysLanguage.IsSet()) sysLanguage = "EN";// you never know
            return sysLanguage;
        }
    }
}
