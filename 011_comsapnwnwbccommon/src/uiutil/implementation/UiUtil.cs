using System;

namespace com.sap.nw.nwbc.uiutil.implementation
{
    /// <summary>
    /// Helpers of the user interface.
    /// </summary>
    public static class UiUtil
    {
        /// <summary>
        /// True when the client runs in a remote desktop or terminal session (Windows names such a session in the
        /// environment variable SESSIONNAME with something other than "Console").
        /// </summary>
        public static bool IsRunningOnRemoteSession2
        {
            get
            {
                string session = Environment.GetEnvironmentVariable("SESSIONNAME");
                return !string.IsNullOrEmpty(session) && !session.Equals("Console", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Removes from <paramref name="s"/> every occurrence of <paramref name="pattern"/> (case-insensitive)
        /// together with the text after it up to the next '&amp;', e.g. a URL parameter "&amp;sap-theme=x".
        /// </summary>
        public static string RemovePattern(string s, string pattern)
        {
            if (string.IsNullOrEmpty(s) || string.IsNullOrEmpty(pattern))
                return s;
            int start;
            while ((start = s.IndexOf(pattern, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                int end = s.IndexOf('&', start + pattern.Length);
                s = s.Remove(start, (end < 0 ? s.Length : end) - start);
            }
            return s;
        }
    }
}
