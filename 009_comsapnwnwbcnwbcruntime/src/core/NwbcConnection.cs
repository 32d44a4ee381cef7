using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.config.ServiceLandscape;
using com.sap.nw.nwbc.extensionapi.iutil;
using com.sap.nw.nwbc.model.landscape;
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.model.security;
using com.sap.nw.nwbc.nwbcruntime.backend;
using com.sap.nw.nwbc.nwbcruntime.login.data;
using com.sap.nw.nwbc.nwbcruntime.login.nwsso;
using com.sap.nw.nwbc.nwbcruntime.navigation.core;
using com.sap.nw.nwbc.nwbcruntime.session;
using com.sap.nw.nwbc.nwbcruntime.util;
using com.sap.nw.nwbc.settings;
using com.sap.nw.nwbc.translation.api;
using com.sap.nw.nwbc.uiutil.api;
using com.sap.nw.nwbc.uiutil.implementation;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.cookiestore;
using com.sap.nw.nwbc.util.trace;
using System.Runtime.InteropServices;
using com.sap.nw.nwbc.model.api;
using Task = System.Threading.Tasks.Task;

namespace com.sap.nw.nwbc.nwbcruntime.core
{
    [ClassInterface(ClassInterfaceType.None)]
    public class NwbcConnection : HttpBaseConnection
    {
        public NwbcConnection(Runtime runtime, ILandscapeService lService, ConnectionState state = 0)
            : base(runtime, lService, state)
        {
            ScopePrefix = "NWBC";
            Esid = Guid.NewGuid().ToString();
            _backend = BackendFactory.CreateBackend(this);
        }

        #region data

        /// <summary>
        /// For NWBC 8.0 this stands for NWBC ESID and is supposed to substitute the sap-system cookie.
        /// In the future NWBC ESID and also sap-system should be replaced by ESID (system-esid cookie).
        /// </summary>
        public string Esid { get; private set; }

        public bool ReconnectNeeded { get; set; }

        /// <summary>
        /// normally you would use the <see cref="User"/> property but in case of CrossClient we need to distinguish when the correct user name is needed.
        /// </summary>
        public override string CurrentUser
        {
            get { return User; }
        }

        /// <summary>
        /// the for the connection the right User. Takes User from SystemInfo or LandscapeService or from User which was set in the constructor
        /// </summary>
        public override string User
        {
            get
            {
                // Priority order: the backend's logged-on user, then the landscape entry, then the
                // fixed "NUA" for portal or no-backend connections, then the constructor value. An
                // unset value yields null, not an empty string.
                if (_backend.SystemInfo != null && _backend.SystemInfo.UserInfo != null && _backend.SystemInfo.UserInfo.User.IsSet())
                    return _backend.SystemInfo.UserInfo.User;
                if (LandscapeService != null && LandscapeService.User.IsSet())
                    return LandscapeService.User;
                // for portal system check runtime type
                if (Type == ConnectionType.HTTPPORTAL || Type == ConnectionType.NOBACKEND)
                    return "NUA";
                return _user.IsSet() ? _user : null;
            }
        }

        /// <summary>
        /// the for the connection the right Language. Takes User from SystemInfo or LandscapeService or from User which was set in the constructor
        /// </summary>
        public override string Language
        {
            get
            {
                // Backend language is used only while ONLINE and only if a user is reported. The
                // user is checked here, not the language itself.
                if (Status.State == ConnectionState.Online && _backend.SystemInfo != null && _backend.SystemInfo.UserInfo != null && _backend.SystemInfo.UserInfo.User.IsSet())
                    return _backend.SystemInfo.UserInfo.Language;
                if (LandscapeService != null && LandscapeService.Language.IsSet())
                    return LandscapeService.Language;
                return _language.IsSet() ? _language : null;
            }
        }

        /// <summary>
        /// Normally this delivers the same as <see cref="Name"/> but in case of CrossClient where LandscapeService is not available it will deliver the system Id from backend response.
        /// </summary>
        /// <returns></returns>
        public override string SystemId
        {
            get
            {
                // Unlike User, this prefers the landscape entry over the backend's system id.
                if (LandscapeService != null && LandscapeService.SystemID.IsSet())
                    return LandscapeService.SystemID;
                if (_backend.SystemInfo != null && _backend.SystemInfo.Configuration != null)
                    return _backend.SystemInfo.Configuration.System.id;
                return null;
            }
        }

