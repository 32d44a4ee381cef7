using System;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.util
{
    /// <summary>
    /// Helpers for diagnosing the client.
    /// </summary>
    public static class DebugUtil
    {
        /// <summary>
        /// Traces an exception that the caller deliberately does not handle further.
        /// </summary>
        public static void IgnoreException(Exception e, string text)
        {
            Log.Verbose("Ignored exception: ", text, " ", e);
        }
    }
}
