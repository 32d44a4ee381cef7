using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.model.api.windowexternal
{
    /// <summary>
    /// Trace of the script API calls that pages make.
    /// </summary>
    public class ShellApiLog
    {
        private ShellApiLog()
        {
        }

        public static ShellApiLog Instance { get; } = new ShellApiLog();

        /// <summary>
        /// Traces a call of the API member named by scope, made by the page at currentUrl.
        /// </summary>
        public void LogMethodCall(string scope, string currentUrl = null)
        {
            Log.Verbose("Script API call: " + scope + (currentUrl != null ? " from " + currentUrl : ""));
        }
    }
}