        /// <summary>
        /// or this server delivers this explicit client (for fix client or the used client in multiple client case)
        /// or the client received from backend via SystemInfo or LandscapeService
        /// or the client which is used internally for the system connection (NCA connection url with client 'NCA')
        /// </summary>
        public override string Client
        {
            get
            {
                // An explicitly set client overrides the backend. ClearAll resets it to "", which
                // IsSet treats as unset, so the fallbacks apply again.
                if (_client.IsSet())
                {
                    //would be the case when connection is fix client, or a special client was given
                    return _client;
                }
                else if (_backend.SystemInfo != null && _backend.SystemInfo.UserInfo != null && _backend.SystemInfo.UserInfo.Client.IsSet())
                {
                    return _backend.SystemInfo.UserInfo.Client;
                }
                else if (LandscapeService != null && LandscapeService.Client.IsSet())
                {
                    return LandscapeService.Client;
                }
                else if (Type == ConnectionType.HTTPPORTAL || Type == ConnectionType.NOBACKEND)
                {
                    return "NCA";
                }
                return null;
            }
            set { _client = value; }
        }

        /// <summary>
        /// sso email from portal server to attach to ICF-based logon or logoff calls.
        /// </summary>
        public string SsoParameter
        {
            get
            {
                var nService = LandscapeService as LandscapeServiceNwbc;
                // Returned only for admin-created connections of type LandscapeServiceNwbc, and
                // null otherwise.
                if (nService != null)
                    if (nService.SsoParameter.IsSet() && CreatedByAdmin)
                        return nService.SsoParameter;
                    else
                        return null;
                return null;
            }
        }

        /// <summary>
        /// this delivers a list of urls which should be used to determined the favicon of the system
        /// </summary>
        public override string[] BaseUrlPrefixes
        {
            get
            {
                var urlprefixesConfig = (string[])NwbcConfiguration.Instance.GetSinglePropertyValue(CfgEnums.NWBC_SYSTEM_BASE_URL_PREFIXES_ORDERED_LIST, true);
                string[] urlprefixeFromSystemInfo = null;
                if (_backend.SystemInfo != null && _backend.SystemInfo.Configuration != null && _backend.SystemInfo.Configuration.BaseUrl.IsSet())
                    // if backend provides systeminfo the this base url is the prefered one!
                    urlprefixeFromSystemInfo = new[] { _backend.SystemInfo.Configuration.BaseUrl };
                var baseprefixs = base.BaseUrlPrefixes;
                // Result order: configured prefixes, then the backend BaseUrl, then base prefixes.
                // For example, 2 configured + 1 + 3 gives size 6, with base entries at indices 3
                // to 5.
                int size = (urlprefixesConfig?.Length ?? 0) + (urlprefixeFromSystemInfo?.Length ?? 0) + (baseprefixs?.Length ?? 0);
                var result = new string[size];

                int pos = 0;
                if (urlprefixesConfig != null && urlprefixesConfig.Length > 0)
                {
                    urlprefixesConfig.CopyTo(result, pos);
                    // Assignment is correct here because pos is still 0. The later steps add to
                    // pos instead.
                    pos = urlprefixesConfig.Length;
                }
                if (urlprefixeFromSystemInfo != null && urlprefixeFromSystemInfo.Length > 0)
                {
                    urlprefixeFromSystemInfo.CopyTo(result, pos);
                    pos += urlprefixeFromSystemInfo.Length;
                }
                if (baseprefixs != null && baseprefixs.Length > 0)
                {
                    baseprefixs.CopyTo(result, pos);
                }
                return result;
            }
        }

        public string PortalFilterId
        {
            get
            {
                var nService = LandscapeService as LandscapeServiceNwbc;
                if (nService != null)
                    return nService.PortalFilterId;
                return null;
            }
        }

