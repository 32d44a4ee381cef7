using System;
using System.Diagnostics;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.util
{
    /// <summary>
    /// Helpers around the operating system.
    /// </summary>
    public static class SystemUtil
    {
        /// <summary>
        /// Opens a folder or file with the shell; a failure is only traced.
        /// </summary>
        public static void StartProcessWithoutExceptions(string path)
        {
            try
            {
                Process.Start(path)?.Dispose();
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Could not open " + path);
            }
        }
    }
}
