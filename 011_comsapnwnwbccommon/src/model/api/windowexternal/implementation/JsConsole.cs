/*
 * Routes page script's console log, warn and error calls to the client's trace at verbose, warning
 * and error level. Each message gets the prefix "Script console: ".
 */
using System.Runtime.InteropServices;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.model.api.windowexternal.implementation
{
    /// <summary>
    /// Console for page script (window.external.console); messages go to the client's trace.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class JsConsole : IJsConsole
    {
        /// <summary>
        /// The message is concatenated, so a null message yields only the prefix.
        /// </summary>
        public void log(object message)
        {
            Log.Verbose("Script console: " + message);
        }

        public void warn(object message)
        {
            Log.Warn("Script console: " + message);
        }

        public void error(object message)
        {
            Log.Error("Script console: " + message);
        }
    }
}