        /// <summary>
        /// Return the login URL if available (Portal based SSO).
        /// </summary>
        public string LoginUrl
        {
            get
            {
                if (Type == ConnectionType.HTTPPORTAL)
                {
                    Uri parsed;
                    if (Uri.TryCreate(Url, UriKind.Absolute, out parsed))
                        return parsed.Scheme + "://" + parsed.Authority + "/ticketissuer/";
                }
                return Url;
            }
        }

        private bool IsConnectionWithoutLogin => Type == ConnectionType.WEBGUI || Type == ConnectionType.NOBACKEND;

        #region proxy

        /// <summary>
        /// this property tries to get user information from the group set in config file. This is needed for proxyhosts running in session mode!
        /// </summary>
        public override string ProxyUser
        {
            get
            {
                // The value is cached on first read. Once it is set, later landscape changes are
                // ignored until ClearAll or the setter resets it.
                if (!_proxyUser.IsSet() && (LandscapeService as LandscapeServiceNwbc) is var nService && nService != null)
                    _proxyUser = nService.ProxyUser;
                return _proxyUser;
            }
            set { _proxyUser = value; }
        }
        /// <summary>
        /// this property tries to get the password from the group set in config file. This is needed for proxyhosts running in session mode!
        /// </summary>
        public override SecureString ProxyPassword
        {
            get
            {
                if (!_proxyPassword.IsSet() && (LandscapeService as LandscapeServiceNwbc) is var nService && nService != null)
                    _proxyPassword = nService.ProxyPassword;
                return _proxyPassword;
            }
            set { _proxyPassword = value; }
        }

        #endregion proxy

        #endregion data

        public override Session CreateSession(Node node)
        {
            return new SapSession(node);
        }

        #region connect

        /// <summary>
        /// see base-connect
        /// </summary>
        /// <param name="sncssoMode"></param>
        /// <param name="windowId"></param>
        public override Task Connect(SncSsoLogonMode sncssoMode, CanvasWindowId windowId)
        {
            using (new Footprint(new object[] { "Connect, sncssoMode=", sncssoMode }))
            {
                SncSsoMode = sncssoMode;
                return Connect(windowId);
            }
        }

