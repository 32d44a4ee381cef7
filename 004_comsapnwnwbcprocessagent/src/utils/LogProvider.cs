/*
 * Routes trace text to the Log facility by level and then raises NotifyLogChanged, so a subscriber
 * can mirror every message. The static WriteTrace goes through the single, lazily created
 * Instance.
 */
using com.sap.nw.nwbc.util.trace;
using System;
using System.Diagnostics;

namespace com.sap.nw.nwbc.processagent.utils
{
    public class LogProvider
    {
        private static volatile LogProvider? _instance;
        public Action<string> NotifyLogChanged;

        public static LogProvider Instance => _instance ?? (_instance = new LogProvider());

        private LogProvider()
        {
        }

        public static void WriteTrace(string text, TraceLevel level = TraceLevel.Verbose)
        {
            Instance.WriteToLog(text, level);
        }

        public void WriteToLog(string text, TraceLevel level = TraceLevel.Verbose)
        {
            // Only Verbose, Warning and Error are written to Log, while other levels such as Info
            // reach only NotifyLogChanged.
            if (level == TraceLevel.Verbose)
            {
                Log.Verbose(text);
            }
            else if (level == TraceLevel.Warning)
            {
                Log.Warn(text);
            }
            else if (level == TraceLevel.Error)
            {
                Log.Error(text);
            }

            NotifyLogChanged?.Invoke(text);
        }
    }
}
