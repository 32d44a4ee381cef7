using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace com.sap.nw.nwbc.util.cookiestore
{
    /// <summary>
    /// Gives the cookie stores of the client.
    /// </summary>
    public class CookieHandler
    {
        private readonly CookieStore _internalStore = new CookieStore("internal");

        /// <summary>
        /// The single instance.
        /// </summary>
        public static CookieHandler Instance { get; } = new CookieHandler();

        /// <summary>
        /// The store of the cookies that the client's own HTTP requests send and receive.
        /// </summary>
        public ICookieStore GetInternalCookieStore()
        {
            return _internalStore;
        }

        /// <summary>
        /// Stores the cookies that a response from <paramref name="url"/> set (<paramref name="cookieHeaders"/>:
        /// its Set-Cookie header values, one per line) in the store with the id <paramref name="storeId"/>, e.g.
        /// when a browser engine in another process received them.
        /// </summary>
        public void OnExternalResponse(string storeId, string url, string cookieHeaders)
        {
            if (storeId != _internalStore.ID || !cookieHeaders.IsSet() || !Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
                return;
            foreach (string header in cookieHeaders.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                _internalStore.Add(uri, null, header, true);
        }

        /// <summary>
        /// The cookies of the internal store for <paramref name="uri"/> that <paramref name="presentCookies"/> lacks
        /// (by name) or holds with another value.
        /// </summary>
        public List<Cookie> GetMissingOrChangedCookiesForUrl(Uri uri, List<Cookie> presentCookies)
        {
            return _internalStore.GetCookiesForUrlAsContainer(uri).GetCookies(uri).Cast<Cookie>()
                .Where(c => presentCookies == null || !presentCookies.Any(p => p.Name == c.Name && p.Value == c.Value)).ToList();
        }

        /// <summary>
        /// Starts the process-wide interception of the in-process browser's HTTP traffic.
        /// </summary>
        public void StartHttpInterception()
        {
            browser_com.implementation.cookies.HttpInterceptor.Instance.Start();
        }
    }
}
