using System;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.translation.api;
using com.sap.nw.nwbc.remoting.implementation;
using com.sap.nw.nwbc.nwbcruntime.core;
using com.sap.nw.nwbc.nwbcruntime.login.backend;

namespace com.sap.nw.nwbc.nwbcruntime.login.data
{
    /// <summary>
    /// Data object for logging on to the backend.
    /// </summary>
    [Serializable]
    public class LoginData : ILoginData
    {
        #region Fields

        private string _connectionUrl;
        private string _logonUrl;
        private string _server;
        private string _connectionName;
        private string _loginUser;
        private bool _isBasicAuthentification;
        private string _client;
        private string _loginLanguage;
        private string _abapRuntimeVersion;
        private string _redirectedLoginUrl;
        private bool _isAccessibilityMode;
        private string _reenTicket;
        #endregion

        #region Constructor
        /// <summary>
        /// Parameterless default constructor.
        /// </summary>
        public LoginData()
        {
            InitMembers();
        }

        /// <example>
        /// Constructor used if we have a <code>NwbcConnection</code> object created from the XML.
        /// </example>
        /// <param name="connection">Connection information for logging in to the backend.</param>
        internal LoginData(NwbcConnection connection)
            : this(connection.LoginUrl,
                   connection.Name,
                   connection.User,
                   connection.Client,
                   connection.Language)
        {
            this.Connection = connection;
            if (CommandLineOptions.Automation.IsSet())
            {
                Connection.Type = this.GetType(CommandLineOptions.Type);
            }
        }

        /// <summary>
        /// Constructor used if we have a <code>Connection</code> and a <code>User</code> object
        /// that we got records and modificated.
        /// </summary>
        /// <param name="connection">Connection information for logging in to the backend.</param>
        /// <param name="connurl">Connection Url of the connection.</param>
        /// <param name="client">The client of this login.</param>
        /// <param name="systemName">Connection name of the connection.</param>
        internal LoginData(Connection connection, string connurl, string client, string systemName)
            : this(connurl,
                   systemName,
                   connection.User,
                   client,
                   connection.Language)
        {
            this.Connection = connection;
        }

