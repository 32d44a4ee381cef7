using System;
using System.Net;

namespace com.sap.nw.nwbc.util.cookiestore
{
    /// <summary>
    /// A cookie received in an HTTP response.
    /// </summary>
    public class CookieData
    {
        public CookieData(Uri uri, Cookie cookie, string cookieHeader)
        {
            Uri = uri;
            Cookie = cookie;
            CookieHeader = cookieHeader;
        }

        /// <summary>
        /// The URL that set the cookie.
        /// </summary>
        public Uri Uri { get; }

        /// <summary>
        /// The cookie.
        /// </summary>
        public Cookie Cookie { get; }

        /// <summary>
        /// The Set-Cookie header value it came in.
        /// </summary>
        public string CookieHeader { get; }
    }
}
