using System;
using System.Diagnostics;
using System.IO;

namespace com.sap.nw.nwbc.util.trace
{
    /// <summary>
    /// Level and location of the trace files. Each process writes its own file, named with its process id.
    /// </summary>
    public static class LogInfrastructure
    {
        /// <summary>
        /// The current trace level; lines of a lower severity are not written.
        /// </summary>
        public static TraceLevel TraceLevel { get; set; } = TraceLevel.Off;

        /// <summary>
        /// The folder of the trace files (LocalApplicationData\SAP\NWBC\Traces); created when missing.
        /// </summary>
        public static string GetLogFolder()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SAP", "NWBC", "Traces");
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The trace file of this process.
        /// </summary>
        internal static string GetLogFilePath()
        {
            string name = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? Process.GetCurrentProcess().ProcessName;
            return Path.Combine(GetLogFolder(), $"{name}_{Process.GetCurrentProcess().Id}.trc");
        }

        /// <summary>
        /// Deletes the trace files. The file of this process is kept unless <paramref name="includeOwn"/> is set,
        /// in which case logging stops first.
        /// </summary>
        /// <returns>A boxed bool (true when all files were deleted) or the exception that stopped the deletion.</returns>
        public static object DeleteTraces(bool includeOwn = false)
        {
            try
            {
                string own = Log.LogFilePath;
                if (includeOwn)
                    Log.StopLogging();
                foreach (string file in Directory.GetFiles(GetLogFolder()))
                {
                    if (!includeOwn && string.Equals(file, own, StringComparison.OrdinalIgnoreCase))
                        continue;
                    File.Delete(file);
                }
                return true;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }
    }
}
