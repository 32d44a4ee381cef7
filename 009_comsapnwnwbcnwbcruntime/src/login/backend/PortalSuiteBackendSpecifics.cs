using System;
using System.Web;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.util;

namespace com.sap.nw.nwbc.nwbcruntime.login.backend
{
    /// <summary>
    /// Implement the URL query arguments for specific backend type Portal Suite.
    /// </summary>
    public class PortalSuiteBackendSpecifics : BackendSpecifics, IUrlQueryArguments
    {
        #region Query arguments
        /// <summary>
        /// Names used by the Portal back end; its user is also sent as j_username and as the ABAP
        /// sap-user.
        /// </summary>
        private const string USER       = "j_user";
        private const string USERNAME   = "j_username";
        private const string CLIENT     = "j_client";
        private const string LANGUAGE   = "j_language";
        private const string PWD        = "j_password";
        private const string BASICAUTH  = "j_system_login_basic_auth";
        #endregion

        #region BackendSpecifics
        /// <summary>
        /// Provides the backend type.
        /// </summary>
        public override BackendType Type
        {
            get { return BackendType.PortalSuite; }
        }

        /// <summary>
        /// Provides URL argument methods.
        /// </summary>
        public override IUrlQueryArguments UrlQueryArguments
        {
            get { return this; }
        }
        /// <summary>
        /// Provides URL query user argument.
        /// </summary>
        /// <param name="value">Value string with user.</param>
        /// <returns>Returns needed URL query argument string.</returns>
        string IUrlQueryArguments.User(string value)
        {
            // A user that is not set gives an empty string here, unlike the ABAP version, which
            // hands the value back unchanged.
            if (value.IsSet())
            {
                string encoded = HttpUtility.UrlEncode(value);

                // Needed for new http request with existing cookies
                return "&" + USER + "=" + encoded + "&" + USERNAME + "=" + encoded + "&sap-user=" + encoded;
            }
            else
                return string.Empty;
        }

        /// <summary>
        /// Provides URL query client argument.
        /// </summary>
        /// <param name="value">Value string with client number.</param>
        /// <returns>Returns needed URL query argument string.</returns>
        string IUrlQueryArguments.Client(string value)
        {
            if (value.IsSet())
                return "&" + CLIENT + "=" + value;
            else
                return string.Empty;
        }

        /// <summary>
        /// Provides URL query language argument.
        /// </summary>
        /// <param name="value">Value string with language.</param>
        /// <returns>Returns needed URL query argument string.</returns>
        string IUrlQueryArguments.Language(string value)
        {
            if (value.IsSet())
                return "&" + LANGUAGE + "=" + value;
            else
                return string.Empty;
        }

        /// <summary>
        /// Provides URL query password argument.
        /// </summary>
        /// <param name="value">Value string with password.</param>
        /// <returns>Returns needed URL query argument string.</returns>
        string IUrlQueryArguments.Password(string value)
        {
            if (value.IsSet())
                return "&" + PWD + "=" + HttpUtility.UrlEncode(value);
            else
                return string.Empty;
        }
        /// <summary>
        /// Marked user field.
        /// </summary>
        public override string UserField
        {
            get { return USER; }
        }
        /// <summary>
        /// Marked user name field.
        /// </summary>
        public override string UsernameField
        {
            get { return USERNAME; }
        }
        /// <summary>
        /// Marked client field.
        /// </summary>
        public override string ClientField
        {
            get { return CLIENT; }
        }
        /// <summary>
        /// Marked language field.
        /// </summary>
        public override string LanguageField
        {
            get { return LANGUAGE; }
        }
        /// <summary>
        /// Marked password field.
        /// </summary>
        public override string PasswordField
        {
            get { return PWD; }
        }
        /// <summary>
        /// Marked basic authentification field.
        /// </summary>
        public override string BasicAuthField
        {
            get { return BASICAUTH; }
        }
        /// <summary>
        /// Marked basic MySapSso field.
        /// </summary>
        public override string MySapSso
        {
            // The Portal back end has no SSO cookie field; reading this property always throws.
            get { throw new NotSupportedException(); }
        }
        /// <summary>
        /// Marked basic MySapRed field.
        /// </summary>
        public override string MySapRed
        {
            get { throw new NotSupportedException(); }
        }
        #endregion
    }
}
