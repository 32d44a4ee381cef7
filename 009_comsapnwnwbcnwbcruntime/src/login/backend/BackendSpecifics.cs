using System;
using com.sap.nw.nwbc.model.runtime;

namespace com.sap.nw.nwbc.nwbcruntime.login.backend
{
    /// <summary>
    /// Defines the abstract class for specific backend properties.
    /// </summary>
    public abstract class BackendSpecifics
    {
        #region Enum Methods
        /// <summary>
        /// Provides the specific backend type.
        /// </summary>
        public abstract BackendType Type { get; }

        /// <summary>
        /// Provides construction of specific url query arguments.
        /// </summary>
        public abstract IUrlQueryArguments UrlQueryArguments { get; }

        /// <summary>
        /// Retrieves the form fields from a query string.
        /// </summary>
        /// <param name="formfields">Array of form fields.</param>
        /// <param name="fieldname">Requested name of field.</param>
        /// <param name="rbUserSupplied">Flag if user initiate the call from extern.</param>
        public virtual string GetFormField(string[] formfields, string fieldname, ref bool rbUserSupplied)
        {
            // Each entry must be "name=value", split at the first '='. An entry with no '=' is
            // skipped; a value may itself hold '='. The first matching entry
            // wins, and names are compared case-sensitively.
            foreach (string field in formfields)
            {
                string[] pair = field.Split(new char[] { '=' }, 2);
                if (pair.Length == 2)
                {
                    if (fieldname == pair[0])
                    {
                        rbUserSupplied = true;
                        return pair[1];
                    }
                }
            }

            // On no match the flag is cleared and an empty string comes back, never null.
            rbUserSupplied = false;

            return "";
        }
        /// <summary>
        /// Marked user field.
        /// </summary>
        public abstract string UserField { get; }
        /// <summary>
        /// Marked user name field.
        /// </summary>
        public abstract string UsernameField { get; }
        /// <summary>
        /// Marked client field.
        /// </summary>
        public abstract string ClientField { get; }
        /// <summary>
        /// Marked language field.
        /// </summary>
        public abstract string LanguageField { get; }
        /// <summary>
        /// Marked password field.
        /// </summary>
        public abstract string PasswordField { get; }
        /// <summary>
        /// Marked basic authentification field.
        /// </summary>
        public abstract string BasicAuthField { get; }
        /// <summary>
        /// Marked MYSAPSSO2 field.
        /// </summary>
        public abstract string MySapSso { get; }
        /// <summary>
        /// Marked MYSAPRED field.
        /// </summary>
        public abstract string MySapRed { get; }
        #endregion

        #region Backend factory
        /// <summary>
        /// Construct backend specific properties.
        /// </summary>
        public static BackendSpecifics Get(ConnectionType type)
        {
            // Every call creates a new instance. Any other connection type, such as Unknown, gives
            // null, so callers must check the result.
            switch (type)
            {
                case ConnectionType.ABAP:         return new AbapBackendSpecifics();
                case ConnectionType.PortalSuite:  return new PortalSuiteBackendSpecifics();
            }
            return null;
        }
        #endregion
    }
}
