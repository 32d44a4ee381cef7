using System;

namespace com.sap.nw.nwbc.remoting.implementation
{
    /// <summary>
    /// A startup URL of the form <c>sap-nwbc://&lt;backend URL&gt;</c>, where the backend URL is an absolute http or https
    /// URL. Its path tells the backend kind: <c>/irj/</c> a portal, <c>/flp</c> a launchpad, anything else an ABAP system.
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
        }

        /// <summary>
        /// The backend kind the URL names.
        /// </summary>
        public ConnectionType ConnectionType { get; }
    }
}