        /// <example>
        /// Constructor used on use case for non-configured ABAP logins e.g. <code>LoginForm</code>.
        /// </example>
        /// <param name="connurl">Connection Url of the connection.</param>
        /// <param name="connName">Connection name of the connection.</param>
        /// <param name="user">User for login.</param>
        /// <param name="client">Client for login, default sap-client is 000.</param>
        /// <param name="language">Language for login e.g. EN.</param>
        private LoginData(string connurl,
                          string connName,
                          string user,
                          string client,
                          string language)
        {
            InitMembers();
            _connectionUrl = connurl;
            _connectionName = connName;
            _loginUser = user;
            _client = client;
            // When the append_ui_lang setting is true, the configured client language replaces the
            // language passed in. The one from the connection is kept only when the setting is
            // missing, false or cannot be read.
            CfgProperty prop = NwbcConfiguration.Instance.GetSingleProperty(CfgEnums.APPEND_UI_LANG);
            if (prop != null)
            {
                try
                {
                    // A Value that is not a bool makes this cast throw, which the outer catch logs
                    // and ignores, so the passed-in language stays.
                    bool b = (bool)prop.Value;
                    if (b)
                    {
                        CfgProperty prop1 = NwbcConfiguration.Instance.GetSingleProperty(CfgEnums.CLIENT_LANGUAGE);
                        if (prop1 != null)
                        {
                            try
                            {
                                NwbcClientLanguage nwbcCL = (NwbcClientLanguage)prop1.ValueId;
                                // Default maps to Translation.LangDefault; any other enum member
                                // is sent as its own name.
                                if (nwbcCL == NwbcClientLanguage.Default)
                                {
                                    language = Translation.LangDefault;
                                }
                                else
                                    language = nwbcCL.ToString();
                            }
                            catch (Exception ex)
                            {
                                DebugUtil.IgnoreException(ex, "Cast to NwbcClientLanguage failed: " + prop1.ValueId);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    DebugUtil.IgnoreException(ex, "Cast to NwbcClientLanguage failed: " + prop.ValueId);
                }
            }
            // Order matters: automation options and then the launch URL run after this, so each
            // can override the configured language.
            _loginLanguage = language;
            // Set here and not in InitMembers, so the public constructor leaves the ticket null
            // while this path starts it as empty.
            _reenTicket = "";
            // In automation mode every connection value is replaced by the command-line one, even
            // when that option is null.
            if (CommandLineOptions.Automation.IsSet())
            {
                _connectionUrl = GetUrl(CommandLineOptions.Url);
                _loginUser = CommandLineOptions.User;
                _client = CommandLineOptions.Client;
                _loginLanguage = CommandLineOptions.Language;
            }
            // The launch URL fills the user only if none is set yet, but its language and ticket
            // override whatever was set before.
            if (CommandLineOptions.SapNwbcUrl != null)
            {
                if (!_loginUser.IsSet())
                    _loginUser = CommandLineOptions.SapNwbcUrl.User;
                if (CommandLineOptions.SapNwbcUrl.Language.IsSet())
                    _loginLanguage = CommandLineOptions.SapNwbcUrl.Language;
                if (CommandLineOptions.SapNwbcUrl.ReentranceTicket.IsSet())
                    _reenTicket = CommandLineOptions.SapNwbcUrl.ReentranceTicket;
            }
        }
        private string GetUrl(string Url)
        {
            ConnectionType type = GetType(CommandLineOptions.Type);
            switch (type)
            {
                case ConnectionType.ABAP:
                    return Url;
                case ConnectionType.PortalSuite:
                    Uri uriName = null;
                    try
                    {
                        uriName = new Uri(Url);
                    }
                    catch (UriFormatException e)
                    {
                        DebugUtil.IgnoreException(e, "No valid url: " + Url);
                    }
                    return uriName != null ? uriName.Scheme + "://" + uriName.Authority + "/ticketissuer/" : null;
            }
            return null;
        }

        /// <summary>
        /// Case-insensitive: "R3", "abap", "Portal" and "portal_suite" are recognised. Null or any
        /// other text gives Unknown.
        /// </summary>
        private ConnectionType GetType(string type)
        {
            if (type != null)
            {
                type = type.ToLowerInvariant();
                if (type == "r3" || type == "abap")
                {
                    return ConnectionType.ABAP;
                }
                else if (type == "portal" || type == @"portal_suite")
                {
                    return ConnectionType.PortalSuite;
                }
            }
            return ConnectionType.Unknown;
        }

        #endregion

        #region Object Setup
        /// <summary>
        /// Default initialization of all member fields..
        /// </summary>
        protected void InitMembers()
        {
            // These defaults hold only until a constructor overwrites them. The private
            // constructor sets URL, name, user, client and language straight after this call.
            _connectionUrl = "about:blank";
            _logonUrl = "about:blank";
            _server = string.Empty;
            _connectionName = string.Empty;
            _loginUser = string.Empty;
            _isBasicAuthentification = false;
            _client = "000";
            _loginLanguage = "EN";
            _abapRuntimeVersion = string.Empty;
            _redirectedLoginUrl = "about:blank";
            _isAccessibilityMode = false;
            // _reenTicket intentionally NOT initialized here
        }
        #endregion

        #region ToString
        /// <summary>
        /// To-String helper method for caching of login data.
        /// </summary>
        string ILoginData.ToString()
        {
            // The reentrance ticket goes through SecureCookieString, so this text never shows the
            // raw ticket.
            string retValue = "ConnectionName: " + _connectionName +
                              "\n\nConnection Url: " + _connectionUrl +
                              "\nLogon Url: " + _logonUrl +
                              "\nServer: " + _server +
                              "\nUser: " + _loginUser +
                              "\nClient: " + _client +
                              "\nLogin Language: " + _loginLanguage +
                              "\nisBasicAuthentification: " + _isBasicAuthentification +
                              "\nABAP Runtime Version: " + _abapRuntimeVersion +
                              "\nRedirected Login Url: " + _redirectedLoginUrl +
                              "\nAccissibility Mode: " + _isAccessibilityMode +
                              "\nReentranceTicket: " + ConvertUtils.SecureCookieString(_reenTicket);
            return retValue;
        }
        #endregion

        #region ILoginData Members

        /// <summary>
        /// Connection name of the connection as read from the config file
        /// </summary>
        public Connection Connection
        {
            // Set only by the internal constructors, so it stays null after the public
            // parameterless one.
            get;
            set;
        }

        /// <summary>
        /// Login URL after redirect.
        /// </summary>
        public string RedirectedLoginUrl
        {
            get { return _redirectedLoginUrl; }
            set { _redirectedLoginUrl = value; }
        }
        /// <summary>
        /// ABAP runtime version.
        /// </summary>
        public string AbapRuntimeVersion
        {
            get { return _abapRuntimeVersion; }
            set { _abapRuntimeVersion = value; }
        }
        /// <summary>
        /// Login language.
        /// </summary>
        public string LoginLanguage
        {
            get { return _loginLanguage; }
            set { _loginLanguage = value; }
        }
        /// <summary>
        /// Login client.
        /// </summary>
        public string Client
        {
            get { return _client; }
            set { _client = value; }
        }
        /// <summary>
        /// Flag whether we have basic authentification or not.
        /// </summary>
        public bool IsBasicAuthentification
        {
            get { return _isBasicAuthentification; }
            set { _isBasicAuthentification = value; }
        }
        /// <summary>
        /// Login user.
        /// </summary>
        public string LoginUser
        {
            get { return _loginUser; }
            set { _loginUser = value; }
        }
        /// <summary>
        /// Connection name of the connection.
        /// </summary>
        public string ConnectionName
        {
            get { return _connectionName; }
            set { _connectionName = value; }
        }
        /// <summary>
        /// SAP system server.
        /// </summary>
        public string Server
        {
            get { return _server; }
            set { _server = value; }
        }
        /// <summary>
        /// Logon URL.
        /// </summary>
        public string LogonUrl
        {
            get { return _logonUrl; }
            set { _logonUrl = value; }
        }
        /// <summary>
        /// System Connection Url.
        /// </summary>
        public string ConnectionUrl
        {
            get { return _connectionUrl; }
            set { _connectionUrl = value; }
        }
        /// <summary>
        /// Accessibility mode active.
        /// </summary>
        public bool IsAccessibilityMode
        {
            get { return _isAccessibilityMode; }
            set { _isAccessibilityMode = value; }
        }
        /// <summary>
        /// ReentranceTicket.
        /// </summary>
        public string ReentranceTicket
        {
            get { return _reenTicket; }
            set { _reenTicket = value; }
        }
        #endregion
    }
}
