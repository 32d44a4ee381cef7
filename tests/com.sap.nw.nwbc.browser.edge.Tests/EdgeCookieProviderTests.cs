/*
 * Checks the shared EdgeCookieProvider instance. Each cookie added from the engine is copied into
 * the client's internal cookie store. Cookies without an expiry are also kept in SessionCookies
 * until OnCookiesCollected starts a new reading. Because the instance is shared, each test begins
 * from a state it sets itself.
 */
using System;
using System.Linq;
using System.Net;
using com.sap.nw.nwbc.util.cookiestore;
using Xunit;

namespace com.sap.nw.nwbc.browser.edge.Tests
{
    /// <summary>
    /// The cookies read from the engine's store: what the client's own store gets and which
    /// session cookies are kept for the engine.
    /// </summary>
    public class EdgeCookieProviderTests
    {
        [Fact]
        public void EngineCookiesGoToTheClientsStoreAndSessionCookiesAreKept()
        {
            EdgeCookieProvider provider = EdgeCookieProvider.Instance;
            // Starting a new reading first drops session cookies left on the shared instance by
            // earlier tests.
            provider.OnCookiesCollected();
            Cookie session = new Cookie("SAP_SESSIONID", "s1", "/sap", ".erp.example") { Secure = true, HttpOnly = true };
            Cookie persistent = new Cookie("sap-usercontext", "u1", "/", "erp.example") { Expires = DateTime.Now.AddDays(1) };

            provider.AddCookie(session, true);
            provider.AddCookie(persistent, true);

            // Only the cookie without Expires is kept as a session cookie.
            Assert.Equal(new[] { session }, provider.SessionCookies.Values);
            ICookieStore store = CookieHandler.Instance.GetInternalCookieStore();
            Assert.Equal("s1", store.GetNamedCookiesForUrl(new Uri("https://app.erp.example/sap/bc"), "SAP_SESSIONID").Single().Value);
            // The session cookie is Secure, so the store returns it for the https request under
            // its domain and path but not for http. The persistent cookie comes back for a plain
            // http request to its host.
            Assert.Empty(store.GetNamedCookiesForUrl(new Uri("http://app.erp.example/sap/bc"), "SAP_SESSIONID"));
            Assert.Equal("u1", store.GetNamedCookiesForUrl(new Uri("http://erp.example/"), "sap-usercontext").Single().Value);
        }

        [Fact]
        public void ANewReadingDropsTheSessionCookiesReadBefore()
        {
            EdgeCookieProvider provider = EdgeCookieProvider.Instance;
            provider.AddCookie(new Cookie("MYSAPSSO2", "t", "/", "sso.example"), false);

            // A new reading empties SessionCookies, even of a cookie added just before.
            provider.OnCookiesCollected();

            Assert.Empty(provider.SessionCookies);
        }
    }
}
