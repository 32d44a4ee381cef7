using System.Security;

namespace com.sap.nw.nwbc.util
{
    /// <summary>
    /// The "is set" tests of the client; each may be called on a null reference.
    /// </summary>
    public static class BasicExtensionMethods
    {
        /// <summary>
        /// True when the string is neither null nor empty.
        /// </summary>
        public static bool IsSet(this string s)
        {
            return !string.IsNullOrEmpty(s);
        }

        /// <summary>
        /// True when the secure string is not null and not empty.
        /// </summary>
        public static bool IsSet(this SecureString s)
        {
            return s != null && s.Length > 0;
        }

        /// <summary>
        /// True when the query string is not null and holds at least one parameter.
        /// </summary>
        public static bool IsSet(this UrlQueryString q)
        {
            return q != null && q.Parameters.Count > 0;
        }
    }
}