        /// <summary>
        /// This ASYNCHRONOUSLY! connects to the server, logs in as requested and waits for updating of the navigation tree.
        /// When it returns the connection should contain the navigation tree and a sap session.
        /// 
        /// </summary>
        /// <param name="windowId">the top parent window which should be used as parent for the login process and beginOperation-locking.
        /// can be null when called within a UIThread. If it's null and not called within UIThread an current top level window is tried to be used.</param>
        public override async Task Connect(CanvasWindowId windowId)
        {
            using (new Footprint())
            {
                _windowId = windowId;
                // A connection without login may call Connect again even while logged in.
                if (IsLoggedIn && !IsConnectionWithoutLogin)
                {
                    Log.Debug("Already Online!?");
                    return;
                }
                // The login dialog is shown through UI.Thread.BeginRun and this method then waits
                // on an event. Doing that on the UI thread would deadlock, because the dialog
                // could never run.
                if (UI.Thread.IsSameThread())
                {
                    throw new ThreadStateException("Connection cannot go online from within UI thread!");
                }
                // The secure login client process must be running before the login screen tries
                // single sign-on.
                if (UseSecureLoginClient && !IsConnectionWithoutLogin)
                {
                    NwSsoCom.StartAndWaitForNwSsoProcess();
                }
                var loginScreenClosed = new AutoResetEvent(false);
                ILoginUi iLoginScreen = null;

                Log.Verbose("Opening LoginScreen...");
                if (!IsConnectionWithoutLogin)
                {
                    // Everything that creates or wires the login screen has to run on the UI
                    // thread. The event handlers are attached before ShowDialog, so none of the
                    // login events can be missed.
                    UI.Thread.BeginRun(new com.sap.nw.nwbc.uiutil.api.Task(delegate
                    {
                        if (GetLoginScreen != null)
                        {
                            iLoginScreen = GetLoginScreen(this);
                            iLoginScreen.OnLoginEnded += new Action<ConnectionStatus>(s => loginScreen_OnLoginEnded(iLoginScreen, loginScreenClosed));
                            iLoginScreen.Closed += new EventHandler((s, e) => loginScreen_Closed(loginScreenClosed));
                            ILoginControl iLoginControl = iLoginScreen.GetLoginControl();
                            iLoginControl.OnLoggedIn += new EventHandler((s, e) => loginScreen_OnLoggedIn(iLoginScreen));
                            iLoginControl.OnLoginReadyToUse += new EventHandler((s, e) => loginScreen_OnLoginReadToUse(iLoginScreen));
                            iLoginScreen.CreateBrowser();
                            Log.Verbose("Showing LoginScreen...");
                            iLoginScreen.ShowDialog();
                        }
                    }));
                    // Blocks this worker thread until the login screen signals, either through
                    // OnLoginEnded or Closed. Each handler sets the event, so whichever fires
                    // first releases the wait. If neither fires, Connect never returns, which is
                    // why running on the UI thread is refused above.
                    loginScreenClosed.WaitOne();
                    Log.Verbose("LoginScreen closed.");
                }

                // IsConnectionWithoutLogin connections never show a login screen, so they reach
                // this check without one. For every other connection, iLoginScreen is only
                // assigned when GetLoginScreen is not null.
                if (!IsLoggedIn)
                {
                    string errorDetails = Status.Details;
                    if (!errorDetails.IsSet())
                        errorDetails = errorDetails.IsSet() ? errorDetails : Translation.Get(NwbcTextID.SH_LOGON_FAILED_REASON_UNKNOWN);
                    Log.Error("Login not performed: ", errorDetails);
                    Shutdown();
                    throw new LogonUnsuccessfulException(this, iLoginScreen.LogonState, errorDetails);
                }
                Log.Verbose("Login performed.");

                Log.Verbose("Getting system info...");
                _backend.InitializeRoot();
                // The load task is started here but not awaited yet. LogonFinished receives the
                // running task, so the shell window can open while system info and the navigation
                // tree are still loading.
                Task<bool> loadingSystemInfoAndNavtreeTask = _backend.LoadSysInfoAndNavTree();

                Log.Verbose("Show ShellWindow.");
                LogonFinished?.Invoke(this, windowId, loadingSystemInfoAndNavtreeTask);

                // On failure the connection is deactivated and marked ReconnectNeeded instead of
                // being shut down. The login has already succeeded at this point; only the loading
                // step failed.
                bool success = await loadingSystemInfoAndNavtreeTask;
                if (!success)
                {
                    string errorDetails = Status.Details;
                    ReconnectNeeded = true;
                    Deactivate();
                    errorDetails = errorDetails.IsSet() ? errorDetails : Translation.Get(NwbcTextID.SH_LOGON_FAILED_SYSTEMINFO_SHUTDOWN, Name);
                    Log.Error("Failed to retrieve system info or navigation tree: ", errorDetails);
                    throw new SystemInfoUnsuccessfulException(this, iLoginScreen != null ? iLoginScreen.LogonState : default, errorDetails);
                }
                Log.Verbose("System info retrieved.");
                //activate the PushChannel
                if (_pushChannelConnection == null)
                    _pushChannelConnection = new PushChannel(this);
                
                // logonUser may be replaced with null by SaveLogonUserInConfig when storing the
                // last user is switched off. In that case null is written back, so any previously
                // stored user is cleared.
                string logonUser = _backend.SystemInfo?.UserInfo?.User;
                if(SaveLogonUserInConfig(ref logonUser) && LandscapeService != null)
                {
                    LandscapeService.User = logonUser;
                    if(LandscapeService.GUID.IsSet())
                        Settings.Store(LandscapeService.GUID, logonUser, Settings.ConnectionUsers);
                }
            }
        }

