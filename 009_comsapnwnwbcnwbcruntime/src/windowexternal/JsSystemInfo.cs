/*
 * Gives hosted page script read-only access to the active connection's system, user and
 * localization settings through COM-visible dual-interface objects. JsSystemInfo creates one
 * configuration object and one user-info object in its constructor and returns those same
 * instances on every call. Those objects, and JsLocalizationInfo, each look up the active
 * connection once when constructed and keep it, so a later switch of the active connection is not
 * seen. Most getters read a named system parameter from that connection's backend. Without a
 * usable connection, string getters return an empty string and Boolean getters return false.
 */
using System;
using com.sap.nw.nwbc.model.api.windowexternal;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.core;
using com.sap.nw.nwbc.util.trace;
using System.Runtime.InteropServices;

namespace com.sap.nw.nwbc.nwbcruntime.windowexternal
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class JsSystemInfo : IJsSystemInfo
    {
        /// <summary>
        /// Created once per JsSystemInfo instance, so repeated getConfiguration calls give script
        /// the same object and the same captured connection.
        /// </summary>
        readonly IJsConfiguration _config;

        readonly IJsUserInfo _userInfo;

        public JsSystemInfo()
        {
            _config = new JsConfiguration();
            _userInfo = new JsUserInfo();
        }

        /// <summary>
        /// Returned as object; it is the same instance on every call.
        /// </summary>
        public object getConfiguration()
        {
            return _config;
        }

        public object getUserInfo()
        {
            return _userInfo;
        }
    }

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class JsConfiguration : IJsConfiguration
    {
        /// <summary>
        /// Null when no connection is active, when the active one is not an NwbcConnection (the as
        /// cast yields null), or when the lookup threw.
        /// </summary>
        private readonly NwbcConnection _connection;

        /// <summary>
        /// The connection is captured only here, so each getter reads from whichever connection was
        /// active when this object was built.
        /// </summary>
        public JsConfiguration()
        {
            _connection = null;
            try
            {
                _connection = RuntimeServices.Connections.ActiveConnection as NwbcConnection;
            }
            catch(Exception e)
            {
                // A failed lookup is logged and not rethrown. The object stays usable, and its
                // getters return empty results.
                Log.LogException(e, "Getting configuration from current connection fails");
            }
        }

        /// <summary>
        /// Every getter from here to getLogOffUrl has the same shape: with a connection, it returns
        /// the named backend system parameter; without one, it returns an empty string.
        /// </summary>
        public string getRuntimeVersion()
        {
            if(_connection != null) return _connection.Backend.GetSysParamValue(SystemInfoParamT.RUNTIME_VERSION); else return String.Empty;
        }

        public string getBaseUrl()
        {
            if(_connection != null) return _connection.Backend.GetSysParamValue(SystemInfoParamT.BASEURL); else return String.Empty;
        }

        public string getFullBaseUrl()
        {
            if(_connection != null) return _connection.Backend.GetSysParamValue(SystemInfoParamT.FULL_BASEURL); else return String.Empty;
        }

        public string getFullHost()
        {
            if(_connection != null) return _connection.Backend.GetSysParamValue(SystemInfoParamT.HOST); else return String.Empty;
        }

        public string getCockpitTitle()
        {
            if(_connection != null) return _connection.Backend.GetSysParamValue(SystemInfoParamT.CONNECTION_NAME); else return String.Empty;
        }

        public string getBrandingImage()
        {
            if(_connection != null) return _connection.Backend.GetSysParamValue(SystemInfoParamT.BRAND_TITLE_ICON); else return String.Empty;
        }

        public string getBrandingUrl()
        {
            if(_connection != null) return _connection.Backend.GetSysParamValue(SystemInfoParamT.BRAND_TITLE_LINK); else return String.Empty;
        }

        public string getBusinessLine()
        {
            if(_connection != null) return _connection.Backend.GetSysParamValue(SystemInfoParamT.BUSINESS_LINE); else return String.Empty;
        }

        public string getInstallDir()
        {
            if(_connection != null) return _connection.Backend.GetSysParamValue(SystemInfoParamT.INSTALLDIR); else return String.Empty;
        }

        public string getLogOffUrl()
        {
            if(_connection != null) return _connection.Backend.GetSysParamValue(SystemInfoParamT.LOGOUT_URL); else return String.Empty;
        }

        /// <summary>
        /// Returns an empty string whether or not a connection was captured.
        /// </summary>
        public string getSystem()
        {
            return String.Empty;
        }
    }

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class JsUserInfo : IJsUserInfo
    {

        /// <summary>
        /// Follows the same capture rule as in JsConfiguration: it is set once in the constructor
        /// and is null if the lookup failed or the connection type did not match.
        /// </summary>
        private readonly NwbcConnection _connection;

        /// <summary>
        /// A user-info object built before a connection becomes active keeps a null connection and
        /// keeps returning empty values.
        /// </summary>
        public JsUserInfo()
        {
            _connection = null;
            try
            {
                _connection = RuntimeServices.Connections.ActiveConnection as NwbcConnection;
            }
            catch(Exception e)
            {
                Log.LogException(e, "Getting userinfo from current connection fails");
            }
        }

        /// <summary>
        /// Reads the connection's User property directly rather than a backend system parameter.
        /// </summary>
        public string getUser()
        {
            if(_connection != null) return _connection.User; else return String.Empty;
        }

        /// <summary>
        /// The remaining string getters follow the JsConfiguration pattern: a backend system
        /// parameter with a connection, an empty string without one.
        /// </summary>
        public string getName()
        {
            if(_connection != null) return _connection.Backend.GetSysParamValue(SystemInfoParamT.USER_ALIAS); else return String.Empty;
        }

        public string getSurName()
        {
            if(_connection != null) return _connection.Backend.GetSysParamValue(SystemInfoParamT.USER_LAST_NAME); else return String.Empty;
        }

        public string getFullName()
        {
            if(_connection != null) return _connection.Backend.GetSysParamValue(SystemInfoParamT.USER_NAME); else return String.Empty;
        }

        public string getEmail()
        {
            if(_connection != null) return _connection.Backend.GetSysParamValue(SystemInfoParamT.EMAIL_ADDRESS); else return String.Empty;
        }

        public string getWelcomeMessage()
        {
            if(_connection != null) return _connection.Backend.GetSysParamValue(SystemInfoParamT.WELCOME_MESSAGE); else return String.Empty;
        }

        public string getLanguage()
        {
            if(_connection != null) return _connection.Backend.GetSysParamValue(SystemInfoParamT.LOGON_LANGUAGE); else return String.Empty;
        }

        public string getLanguageBcp()
        {
            if(_connection != null) return _connection.Backend.GetSysParamValue(SystemInfoParamT.LOCALE); else return String.Empty;
        }

        public string getTimeZone()
        {
            if(_connection != null) return _connection.Backend.GetSysParamValue(SystemInfoParamT.USER_TIMEZONE); else return String.Empty;
        }

        public string getDateFormat()
        {
            if(_connection != null) return _connection.Backend.GetSysParamValue(SystemInfoParamT.USER_DATE_FORMAT); else return String.Empty;
        }

        public string getTimeFormat()
        {
            if(_connection != null) return _connection.Backend.GetSysParamValue(SystemInfoParamT.USER_TIME_FORMAT); else return String.Empty;
        }

        public string getDecimalNotation()
        {
            if(_connection != null) return _connection.Backend.GetSysParamValue(SystemInfoParamT.USER_DECIMAL_NOTATION); else return String.Empty;
        }

        /// <summary>
        /// Boolean settings use the typed lookup GetSysParamValueT&lt;bool&gt; and return false
        /// when no connection was captured.
        /// </summary>
        public Boolean getIsRtl()
        {
            if(_connection != null) return _connection.Backend.GetSysParamValueT<bool>(SystemInfoParamT.USER_RTL); else return false;
        }

        public string getCharset()
        {
            if(_connection != null) return _connection.Backend.GetSysParamValue(SystemInfoParamT.CHARSET); else return String.Empty;
        }

        public string getClient()
        {
            if(_connection != null) return _connection.Backend.GetSysParamValue(SystemInfoParamT.CLIENT); else return String.Empty;
        }

        public string getRolesKey()
        {
            if(_connection != null) return _connection.Backend.GetSysParamValue(SystemInfoParamT.ROLES_KEY); else return String.Empty;
        }

        public string getRolesTimeStamp()
        {
            if(_connection != null) return _connection.Backend.GetSysParamValue(SystemInfoParamT.ROLES_TIMESTAMP); else return String.Empty;
        }

        public string getSapMenuKey()
        {
            if(_connection != null) return _connection.Backend.GetSysParamValue(SystemInfoParamT.SAP_ROLE_KEY); else return String.Empty;
        }

        public string getSapMenuName()
        {
            if(_connection != null) return _connection.Backend.GetSysParamValue(SystemInfoParamT.SAP_ROLE_NAME); else return String.Empty;
        }

        public string getSapMenuTimeStamp()
        {
            if(_connection != null) return _connection.Backend.GetSysParamValue(SystemInfoParamT.SAP_ROLE_TIMESTAMP); else return String.Empty;
        }

        public string getFavoritesMenuKey()
        {
            if(_connection != null) return _connection.Backend.GetSysParamValue(SystemInfoParamT.FAVORITES_KEY); else return String.Empty;
        }

        public string getFavoritesTimeStamp()
        {
            if(_connection != null) return _connection.Backend.GetSysParamValue(SystemInfoParamT.FAVORITES_TIMESTAMP); else return String.Empty;
        }

        /// <summary>
        /// Follows the same Boolean pattern as getIsRtl and getShowTransactionCodes, with false as
        /// the fallback.
        /// </summary>
        public Boolean getIsAccessibilityMode()
        {
            if(_connection != null) return _connection.Backend.GetSysParamValueT<bool>(SystemInfoParamT.ACCESSIBILITY_MODE); else return false;
        }

        public Boolean getShowTransactionCodes()
        {
            if(_connection != null) return _connection.Backend.GetSysParamValueT<bool>(SystemInfoParamT.SHOW_TCODES); else return false;
        }

        public string getTheme()
        {
            if(_connection != null) return _connection.Backend.GetSysParamValue(SystemInfoParamT.THEME); else return String.Empty;
        }
    }

    /// <summary>
    /// Exposes four of the JsUserInfo localization values as properties instead of methods, and
    /// reads the same system parameters.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class JsLocalizationInfo : IJsLocalizationInfo
    {
        /// <summary>
        /// There is no explicit initial assignment, so the field stays at its default of null if
        /// the lookup throws.
        /// </summary>
        private readonly NwbcConnection _connection;

        /// <summary>
        /// Captures the connection once, like the other classes, so the properties reflect the
        /// connection that was active at construction.
        /// </summary>
        public JsLocalizationInfo()
        {
            try
            {
                _connection = RuntimeServices.Connections.ActiveConnection as NwbcConnection;
            }
            catch(Exception e)
            {
                Log.LogException(e, "Getting userinfo from current connection fails");
            }
        }

        /// <summary>
        /// Each property returns the backend parameter when a connection was captured, and an empty
        /// string otherwise.
        /// </summary>
        public string timeZone
        {
            get
            {
                if(_connection != null) return _connection.Backend.GetSysParamValue(SystemInfoParamT.USER_TIMEZONE); else return String.Empty;
            }
        }
        public string dateFormat
        {
            get
            {
                if(_connection != null) return _connection.Backend.GetSysParamValue(SystemInfoParamT.USER_DATE_FORMAT); else return String.Empty;
            }
        }

        public string timeFormat
        {
            get
            {
                if(_connection != null) return _connection.Backend.GetSysParamValue(SystemInfoParamT.USER_TIME_FORMAT); else return String.Empty;
            }
        }

        public string decimalNotation
        {
            get
            {
                if(_connection != null) return _connection.Backend.GetSysParamValue(SystemInfoParamT.USER_DECIMAL_NOTATION); else return String.Empty;
            }
        }
    }
}
