using System.Diagnostics;
using com.sap.nw.nwbc.model.dataobjects;
using com.sap.nw.nwbc.util.win32;

namespace com.sap.nw.nwbc.util.trace
{
    /// <summary>
    /// Trace lines for errors of the client's features.
    /// </summary>
    public static class Error
    {
        /// <summary>
        /// Writes an error line naming the network error <paramref name="error"/> (name and number) of a page of
        /// <paramref name="feature"/>.
        /// </summary>
        public static void BrowserNwError(Native.InetErrorCodes error, Feature feature)
        {
            Log.Write(TraceLevel.Error, "ERROR", $"Network error {error} ({(int)error}) of a page of {feature}");
        }
    }
}