        public override async void Shutdown()
        {
            // The tree is cleared only while still ONLINE. This has to happen before
            // base.Shutdown, which may change the state.
            if (_backend.NavigationRoot != null && Status.State == ConnectionState.Online)
            {
                _backend.NavigationRoot.Clear();
            }
            base.Shutdown();

            // The logoff request needs the session cookies and the full host from system info.
            // That is why BcUtility.InvalidateAllCookies runs only after this await.
            await TrySendLogoffRequest();

            _pushChannelConnection?.Dispose();
            _pushChannelConnection = null; //if important again we will create a new one!
            BcUtility.InvalidateAllCookies(this);

            // Temporary attributes, such as the read-only marks set in HasOnlySapMenu, are
            // dropped. The SAP-menu flag is then reset from configuration, so the next connection
            // starts from the configured value.
            NwbcConfiguration.Instance.TemporarelyPropertyAttributes?.Clear();
            object useSapMenuInsteadOfUserMenu = CfgSingleProperty.Get(CfgEnums.NWBC_SAP_MENU);
            if (useSapMenuInsteadOfUserMenu != null)
                NwbcRuntime.UseSapMenuTreeInsteadOfRoleTree = (bool)useSapMenuInsteadOfUserMenu;

            if (Landscape.Instance.HasToBeSaved)
                Landscape.Instance.Save();
        }

        public override void ClearAll()
        {
            _backend.Clear();

            _client = "";
            _proxyPassword = null;
            _proxyUser = null;
            _url = null;
        }

        #endregion connect

        #region login screen utilities

        internal LoginData LoginData { get; set; }

        /// <summary>
        /// called after loginControl createon the LoginScreen which a LoginControl provides and the system is ready to use (IWebAuthCallback found...) or a (SSO) logon was successful.
        /// </summary>
        private void loginScreen_OnLoggedIn(ILoginUi loginScreen)
        {
            try
            {
                using (new Footprint("LoginControl.OnLoggedIn"))
                {
                    // The lambda is an async void delegate. An exception thrown after its first
                    // await is not caught by the surrounding try; only exceptions thrown before
                    // that await are.
                    Action asyncLoginRunner = async () =>
                    {
                        await base.Connect(null);
                        // Closing the screen raises Closed, which releases the wait in Connect,
                        // but only after base.Connect has finished.
                        loginScreen.Close();
                    };
                    asyncLoginRunner();
                }
            }
            catch (Exception e)
            {
                Log.LogException(e, "Avoided potential AsyncVoid crash");
            }
        }

        /// <summary>
        /// called to break up infinite wait for window.closing
        /// </summary>
        private static void loginScreen_Closed(EventWaitHandle loginScreenClosed)
        {
            using (new Footprint("LoginScreen.Closed"))
            {
                loginScreenClosed.Set();
            }
        }

        /// <summary>
        /// logon happens when portal responds to iwebauthcallback or logon is sent on logincontrol etc.
        /// so we have to save the data (contains system status... maybe done inside loginscreen when login failed)
        /// and break up the blocky thread
        /// </summary>
        private void loginScreen_OnLoginEnded(ILoginUi loginScreen, EventWaitHandle loginScreenClosed)
        {
            using (new Footprint("LoginScreen.OnLoginEnded"))
            {
                var lc = loginScreen.GetLoginControl();
                if (lc != null)
                    LoginData = lc.LoginData as LoginData;

                ApplyRedirectedUrl(loginScreen);

                loginScreenClosed.Set();
            }
        }


        private void loginScreen_OnLoginReadToUse(ILoginUi loginScreen)
        {
            using (new Footprint("LoginControl.OnLoginReadyToUse"))
            {
                var lc = loginScreen.GetLoginControl();
                lc?.Logon(new LoginData(this));
            }
        }

