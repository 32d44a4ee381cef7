using System;
using System.Diagnostics;
using System.IO;

namespace com.sap.nw.nwbc.util.trace
{
    /// <summary>
    /// Writes timestamped trace lines into this process's trace file, filtered by <see cref="LogInfrastructure.TraceLevel"/>.
    /// </summary>
    public static class Log
    {
        private static readonly object _lock = new object();
        private static StreamWriter _writer;

        /// <summary>
        /// The trace file of this process once logging has started, else null.
        /// </summary>
        internal static string LogFilePath { get; private set; }

        /// <summary>
        /// Opens this process's trace file; nothing is written while the trace level is Off. The first line written
        /// while the file is not open opens it too.
        /// </summary>
        public static void StartLogging()
        {
            lock (_lock)
            {
                if (_writer != null || LogInfrastructure.TraceLevel == TraceLevel.Off)
                    return;
                try
                {
                    LogFilePath = LogInfrastructure.GetLogFilePath();
                    _writer = new StreamWriter(new FileStream(LogFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { AutoFlush = true };
                }
                catch (Exception)
                {
                    // tracing must never stop the program
                    _writer = null;
                }
            }
            Write(TraceLevel.Info, "INFO", $"Logging started, level {LogInfrastructure.TraceLevel}, process {Process.GetCurrentProcess().Id}");
            Write(TraceLevel.Info, "INFO", "System information" + Environment.NewLine + string.Join(Environment.NewLine, info.BasicSystemInformation.GetAllSystemInfoLines()));
        }

        /// <summary>
        /// Closes the trace file.
        /// </summary>
        internal static void StopLogging()
        {
            lock (_lock)
            {
                _writer?.Dispose();
                _writer = null;
            }
        }

        public static void Verbose(string message) => Write(TraceLevel.Verbose, "VERBOSE", message);

        public static void Debug(string message) => Write(TraceLevel.Verbose, "DEBUG", message);

        public static void Warn(string message) => Write(TraceLevel.Warning, "WARNING", message);

        public static void Error(string message) => Write(TraceLevel.Error, "ERROR", message);

        public static void LogException(Exception ex, string message = null)
        {
            Write(TraceLevel.Error, "EXCEPTION", (message.IsSet() ? message + ": " : "") + ex);
        }

        internal static void Write(TraceLevel level, string kind, string message)
        {
            if (level > LogInfrastructure.TraceLevel)
                return;
            // a level set without StartLogging (e.g. restored at start) opens the file with the first line
            if (_writer == null)
                StartLogging();
            lock (_lock)
            {
                _writer?.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{System.Threading.Thread.CurrentThread.ManagedThreadId}] {kind}: {message}");
            }
        }
    }

    /// <summary>
    /// Writes trace lines tagged with the component named by <typeparamref name="TAmbit"/>, one of the marker types of
    /// <see cref="ambit.Ambits"/>.
    /// </summary>
    public static class Log<TAmbit>
    {
        private static readonly string Tag = "[" + typeof(TAmbit).Name + "] ";

        public static void Verbose(string message) => Log.Write(TraceLevel.Verbose, "VERBOSE", Tag + message);

        public static void Warn(string message) => Log.Write(TraceLevel.Warning, "WARNING", Tag + message);

        public static void LogException(Exception ex, string message = null)
        {
            Log.Write(TraceLevel.Error, "EXCEPTION", Tag + (message.IsSet() ? message + ": " : "") + ex);
        }
    }
}
