using System;
using System.Web;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.util;

namespace com.sap.nw.nwbc.nwbcruntime.login.backend
{
    /// <summary>
    /// Implement the URL query arguments for specific backend type ABAP.
    /// </summary>
    public class AbapBackendSpecifics : BackendSpecifics, IUrlQueryArguments
    {
        #region Query arguments
        /// <summary>
        /// Parameter names the ABAP back end reads from the sign-in query string and form.
        /// </summary>
        private const string USER       = "sap-user";
        private const string CLIENT     = "sap-client";
        private const string LANGUAGE   = "sap-language";
        private const string PWD        = "sap-password";
        private const string BASICAUTH  = "sap-system-login-basic_auth";
        private const string MYSAPSSO   = "sap-mysapsso";
        private const string MYSAPRED   = "sap-mysapred";
        #endregion

        #region BackendSpecifics
        /// <summary>
        /// Provides the backend type.
        /// </summary>
        public override BackendType Type
        {
            get { return BackendType.Abap; }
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
            // Only the user and password are URL-encoded; client and language are appended as they
            // are. Each result begins with '&', so the pieces can be joined in any order after an
            // existing query.
            if (value.IsSet())
            {
                string encoded = HttpUtility.UrlEncode(value);
                return "&" + USER + "=" + encoded;
            }
            else
                return value;
        }

        /// <summary>
        /// Provides URL query client argument.
        /// </summary>
        /// <param name="value">Value string with client number.</param>
        /// <returns>Returns needed URL query argument string.</returns>
        string IUrlQueryArguments.Client(string value)
        {
            if (value.IsSet())
            {
                return "&" + CLIENT + "=" + value;
            }
            else
                return value;
        }

        /// <summary>
        /// Provides URL query language argument.
        /// </summary>
        /// <param name="value">Value string with language.</param>
        /// <returns>Returns needed URL query argument string.</returns>
        string IUrlQueryArguments.Language(string value)
        {
            if (value.IsSet())
            {
                return "&" + LANGUAGE + "=" + value;
            }
            else
                return value;
        }

        /// <summary>
        /// Provides URL query password argument.
        /// </summary>
        /// <param name="value">Value string with password.</param>
        /// <returns>Returns needed URL query argument string.</returns>
        string IUrlQueryArguments.Password(string value)
        {
            if (value.IsSet())
            {
                return "&" + PWD + "=" + HttpUtility.UrlEncode(value);
            }
            else
                return value;
        }
        /// <summary>
        /// Marked user field.
        /// </summary>
        public override string UserField
        {
            // The ABAP back end has one user parameter, so UserField and UsernameField give the
            // same name.
            get { return USER; }
        }
        /// <summary>
        /// Marked user name field.
        /// </summary>
        public override string UsernameField
        {
            get { return USER; }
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
        /// Marked MYSAPSSO2 field.
        /// </summary>
        public override string MySapSso
        {
            get { return MYSAPSSO; }
        }
        /// <summary>
        /// Marked MYSAPRED field.
        /// </summary>
        public override string MySapRed
        {
            get { return MYSAPRED; }
        }
        #endregion
    }
}
