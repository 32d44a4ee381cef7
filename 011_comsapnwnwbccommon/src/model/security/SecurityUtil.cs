using System.Text.RegularExpressions;

namespace com.sap.nw.nwbc.model.security
{
    /// <summary>
    /// Helpers for the URL whitelist.
    /// </summary>
    public static class SecurityUtil
    {
        /// <summary>
        /// The regular expression that matches the URLs <paramref name="entry"/> trusts, anchored at the start.
        /// </summary>
        public static string FormatWhiteListPattern(WhiteList entry)
        {
            string protocol = string.IsNullOrEmpty(entry.Protocol) ? "https?" : Regex.Escape(entry.Protocol);
            string host = string.IsNullOrEmpty(entry.Host) ? "[^/:]*" : Regex.Escape(entry.Host).Replace(@"\*", "[^/:]*");
            string port = string.IsNullOrEmpty(entry.Port) ? @"(:\d+)?" : ":" + Regex.Escape(entry.Port);
            string path = Regex.Escape(entry.Path ?? "").Replace(@"\*", ".*");
            return "^" + protocol + "://" + host + port + path;
        }
    }
}
