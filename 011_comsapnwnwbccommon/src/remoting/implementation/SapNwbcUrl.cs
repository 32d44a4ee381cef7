using System;

namespace com.sap.nw.nwbc.remoting.implementation
{
    /// <summary>
    /// A startup URL of the form <c>sap-nwbc://&lt;backend URL&gt;</c>, where the backend URL is an absolute http or https
    /// URL. Its path tells the backend kind: <c>/irj/</c> a portal, <c>/flp</c> a launchpad, anything else an ABAP system.
    /// Its query may carry the logon values <c>sap-user</c>, <c>sap-language</c>, <c>sap-client</c> and a
    /// reentrance ticket <c>sap-mysapsso</c>.
    /// </summary>
    public class SapNwbcUrl
    {
        private const string Prefix = "sap-nwbc://";

        /// <summary>
        /// Parses <paramref name="url"/>; throws <see cref="ArgumentException"/> when it is not such a URL.
        /// </summary>
        public SapNwbcUrl(string url)
        {
            if (url == null || !url.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)
                || !Uri.TryCreate(url.Substring(Prefix.Length), UriKind.Absolute, out Uri backend)
                || (backend.Scheme != Uri.UriSchemeHttp && backend.Scheme != Uri.UriSchemeHttps))
            {
                throw new ArgumentException("Not a sap-nwbc URL: " + url, nameof(url));
            }
            string path = backend.AbsolutePath.ToLowerInvariant();
            ConnectionType = path.Contains("/irj/") ? ConnectionType.Portal : path.Contains("/flp") ? ConnectionType.Fiori : ConnectionType.Abap;
            foreach (string pair in backend.Query.TrimStart('?').Split('&'))
            {
                int idx = pair.IndexOf('=');
                if (idx <= 0)
                    continue;
                string value = Uri.UnescapeDataString(pair.Substring(idx + 1).Replace('+', ' '));
                switch (pair.Substring(0, idx))
                {
                    case "sap-user": User = value; break;
                    case "sap-language": Language = value; break;
                    case "sap-client": AbapClient = value; break;
                    case "sap-mysapsso": ReentranceTicket = value; break;
                }
            }
        }

        /// <summary>
        /// The backend kind the URL names.
        /// </summary>
        public ConnectionType ConnectionType { get; }

        /// <summary>The logon user; null when not given.</summary>
        public string User { get; }

        /// <summary>The logon language; null when not given.</summary>
        public string Language { get; }

        /// <summary>The client; null when not given.</summary>
        public string AbapClient { get; }

        /// <summary>The reentrance ticket to log on with; null when not given.</summary>
        public string ReentranceTicket { get; }
    }
}
