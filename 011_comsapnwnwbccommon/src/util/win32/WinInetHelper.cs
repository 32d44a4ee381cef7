using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace com.sap.nw.nwbc.util.win32
{
    /// <summary>
    /// Access to the cookie store of WinInet, which the in-process Internet Explorer engine uses.
    /// </summary>
    public static class WinInetHelper
    {
        private const int INTERNET_COOKIE_HTTPONLY = 0x2000;

        /// <summary>
        /// Writes the cookie into WinInet's store for <paramref name="uri"/>; a cookie whose expiry
        /// has passed removes the stored one.
        /// </summary>
        public static void SetCookie(Uri uri, Cookie cookie)
        {
            StringBuilder data = new StringBuilder(cookie.Name + "=" + cookie.Value);
            if (cookie.Path.IsSet())
                data.Append("; path=").Append(cookie.Path);
            if (cookie.Domain.IsSet())
                data.Append("; domain=").Append(cookie.Domain);
            if (cookie.Expires != DateTime.MinValue)
                data.Append("; expires=").Append(cookie.Expires.ToUniversalTime().ToString("R"));
            if (cookie.Secure)
                data.Append("; secure");
            if (cookie.HttpOnly)
                data.Append("; httponly");
            InternetSetCookieEx(uri.AbsoluteUri, null, data.ToString(), cookie.HttpOnly ? INTERNET_COOKIE_HTTPONLY : 0, IntPtr.Zero);
        }

        [DllImport("wininet.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int InternetSetCookieEx(string url, string cookieName, string cookieData, int flags, IntPtr reserved);
    }
}
