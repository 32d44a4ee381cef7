/*
 * Manages an HTTP-based backend connection: it exposes settings from an HTTP landscape service,
 * holds proxy credentials, builds a URL whitelist from ICF services and obtains logon tickets for
 * SAP GUI launches. GetSapguiLogonTicket checks a per-connection host cache and then calls
 * GetSapguiLogonTicketInternal. That method tries a MYSAPSSO2 cookie, then an SNC shortcut, then a
 * reentrance ticket fetched by AbapGetReentranceTicket from a TicketIssuer endpoint. If the issuer
 * answers without a ticket, LogonSecondarySystem shows a modal login screen whose control events
 * perform the logon and close it, and the ticket lookup runs once more without a further dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Security;
using System.Threading.Tasks;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.config.ServiceLandscape;
using com.sap.nw.nwbc.model.landscape;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.gui;
using com.sap.nw.nwbc.nwbcruntime.login.data;
using com.sap.nw.nwbc.nwbcruntime.ticketissuer;
using com.sap.nw.nwbc.nwbcruntime.util;
using com.sap.nw.nwbc.sapgui_com.api;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.cookiestore;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.nwbcruntime.core
{
    public class HttpBaseConnection : Connection
    {
        /// <summary>
        /// Per-instance cache keyed by SAP GUI url, recording what the first successful lookup for
        /// that url yielded; written only by RememberHostData and read only by
        /// GetSapguiLogonTicket.
        /// </summary>
        private readonly HostDataList _hostDataList = new HostDataList();
        protected string _proxyUser;
        protected SecureString _proxyPassword;

        #region Constructor

        /// <summary>
		///     Creates a instance of HttpCompleteConnection.
		/// </summary>
		/// <param name="runtime">A instance of <see cref="Runtime" />.</param>
		/// <param name="lService"></param>
		/// <param name="state">Initial status for new Connection.</param>
		public HttpBaseConnection(Runtime runtime, ILandscapeService lService,
            ConnectionState state = ConnectionState.STATE_UNKNOWN)
            : base(runtime, lService, state)
        {
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Flag to indicate if the complete http URL goes via at least one WD part
        /// </summary>
        public virtual bool UsesWebDispatcher
        {
            get
            {
                // Like the other landscape-derived properties, this falls back to a neutral value
                // (false or null) when the landscape service is not an IHttpLandscapeService.
                var httpLandscapeService = LandscapeService as IHttpLandscapeService;
                if (httpLandscapeService != null)
                {
                    return httpLandscapeService.UsesWebDispatcher;
                }

                return false;
            }
        }

        /// <summary>
        ///     Gets sapLogonDescription
        /// </summary>
        public virtual SapLogonDescription SaplogonDescrProperty
        {
            get
            {
                var httpLandscapeService = LandscapeService as IHttpLandscapeService;
                if (httpLandscapeService != null)
                {
                    // SaplogonDescr is used as a service id; null is returned when it is unset or
                    // when the landscape has no service with that id, so callers must handle null.
                    if (httpLandscapeService.SaplogonDescr.IsSet())
                    {
                        var val = new SapLogonDescription(httpLandscapeService.SaplogonDescr, "");
                        var entry = Landscape.Instance.GetServiceById(httpLandscapeService.SaplogonDescr);
                        if (entry != null)
                        {
                            // The display name comes from the landscape entry rather than from the
                            // id stored on the service.
                            val.Name = entry.Name;
                            return val;
                        }
                    }
                }

                return null;
            }
        }

        /// <summary>
        ///     Returns the value of the UseIcfAuthentication flag if it is a http landscape service
        /// </summary>
        protected virtual bool UseSecureLoginClient
        {
            get
            {
                var httpLandscapeService = LandscapeService as IHttpLandscapeService;
                if (httpLandscapeService != null)
                {
                    // The setting is nullable, and an unset value counts as false.
                    return httpLandscapeService.UseSecureLoginClient ?? false;
                }

                return false;
            }
        }

        /// <summary>
        ///     Gets/sets the proxy user for this URL
        /// </summary>
        public virtual string ProxyUser
        {
            get { return _proxyUser; }
            set { _proxyUser = value; }
        }

        /// <summary>
        ///     Gets/sets the proxy password for this URL
        /// </summary>
        public virtual SecureString ProxyPassword
        {
            get { return _proxyPassword; }
            set { _proxyPassword = value; }
        }

        /// <summary>
        ///     Get array of prefixes for base url.
        /// </summary>
        public virtual string[] BaseUrlPrefixes
        {
            // A new array is built on every read, so a caller that modifies the result does not
            // affect later reads.
            get { return new[] {"/ui2/nwbc", "/sap/bc/ui2/nwbc", "/nwbc", "/sap/bc/nwbc"}; }
        }

        /// <summary>
        ///     Get url whitelist.
        /// </summary>
        public override IEnumerable<string> Whitelist
        {
            get
            {
                // add trust ICF services
                var icfServices = UrlTools.GetIcfServices(Url);
                // A null result from UrlTools yields an empty whitelist rather than an exception.
                if (icfServices != null)
                {
                    foreach (var icfService in icfServices)
                    {
                        // Each ICF service is emitted with a leading caret in front of it.
                        yield return "^" + icfService;
                    }
                }
            }
        }

        /// <summary>
        ///     Returns a GetLoginScreen function
        /// </summary>
        public GetLoginUi GetLoginScreen { get; set; }

        #endregion

        #region Public methods

        /// <summary>
        ///     Tries to get the current client value from the cookies for the backend url.
        /// </summary>
        public async Task<string> TryGetClientFromCookie()
        {
            // get cookieStore
            ICookieStore cookieStore = CookieHandler.Instance.GetInternalCookieStore();
            // Without an internal cookie store, no client can be determined and null is returned.
            if (cookieStore == null)
            {
                return null;
            }

            // get the context cookie for the given url and client
            Cookie contextCookie = null;
            string cookieName = "sap-usercontext";
            List<Cookie> cookies = cookieStore.GetNamedCookiesForUrl(new Uri(Url), cookieName).ToList();
            if (cookies != null)
            {
                // When the internal store has no sap-usercontext cookie, the native cookies that
                // are missing or changed for the url are searched, and the first one with that
                // name is used.
                if (cookies.Count == 0)
                {
                    cookies = await cookieStore.GetMissingOrChangedNativeCookiesForUrl(new Uri(Url));
                    if (cookies.Count > 0)
                    {
                        // retrieve cookie with cookieName and return corresponding client
                        foreach (var cookie in cookies)
                        {
                            if (cookie.Name == cookieName)
                            {
                                contextCookie = cookie;
                                break;
                            }
                        }
                    }
                }
                else if (cookies.Count == 1)
                {
                    contextCookie = cookies[0];
                }
            }

            string sapclient = "sap-client=";
            if (contextCookie != null && contextCookie.Value.Contains(sapclient))
            {
                // Example: a value of "sap-language=EN&sap-client=100" gives a substring of 11+3
                // characters starting at the marker, "sap-client=100", which becomes "100" after
                // the marker is removed. At least three characters must follow the marker, or
                // Substring throws.
                int startIdx = contextCookie.Value.IndexOf(sapclient);
                int length = sapclient.Length + 3;
                string client = contextCookie.Value.Substring(startIdx, length);
                client = client.Replace(sapclient, "");
                // Only a three-character result is accepted as a client; any other length falls
                // through to null.
                if (client.Length == 3)
                {
                    return client;
                }
            }

            return null;
        }

        /// <summary>
        /// Retrieves a logon ticket for the given Sapgui url at SAPGUI Visual Project Plan (VPP) shortcuts. Is also used during Quickstart recordings for SAPGUI actions
        /// </summary>
        /// <param name="sgUrl"></param>
        /// <param name="client"></param>
        /// <param name="system"></param>
        /// <param name="sncssoMode"></param>
        /// <returns></returns>
        public async Task<KeyValuePair<LogonTicketType, SecureString>> GetSapguiLogonTicket(SapguiUrl sgUrl,
            string client, string system, SncSsoLogonMode sncssoMode)
        {
            using (new Footprint())
            {
                // check if we already got a entry for it
                var hostData = _hostDataList.Find(sgUrl);
                // A url that is already cached and yielded neither an SSO2 cookie nor a reentrance
                // ticket is answered with None immediately, without contacting the backend or
                // showing a login.
                if (hostData != null && !hostData.MatchingLogonTicketInCookieStore && !hostData.SupportsReentranceTicket)
                {
                    return new KeyValuePair<LogonTicketType, SecureString>(LogonTicketType.None, null);
                }

                KeyValuePair<LogonTicketType, SecureString> result =
                    await GetSapguiLogonTicketInternal(sgUrl, client, system, true, sncssoMode);

                // remember result if we doesn't already know it
                // don't save results if a snc name is available or the logon failed
                if (hostData == null &&
                    result.Key != LogonTicketType.LogonFailed &&
                    result.Key != LogonTicketType.Snc)
                {
                        RememberHostData(sgUrl, result.Key);
                }

                Log.Verbose($"Result: LogonTicketType = {result.Key}");
                return result;
            }
        }

        /// <summary>
        /// Remembers the given information for currently used sapgui url
        /// </summary>
        /// <param name="sgUrl"></param>
        /// <param name="result"></param>
        private void RememberHostData(SapguiUrl sgUrl, LogonTicketType result)
        {
            Log.Debug("========== New host data ==========");
            // With a None result both flags end up false, which is exactly the state the
            // short-circuit in GetSapguiLogonTicket reacts to.
            var abapGetAssertionTicketResponse = _hostDataList.AddNew(sgUrl);
            abapGetAssertionTicketResponse.MatchingLogonTicketInCookieStore =
                result == LogonTicketType.MysapSso2;
            abapGetAssertionTicketResponse.SupportsReentranceTicket = result == LogonTicketType.ReetranceTicket;
            Log.Debug(abapGetAssertionTicketResponse);
            Log.Debug("===================================");
        }

        /// <summary>
        /// Retrieves the logon ticket for the given Sapgui url
        /// </summary>
        /// <param name="sgUrl"></param>
        /// <param name="client"></param>
        /// <param name="system"></param>
        /// <param name="withLoginIfNeeded"></param>
        /// <param name="sncssoMode"></param>
        /// <returns></returns>
        private async Task<KeyValuePair<LogonTicketType, SecureString>> GetSapguiLogonTicketInternal(
            SapguiUrl sgUrl, string client, string system, bool withLoginIfNeeded, SncSsoLogonMode sncssoMode)
        {
            String url = sgUrl.Url;

            Log.Verbose("URL = " + url);

            //Get sso2 ticket by cookie store
            var ticket = GetSso2Cookie(url);
            if (ticket != null)
            {
                Log.Verbose("SSO2 Cookie found. Return LogonTicketType.MYSAPSSO2");
                return new KeyValuePair<LogonTicketType, SecureString>(LogonTicketType.MysapSso2, ticket);
            }

            if (sgUrl.SncName.IsSet())
            {
                // In External mode an SNC name alone is enough, and Snc is returned without a
                // ticket; in any other mode the reentrance ticket path still runs.
                if (sncssoMode == SncSsoLogonMode.External)
                {
                    Log.Verbose(
                        "SNC Name is set in the SAP GUI Url and sncnossoMode is SncAndSso. No need to retrieve a reentrance ticket. Return LogonTicketType.SNC");
                    return new KeyValuePair<LogonTicketType, SecureString>(LogonTicketType.Snc, null);
                }
                else
                {
                    Log.Verbose(
                        "SNC Name is set in the SAP GUI Url but sncnossoMode is not SncAndSso. Continue to retrieve a reentrance ticket.");
                }
            }

            //Try reentrance ticket
            if (Type == ConnectionType.RootContainer || Type == ConnectionType.RootEmbedded)
            {
                Uri uriApp = new Uri(url);
                // By default the ticket issuer base is the app url's scheme, host and port with
                // the path /sap/bc/nwbc/. Uri.Port supplies the scheme's default port when the url
                // has none, for example 443 for https.
                Uri uriBase = new Uri(uriApp.Scheme + "://" + uriApp.Host + ":" + uriApp.Port + "/sap/bc/nwbc/");

                try
                {
                    // second system defintion from logoninfo possible (mainly working for 9.x version of the wrapper)
                    var fullHost = Backend.GetSysParamValue(SystemInfoParamT.FullHost);
                    var fullBaseUrl = Backend.GetSysParamValue(SystemInfoParamT.FullBaseUrl);
                    // The backend's FullHost and FullBaseUrl replace the default base only when
                    // FullHost parses as an absolute URI whose host equals the app host, compared
                    // case-insensitively; in every other case the default base stays.
                    if (fullHost.IsSet() || fullBaseUrl.IsSet())
                    {
                        Uri uriSystemInfo;
                        if (Uri.TryCreate(fullHost, UriKind.Absolute, out uriSystemInfo))
                        {
                            Log.Verbose("uriApp.Host = " + uriApp.Host +
                                        "; System.FullHost = " + uriSystemInfo.Host);
                            if (string.Equals(uriApp.Host, uriSystemInfo.Host, StringComparison.CurrentCultureIgnoreCase))
                            {
                                // FullHost and App uri are equal
                                Log.Verbose(
                                    "uriApp.Host is equal to System.FullHost. Use fullbase url to gather reentrance ticket");
                                // If FullBaseUrl is unset or not a valid absolute URI here, the
                                // constructor throws, and the catch below keeps the default base.
                                uriBase = new Uri(fullBaseUrl);
                            }
                            else
                            {
                                Log.Verbose(
                                    "uriApp.Host are not equal to System.FullHost. Remote scenario - use sapgui url host to gather reentrance ticket ?");
                            }
                        }
                        else
                        {
                            Log.Verbose(
                                "System.FullHost is not a valid URL. Remote scenario - use sapgui url host to gather reentrance ticket ?");
                        }
                    }
                    else
                    {
                        Log.Verbose(
                            "System.FullHost and system.FullBaseUrl are not set. Remote or FLP scenario - use sapgui url host to gather reentrance ticket ?");
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while reading the system parameters is logged and swallowed, so
                    // the ticket request still runs against whatever base was set before the
                    // failure.
                    Log.LogException(ex, "GetSapguiLogonTicketInternal");
                }

                Log.Verbose("Try to get a reentrance ticket from: " + uriBase);
                var result = await AbapGetReentranceTicket(uriBase, client);
                Log.Verbose("AbapGetAssertionTicketResult: " + result.Key);
                // LogonNeeded leads to a login dialog only on the first pass; the recursive retry
                // passes false, so one call shows at most one dialog.
                if (withLoginIfNeeded && result.Key == AbapGetAssertionTicketResult.LogonNeeded)
                {
                    Log.Verbose("Show logon screen to get cookies");
                    LogonState state = LogonSecondarySystem(uriBase, client, system);

                    if(state == LogonState.Logged) //Try again to get ticket
                    {
                        // The retry starts from the top again, so an SSO2 cookie set by the login
                        // is now found before another reentrance ticket is requested.
                        return await GetSapguiLogonTicketInternal(sgUrl, client, system, false, sncssoMode);
                    }

                    // A cancelled or failed login, or one with no login screen factory, is
                    // reported as LogonFailed, which the caller does not cache.
                    return new KeyValuePair<LogonTicketType, SecureString>(LogonTicketType.LogonFailed, null);
                }

                // Only a returned ticket gives ReetranceTicket. NwbcTicketIssuerNotAvailable, None
                // and an unretried LogonNeeded all end in the None result below.
                if (result.Value.IsSet())
                {
                    return new KeyValuePair<LogonTicketType, SecureString>(LogonTicketType.ReetranceTicket,
                        result.Value);
                }
            }

            return new KeyValuePair<LogonTicketType, SecureString>(LogonTicketType.None, null);
        }

        /// <summary>
        /// Returns the current cookie if it is stored in the CookieStore, otherwise it returns null
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public SecureString GetSso2Cookie(String url)
        {
            var cookieStore = CookieHandler.Instance.GetInternalCookieStore();
            if (cookieStore == null)
            {
                return null;
            }

            // Only the first MYSAPSSO2 cookie for the url is used, and its value is handed back as
            // a SecureString.
            var cookie = cookieStore.GetNamedCookiesForUrl(new Uri(url), "MYSAPSSO2").FirstOrDefault();
            return cookie == null ? null : cookie.Value.AsSecureString();
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Outcomes of one ticket issuer request; GetSapguiLogonTicketInternal maps them to
        /// LogonTicketType results.
        /// </summary>
        private enum AbapGetAssertionTicketResult
        {
            None,
            TicketReturned,
            LogonNeeded,
            NwbcTicketIssuerNotAvailable
        }

        /// <summary>
        ///     ABAP: Get Reentrance Ticket
        /// </summary>
        /// <returns></returns>
        private async Task<KeyValuePair<AbapGetAssertionTicketResult, SecureString>> AbapGetReentranceTicket(
            Uri uriBase, String client)
        {
            // The connection type is checked again here, so this method also returns None when it
            // is called on its own for other connection types.
            if (Type != ConnectionType.RootContainer && Type != ConnectionType.RootEmbedded)
            {
                return new KeyValuePair<AbapGetAssertionTicketResult, SecureString>(AbapGetAssertionTicketResult.None,
                    null);
            }

            // suffix for besstlg ticket
            String suffix;
            // The suffix is appended to the base by plain string concatenation, so uriBase must
            // end with a slash for TicketIssuer to land inside the nwbc path.
            suffix = "TicketIssuer?required_abap_runtime_version=3.1.0&sap-client=" + client;

            // add nwbc context
            UrlTools.AddNwbcContext(ref suffix, this);

            Uri uriTicket = new Uri(uriBase + suffix);

            String sResponse;
            // Redirects are not followed, and the request may wait up to 120000 ms, that is two
            // minutes, before timing out.
            using (var responseData =
                await WebUtil.SendHttpRequestAsync(uriTicket.ToString(), this, "GET", allowAutoRedirect: false,
                    timeout: 120000))
            {
                // call ticket issuer
                sResponse = responseData.ContentString;
            }

            // check response
            if (sResponse.IsSet())
            {
                // A non-empty body is parsed as a ticket issuer response. A ticket gives
                // TicketReturned; a parsed response without a ticket is taken to mean the user
                // must log on first.
                TicketIssuerResponse response = TicketIssuerResponse.Parse(sResponse);
                SecureString ticket = response.ReentranceTicket;
                if (ticket.IsSet())
                {
                    return new KeyValuePair<AbapGetAssertionTicketResult, SecureString>(
                        AbapGetAssertionTicketResult.TicketReturned, ticket);
                }
                return new KeyValuePair<AbapGetAssertionTicketResult, SecureString>(
                        AbapGetAssertionTicketResult.LogonNeeded, null);
            }
            // An empty body is treated as the ticket issuer not being available, which the caller
            // turns into None rather than a login attempt.
            return new KeyValuePair<AbapGetAssertionTicketResult, SecureString>(
                        AbapGetAssertionTicketResult.NwbcTicketIssuerNotAvailable, null);
        }

        #endregion

        #region Login

        /// <summary>
        /// Displays the login screen to get the cookies for the secondary backend that is defined in url. 
        /// </summary>
        /// <param name="uriBase"></param>
        /// <param name="client"></param>
        /// <param name="system"></param>
        /// <returns></returns>
        private LogonState LogonSecondarySystem(Uri uriBase, string client, string system)
        {
            using (new Footprint())
            {
                // Without a GetLoginScreen factory no dialog can be shown, so NotLogged is
                // returned.
                if (GetLoginScreen != null)
                {
                    var loginScreen = GetLoginScreen.Invoke(this);

                    var loginControl = loginScreen.GetLoginControl();
                    // Both handlers are attached before the browser is created and the dialog is
                    // shown, so events raised during display are handled.
                    loginControl.OnLoggedIn += (n, o) => { loginScreen2nd_OnLoggedIn(loginScreen); };
                    loginControl.OnLoginReadyToUse +=
                        (n, o) => { loginScreen2nd_OnLoginReadToUse(loginScreen, uriBase, client, system); };

                    loginScreen.CreateBrowser();

                    // ShowDialog blocks until the screen closes. The LogonState read afterwards is
                    // Logged only if OnLoggedIn ran, and otherwise it is whatever state the screen
                    // was left in.
                    loginScreen.ShowDialog();

                    return loginScreen.LogonState;
                }

                return LogonState.NotLogged;
            }
        }

        private void loginScreen2nd_OnLoginReadToUse(ILoginUi loginScreen, Uri uriBase, string client,
            string system)
        {
            using (new Footprint())
            {
                // The login targets the ticket issuer base url as a string, and the url's host is
                // used as the system when no system name was supplied.
                LoginData ld = new LoginData(this, uriBase + "",
                    client,
                    system ??
                    uriBase
                        .Host);

                var loginControl = loginScreen.GetLoginControl();

                // The null-conditional call skips the logon silently if the screen no longer has a
                // login control.
                loginControl?.Logon(ld);
            }
        }

        private static void loginScreen2nd_OnLoggedIn(ILoginUi loginScreen)
        {
            using (new Footprint())
            {
                // The state is set before Close, because closing ends ShowDialog and
                // LogonSecondarySystem reads LogonState right after that.
                loginScreen.LogonState = LogonState.Logged;
                loginScreen.Close();
            }
        }

        #endregion
    }
}