        /// <summary>
        /// Tries to find out if a loginscreen was redirected to another url (e.g. due to portalentry links (gos.jsp) 
        /// which have parameters to choose an application) when login is submitted and changes the connection Url if neccesary
        /// This is the site which will be use to store and send authentication cookies etc. and has to be the one to be additionally 
        /// called in the browser itself to be sure we have our own cookies
        /// </summary>
        private void ApplyRedirectedUrl(ILoginUi loginScreen)
        {
            var data = loginScreen.GetLoginControl();
            if (data != null)
            {
                string redirectUrl = data.LoginData.RedirectedLoginUrl;
                string preDefinedUrl = data.LoginData.LogonUrl;
                // The Url is changed only for an absolute http or https redirect that differs from
                // the configured logon URL.
                if (preDefinedUrl != redirectUrl
                    && (redirectUrl.StartsWith("http://") || redirectUrl.StartsWith("https://")))//valid
                {
                    try
                    {
                        Log.Verbose("During Login server redirects to redirect url=" + redirectUrl);
                        var uri = ConvertUtils.CreateUriAndDotEscape(redirectUrl);
                        if (uri == null)
                            return;

                        string newUrl = uri.Scheme + "://";
                        // If Authority is empty, the host and port are built from DnsSafeHost and
                        // Port instead. For example, host "h" with port 8000 gives "h:8000".
                        newUrl += !string.IsNullOrEmpty(uri.Authority) ? uri.Authority : uri.DnsSafeHost + ":" + uri.Port.ToString();
                        // Path segments are copied up to, but not including, the segment
                        // "TicketIssuer", and the match is case-sensitive. For example,
                        // "/irj/portal/TicketIssuer/x" becomes ".../irj/portal/".
                        foreach (string uriTokens in uri.Segments)
                        {
                            if (uriTokens.TrimEnd('/') == "TicketIssuer")
                                break;
                            newUrl += uriTokens;
                        }
                        Log.Verbose($"Setting a new Connection URL to \'{newUrl}\'");
                        Url = newUrl;
                    }
                    catch (UriFormatException e)
                    {
                        Log.LogException(e, "Error with creating HTTPS based redirect URL");
                    }
                }
            }
        }

        #endregion login screen utilities
      
