namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// The services the host program registers for the runtime at its start.
    /// </summary>
    public static class RuntimeServices
    {
        /// <summary>The connections.</summary>
        public static IConnections Connections { get; set; }

        /// <summary>The user interface.</summary>
        public static IUiCallbacks UiCallbacks { get; set; }

        /// <summary>The content shown.</summary>
        public static IRuntimeContent RuntimeContent { get; set; }

        /// <summary>The node lookup over all connections.</summary>
        public static INodeService Nodes { get; set; }

        /// <summary>The running launchpad.</summary>
        public static IFiori Fiori { get; set; }

        /// <summary>The events between sessions.</summary>
        public static ISessionContextEvents SessionCtxEvents { get; set; }

        /// <summary>The search providers.</summary>
        public static ISearchProviders SearchProviders { get; set; }

        /// <summary>
        /// The assistant window.
        /// </summary>
        public static class Joule
        {
            /// <summary>The address the assistant's web client pings, which the browser control answers itself; null when not set.</summary>
            public static string WebClientBridgeUrl { get; set; }
        }
    }
}
