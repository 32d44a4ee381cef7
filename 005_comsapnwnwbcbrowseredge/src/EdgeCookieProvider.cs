using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.cookiestore;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;
using Microsoft.Web.WebView2.Core;

namespace com.sap.nw.nwbc.browser.edge
{
    /// <summary>
    /// The cookies of the engine's cookie store, which all Edge controls of the process share:
    /// it hands them to the client's own cookie store, so that the client's requests carry the
    /// sessions the pages opened, and keeps the session cookies, which the engine loses with its
    /// last control and gets back on the next navigation.
    /// </summary>
    public class EdgeCookieProvider
    {
        private readonly object _lock = new object();
        private bool _initialized;

        public static EdgeCookieProvider Instance { get; } = new EdgeCookieProvider();

        /// <summary>The session cookies (no expiry) read last, by name, domain and path.</summary>
        public Dictionary<string, Cookie> SessionCookies { get; } = new Dictionary<string, Cookie>();

        /// <summary>Reads the engine's cookies at the first navigation.</summary>
        public void Initialize()
        {
            if (_initialized)
                return;
            _initialized = true;
            EdgeBrowserCtrl.InternalUpdateCookiesAsync(true);
        }

        public Task UpdateCookiesAsync()
        {
            return EdgeBrowserCtrl.InternalUpdateCookiesAsync();
        }

        /// <summary>Reads the engine's cookies again after a page of a server has loaded.</summary>
        public void OnNavigated()
        {
            EdgeBrowserCtrl.InternalUpdateCookiesAsync();
        }

        /// <summary>A new reading of the engine's store begins: the session cookies read before are dropped.</summary>
        public void OnCookiesCollected()
        {
            lock (_lock)
                SessionCookies.Clear();
        }

        /// <summary>
        /// A cookie of the engine's store: a session cookie is kept, and every cookie goes into
        /// the client's store for its domain and path (replacing the stored one unless
        /// <paramref name="initializing"/>).
        /// </summary>
        public void AddCookie(Cookie cookie, bool initializing)
        {
            if (cookie.Expires == DateTime.MinValue)
            {
                lock (_lock)
                    SessionCookies[cookie.Name + ";" + cookie.Domain + ";" + cookie.Path] = cookie;
            }
            CookieHandler.Instance.GetInternalCookieStore().Add(GetCookieUri(cookie), cookie, null, !initializing);
        }

        /// <summary>
        /// Deletes the session cookies from the engine's store (through the first open control)
        /// and forgets them.
        /// </summary>
        public Task ClearSessionCookiesAsync()
        {
            TaskCompletionSource<bool> cleared = new TaskCompletionSource<bool>();
            EdgeBrowserCtrl.RunOrBeginRun(() =>
            {
                try
                {
                    CoreWebView2CookieManager cookieManager = EdgeBrowserCtrl.OpenEdgeInstances
                        .Select(ctrl => (ctrl.ActiveX as CoreWebView2)?.CookieManager)
                        .FirstOrDefault(manager => manager != null);
                    lock (_lock)
                    {
                        if (cookieManager != null)
                        {
                            foreach (Cookie cookie in SessionCookies.Values)
                                cookieManager.DeleteCookie(cookieManager.CreateCookieWithSystemNetCookie(cookie));
                        }
                        SessionCookies.Clear();
                    }
                }
                catch (Exception ex)
                {
                    Log<Ambits.Browser>.LogException(ex, "Clearing the Edge session cookies");
                }
                cleared.SetResult(true);
            });
            return cleared.Task;
        }

        /// <summary>
        /// The address a cookie belongs to: its domain (without a leading dot) and path, https for
        /// a secure cookie.
        /// </summary>
        private static Uri GetCookieUri(Cookie cookie)
        {
            return new Uri((cookie.Secure ? "https://" : "http://") + cookie.Domain.TrimStart('.') + (cookie.Path.IsSet() ? cookie.Path : "/"));
        }
    }
}
