using System;
using System.Collections.Generic;

namespace com.sap.nw.nwbc.remoting.implementation
{
    /// <summary>
    /// The command line of the client program: switches of the form <c>/name=value</c> (names compared without case)
    /// and a startup URL <c>sap-nwbc://…</c>, given bare or as <c>/url=</c>.
    /// </summary>
    public static class CommandLineOptions
    {
        private static Dictionary<string, string> _switches;
        private static string _startupUrl;

        /// <summary>
        /// The switches the client accepts from the console, each written up to and including its "=".
        /// </summary>
        public static List<string> GetListOfConsoleArgs()
        {
            return new List<string> { "/url=", "/connectionid=", "/connectionname=", "/type=", "/trace=", "/optionaltrace=", "/synctrace" };
        }

        /// <summary>The switch /automation=: set when a test tool drives the client; the logon then takes its values from the command line.</summary>
        public static string Automation => Get("automation");

        /// <summary>The switch /type=: the backend kind, e.g. abap or portal.</summary>
        public static string Type => Get("type");

        /// <summary>The switch /url=: the URL of the backend.</summary>
        public static string Url => Get("url");

        /// <summary>The switch /user=: the logon user.</summary>
        public static string User => Get("user");

        /// <summary>The switch /client=: the client.</summary>
        public static string Client => Get("client");

        /// <summary>The switch /language=: the logon language.</summary>
        public static string Language => Get("language");

        /// <summary>The switch /connectionname=: the name of the landscape connection to open.</summary>
        public static string ConnectionName => Get("connectionname");

        /// <summary>The switch /connectionid=: the id of the landscape connection to open.</summary>
        public static string ConnectionId => Get("connectionid");

        /// <summary>The switch /trace=: the trace level, as a client trace level (e.g. NWBC_TRACE_LEVEL_TRACE) or a level name (e.g. Verbose).</summary>
        public static string Trace => Get("trace");

        /// <summary>The switch /optionaltrace=: the optional traces to switch on, e.g. http,sqlite.</summary>
        public static string OptionalTrace => Get("optionaltrace");

        /// <summary>The startup URL; null when the command line has none or it is not valid.</summary>
        public static SapNwbcUrl SapNwbcUrl
        {
            get
            {
                Get("url");
                string url = _startupUrl ?? Url;
                if (url == null || !url.StartsWith("sap-nwbc://", StringComparison.OrdinalIgnoreCase))
                    return null;
                try
                {
                    return new SapNwbcUrl(url);
                }
                catch (ArgumentException)
                {
                    return null;
                }
            }
        }

        private static string Get(string name)
        {
            if (_switches == null)
            {
                var switches = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string[] args = Environment.GetCommandLineArgs();
                for (int i = 1; i < args.Length; i++)
                {
                    string arg = args[i];
                    int idx = arg.IndexOf('=');
                    if (arg.StartsWith("/") && idx > 1)
                        switches[arg.Substring(1, idx - 1)] = arg.Substring(idx + 1);
                    else if (arg.StartsWith("sap-nwbc://", StringComparison.OrdinalIgnoreCase))
                        _startupUrl = arg;
                }
                _switches = switches;
            }
            return _switches.TryGetValue(name, out string value) ? value : null;
        }
    }
}