        public override async Task TrySendLogoffRequest()
        {
            // The work runs on the thread pool, and every exception is caught inside, so the await
            // in the async void Shutdown cannot throw.
            await Task.Run(async () =>
            {
                using (new Footprint("NwbcConnection: Sending logoff request async...."))
                {
                    try
                    {
                        ICookieStore cookieStore = CookieHandler.Instance.GetInternalCookieStore();
                        if (cookieStore != null)
                        {
                            string fullHost = _backend.GetSysParamValue(SystemInfoParamT.FULL_HOST);
                            if (!fullHost.IsSet())
                            {
                                Log.Verbose("No full host available, so we cannot log off");
                                return;
                            }
                            // The logoff call is skipped unless the store holds a cookie whose
                            // name starts with "SAP_SESSIONID_" for this URL. Without such a
                            // cookie there is no server session to end.
                            string url = fullHost + "/sap/public/bc/icf/logoff";
                            Uri uri = new Uri(url);
                            List<Cookie> list = cookieStore.GetPrefixCookiesForUrl(uri, "SAP_SESSIONID_");
                            if (list != null && list.Count > 0)
                            {
                                try
                                {
                                    using (var response = await WebUtil.SendHttpRequestAsync(url, this, HttpMethod.Get.Method, false))
                                    {
                                        Log.Debug("NwbcRuntime: LOGOFF -> response code: " + response.StatusCode);
                                        return;
                                    }
                                }
                                catch (NwbcException exc)
                                {
                                    Log.Warn(exc.Message);
                                    return;
                                }
                                catch (Exception ex)
                                {
                                    Log.LogException(ex, "NwbcRuntime: Exception during Log OFF");
                                }
                            }
                            Log.Debug("NwbcRuntime: LOGOFF -> Connection '" + Name + "' does not have cookie leaks...");
                            return;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.LogException(e, "Avoided potential AsyncVoid crash");
                    }
                }

            });
        }

        #region portal

        // decide if user name has to be saved in config file
        private bool SaveLogonUserInConfig(ref string newLogonUser)
        {
            string saved = Settings.Fetch(LandscapeService?.GUID, "", Settings.ConnectionUsers);
            // The name checkSkipSavingUserName is inverted: it is true when storing the user IS
            // allowed. When storing is disallowed, the method returns true with a null user, which
            // clears the saved entry.
            bool checkSkipSavingUserName = !CfgSingleProperty.Get<bool>(CfgEnums.NWBC_DONT_STORE_LAST_USER);
            if (!checkSkipSavingUserName)
            {
                newLogonUser = null;
                return true;
            }
            else
                return IsLoggedIn && newLogonUser.IsSet() && !newLogonUser.Equals(saved) && checkSkipSavingUserName;
        }
        #endregion portal

        public override IBackend Backend { get => _backend; }

        protected com.sap.nw.nwbc.nwbcruntime.backend.AbstractBackend _backend;

        private PushChannel _pushChannelConnection;

        /// <summary>
        /// inform UI to check if UserMenu Mode is valid and allow request new UserMenu
        /// </summary>
        public bool SapMenuIsInvalid { get { return _sapMenuIsInvalid; } internal set { _sapMenuIsInvalid = value; } }
        private bool _sapMenuIsInvalid = true;
        public bool HasOnlySapMenu
        {
            get { return _hasOnlySapMenu; }
            internal set
            {
                // The notice is shown only on the transition from false to true. The read-only
                // marks and the SAP-menu switch are applied on every set.
                var valueChanged = value && !_hasOnlySapMenu;
                _hasOnlySapMenu = value;
                NwbcConfiguration.Instance.SetTemporarelyPropertyAttribute(CfgEnums.NWBC_SAP_MENU, CfgUtil.CustomAttributeID.ID_GUI, true); //set temporarely again readonly
                NwbcConfiguration.Instance.SetTemporarelyPropertyAttribute(CfgEnums.NWBC_SAP_MENU, CfgUtil.CustomAttributeID.ID_SERVER, true); //set temporarely again readonly
                NwbcRuntime.UseSapMenuTreeInsteadOfRoleTree = true;
                if (valueChanged)
                {
                    string header = Translation.Get(NwbcTextID.SH_NO_USER_MENU_HEADER);
                    string message = Translation.Get(NwbcTextID.SH_NO_USER_MENU_TEXT);
                    NwbcRuntimeUtil.ShowErrorDialog(header, message);
                }
            }
        }
        private bool _hasOnlySapMenu = false;
        public bool RequestValidSapMenuAsynchron { get { return _requestValidSapMenuAsynchron; } set { _requestValidSapMenuAsynchron = value; } }
        private bool _requestValidSapMenuAsynchron = true;

        public override IEnumerable<string> Whitelist
        {
            get
            {
                SystemInfo sysInfo = _backend.SystemInfo;
                // Without system info nothing is yielded, not even the base entries. The base list
                // is used only when the server sent system info without a whitelist.
                if (sysInfo != null)
                {
                    List<WhiteList> whitelist = sysInfo.WhiteListEntries;
                    if (whitelist != null)
                    {
                        Log.Verbose("Received whitelist from server");
                        foreach (WhiteList item in whitelist)
                        {
                            Log.Verbose("Whitelist entry from server: ", item);
                            var pattern = SecurityUtil.FormatWhiteListPattern(item);
                            yield return pattern;
                        }
                    }
                    else
                    {
                        Log.Verbose("No whitelist from server...");
                        foreach (string @string in base.Whitelist)
                            yield return @string;
                    }
                }
            }
        }

        /// <summary>
        /// Reload the navigation tree froem the backend server.
        /// </summary>
        public void ReloadNavigationTree()
        {
            // Fire-and-forget: callers are not told when the reload finishes or whether it failed.
            Task.Run(async () =>
            {
                // reset portal user roleskey
                if (_backend.SystemInfo != null && _backend.SystemInfo.UserInfo != null && _backend.SystemInfo.UserInfo.RolesKey.IsSet())
                    _backend.SystemInfo.UserInfo.RolesKey += "$";

                if (_backend.NavigationRoot != null)
                    _backend.NavigationRoot.Clear();

                _backend.InitializeRoot();
                await _backend.LoadSysInfoAndNavTree();
                RuntimeServices.RuntimeContent.ContentChanged();
            });
        }

        internal NavigationNode EsProvider { get; set; }

        internal string EsProviderPath
        {
            get
            {
                string defaultPath = "/sap/es/search";
                if (EsProvider == null)
                    return defaultPath;

                var uri = new Uri(EsProvider.Url);
                // If the provider URL is not absolute, new Uri throws. An empty path falls back to
                // the default.
                return uri.AbsolutePath.IsSet() ? uri.AbsolutePath : defaultPath;
            }
        }

        public int ReloadCounter;
    }
}
