namespace com.sap.nw.nwbc.model.security
{
    /// <summary>
    /// An entry of the URL whitelist a backend sends with its system info: the URLs with this protocol, host, port
    /// and path prefix are trusted. An unset part matches anything; <c>*</c> in host or path matches any text.
    /// </summary>
    public class WhiteList
    {
        /// <summary>The protocol, e.g. https.</summary>
        public string Protocol { get; set; }

        /// <summary>The host, e.g. *.example.com.</summary>
        public string Host { get; set; }

        /// <summary>The port.</summary>
        public string Port { get; set; }

        /// <summary>The path prefix, e.g. /sap/bc/.</summary>
        public string Path { get; set; }

        /// <summary>
        /// Returns the entry as a URL.
        /// </summary>
        public override string ToString()
        {
            return (Protocol ?? "*") + "://" + (Host ?? "*") + (string.IsNullOrEmpty(Port) ? "" : ":" + Port) + Path;
        }
    }
}
