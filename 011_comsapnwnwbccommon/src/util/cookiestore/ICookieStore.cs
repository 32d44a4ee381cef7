using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace com.sap.nw.nwbc.util.cookiestore
{
    /// <summary>
    /// A cookie jar of the client.
    /// </summary>
    public interface ICookieStore
    {
        /// <summary>
        /// The id of the store, by which <see cref="CookieHandler.OnExternalResponse"/> names it.
        /// </summary>
        string ID { get; }

        /// <summary>
        /// The cookies sent to <paramref name="uri"/> whose name starts with <paramref name="prefix"/>.
        /// </summary>
        List<Cookie> GetPrefixCookiesForUrl(Uri uri, string prefix);

        /// <summary>
        /// The cookies sent to <paramref name="uri"/> named <paramref name="name"/>.
        /// </summary>
        IEnumerable<Cookie> GetNamedCookiesForUrl(Uri uri, string name);

        /// <summary>
        /// The cookies that the operating system's web cookie store holds for <paramref name="uri"/> and that this
        /// store lacks or holds with another value.
        /// </summary>
        Task<List<Cookie>> GetMissingOrChangedNativeCookiesForUrl(Uri uri);

        /// <summary>
        /// A new container with copies of the cookies sent to <paramref name="uri"/>.
        /// </summary>
        CookieContainer GetCookiesForUrlAsContainer(Uri uri);

        /// <summary>
        /// Stores a cookie received from <paramref name="uri"/>: <paramref name="cookie"/>, or when it is null the
        /// cookies of the Set-Cookie header value <paramref name="cookieHeader"/>.
        /// </summary>
        void Add(Uri uri, Cookie cookie, string cookieHeader, bool replace);
    }
}
