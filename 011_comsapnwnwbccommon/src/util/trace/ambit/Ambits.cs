namespace com.sap.nw.nwbc.util.trace.ambit
{
    /// <summary>
    /// Marker types naming the components that trace through <see cref="Log{TAmbit}"/>.
    /// </summary>
    public static class Ambits
    {
        /// <summary>The trace level from which extra detail (e.g. the console messages of pages) is traced.</summary>
        public const System.Diagnostics.TraceLevel AdditionalHighDetail = System.Diagnostics.TraceLevel.Verbose;

        /// <summary>The process agent and its client library.</summary>
        public sealed class ProcessAgent
        {
        }

        /// <summary>The connection runtime.</summary>
        public sealed class Runtime
        {
        }

        /// <summary>The HTTP side of the connection runtime (logon, tickets, single sign-on).</summary>
        public sealed class HttpRuntime
        {
        }

        /// <summary>The browser controls.</summary>
        public sealed class Browser
        {
        }

        /// <summary>The window.external objects handed to hosted pages.</summary>
        public sealed class WindowExternal
        {
        }
    }
}
