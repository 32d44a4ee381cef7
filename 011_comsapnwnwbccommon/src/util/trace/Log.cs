using System;
using System.Diagnostics;
using System.IO;
using System.Security;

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
        /// The password given on the client's command line (null when none); the trace never shows it.
        /// </summary>
        public static SecureString CmdLinePassword { get; set; }

        /// <summary>
        /// The proxy password given on the client's command line (null when none); the trace never shows it.
        /// </summary>
        public static SecureString CmdLineProxyPassword { get; set; }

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

        /// <summary>
        /// Writes the concatenated <paramref name="parts"/> (null parts are left out) at level Verbose.
        /// </summary>
        public static void Verbose(params object[] parts) => Write(TraceLevel.Verbose, "VERBOSE", Join(parts));

        /// <summary>
        /// Writes the concatenated <paramref name="parts"/> at level Verbose, marked as debug output.
        /// </summary>
        public static void Debug(params object[] parts) => Write(TraceLevel.Verbose, "DEBUG", Join(parts));

        /// <summary>
        /// Writes the concatenated <paramref name="parts"/> at level Warning.
        /// </summary>
        public static void Warn(params object[] parts) => Write(TraceLevel.Warning, "WARNING", Join(parts));

        /// <summary>
        /// Writes <paramref name="message"/> and the exception at level Warning.
        /// </summary>
        public static void Warn(Exception ex, string message)
        {
            Write(TraceLevel.Warning, "WARNING", (message.IsSet() ? message + ": " : "") + ex);
        }

        /// <summary>
        /// Writes the concatenated <paramref name="parts"/> at level Error.
        /// </summary>
        public static void Error(params object[] parts) => Write(TraceLevel.Error, "ERROR", Join(parts));

        public static void LogException(Exception ex, string message = null)
        {
            Write(TraceLevel.Error, "EXCEPTION", (message.IsSet() ? message + ": " : "") + ex);
        }

        /// <summary>
        /// Counts a call of the calling member and writes the count, while the trace level is Verbose.
        /// </summary>
        public static void RecordCallStatistic()
        {
            if (TraceLevel.Verbose > LogInfrastructure.TraceLevel)
                return;
            System.Reflection.MethodBase caller = new StackFrame(1).GetMethod();
            string name = caller?.DeclaringType?.Name + "." + caller?.Name;
            int count;
            lock (_callCounts)
            {
                _callCounts.TryGetValue(name, out count);
                _callCounts[name] = ++count;
            }
            Write(TraceLevel.Verbose, "STATISTIC", $"{name} call #{count}");
        }

        private static readonly System.Collections.Generic.Dictionary<string, int> _callCounts = new System.Collections.Generic.Dictionary<string, int>();

        internal static string Join(object[] parts)
        {
            return parts == null ? "" : string.Concat(parts);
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

        public static void Verbose(params object[] parts) => Log.Write(TraceLevel.Verbose, "VERBOSE", Tag + Log.Join(parts));

        /// <summary>
        /// Writes the concatenated <paramref name="parts"/> at level Verbose, marked as debug output.
        /// </summary>
        public static void Debug(params object[] parts) => Log.Write(TraceLevel.Verbose, "DEBUG", Tag + Log.Join(parts));

        /// <summary>
        /// Writes the concatenated <paramref name="parts"/> at level Info, marked as a hint.
        /// </summary>
        public static void Hint(params object[] parts) => Log.Write(TraceLevel.Info, "HINT", Tag + Log.Join(parts));

        /// <summary>
        /// A footprint of the calling member with <paramref name="info"/> (see <see cref="Footprint{TAmbit}"/>).
        /// </summary>
        public static IDisposable Footprint(params object[] info) => new Footprint<TAmbit>(info);

        public static void Warn(params object[] parts) => Log.Write(TraceLevel.Warning, "WARNING", Tag + Log.Join(parts));

        public static void Error(params object[] parts) => Log.Write(TraceLevel.Error, "ERROR", Tag + Log.Join(parts));

        public static void LogException(Exception ex, string message = null)
        {
            Log.Write(TraceLevel.Error, "EXCEPTION", Tag + (message.IsSet() ? message + ": " : "") + ex);
        }
    }
}
