using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.win32;

namespace com.sap.nw.nwbc.util.cookiestore
{
    /// <summary>
    /// A cookie jar kept in memory, with the matching rules of <see cref="CookieContainer"/>.
    /// </summary>
    public class CookieStore : ICookieStore
    {
        private readonly CookieContainer _container = new CookieContainer();

        /// <summary>
        /// Creates the store with the id <paramref name="id"/>.
        /// </summary>
        public CookieStore(string id)
        {
            ID = id;
        }

        public string ID { get; }

        /// <summary>
        /// True when <paramref name="host"/> is <paramref name="domain"/> (a leading '.' left out) or one of its
        /// subdomains; case-insensitive.
        /// </summary>
        public static bool IsEqualOrSubDomain(string domain, string host)
        {
            domain = domain.TrimStart('.');
            return host.Equals(domain, StringComparison.OrdinalIgnoreCase) || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);
        }

        public List<Cookie> GetPrefixCookiesForUrl(Uri uri, string prefix)
        {
            return Cookies(uri).Where(c => c.Name.StartsWith(prefix, StringComparison.Ordinal)).ToList();
        }

        public IEnumerable<Cookie> GetNamedCookiesForUrl(Uri uri, string name)
        {
            return Cookies(uri).Where(c => c.Name == name).ToList();
        }

        /// <summary>
        /// Reads the cookies of the Windows Internet cookie store for <paramref name="uri"/> (on a worker thread)
        /// and returns those that this store lacks or holds with another value.
        /// </summary>
        public Task<List<Cookie>> GetMissingOrChangedNativeCookiesForUrl(Uri uri)
        {
            return Task.Run(() =>
            {
                List<Cookie> present = Cookies(uri);
                List<Cookie> result = new List<Cookie>();
                foreach (string pair in Native.GetInternetCookies(uri.AbsoluteUri).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = pair.IndexOf('=');
                    Cookie cookie = new Cookie(eq < 0 ? pair.Trim() : pair.Substring(0, eq).Trim(), eq < 0 ? "" : pair.Substring(eq + 1).Trim(), "/", uri.Host);
                    if (!present.Any(c => c.Name == cookie.Name && c.Value == cookie.Value))
                        result.Add(cookie);
                }
                return result;
            });
        }

        public CookieContainer GetCookiesForUrlAsContainer(Uri uri)
        {
            CookieContainer container = new CookieContainer();
            foreach (Cookie cookie in Cookies(uri))
                container.Add(uri, new Cookie(cookie.Name, cookie.Value, cookie.Path, cookie.Domain) { Secure = cookie.Secure, HttpOnly = cookie.HttpOnly, Expires = cookie.Expires });
            return container;
        }

        /// <summary>
        /// A cookie replaces the stored one of the same name, path and domain; <paramref name="replace"/> is
        /// accepted for the callers and does not change this.
        /// </summary>
        public void Add(Uri uri, Cookie cookie, string cookieHeader, bool replace)
        {
            try
            {
                if (cookie != null)
                    _container.Add(uri, cookie);
                else if (cookieHeader.IsSet())
                    _container.SetCookies(uri, cookieHeader);
            }
            catch (CookieException ex)
            {
                Log.Warn(ex, "Cookie for " + uri + " not stored");
            }
        }

        /// <summary>
        /// Expires every cookie that would be sent to <paramref name="uri"/>.
        /// </summary>
        public void Invalidate(Uri uri)
        {
            // the container hands out its own cookie objects, so expiring them removes them from it
            foreach (Cookie cookie in Cookies(uri))
                cookie.Expired = true;
        }

        private List<Cookie> Cookies(Uri uri)
        {
            return _container.GetCookies(uri).Cast<Cookie>().ToList();
        }
    }
}
