using System;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.util.cookiestore;

namespace com.sap.nw.nwbc.util
{
    /// <summary>
    /// Helpers around connections.
    /// </summary>
    public static class BcUtility
    {
        /// <summary>
        /// Expires the cookies of the internal cookie store that would be sent to the URL of
        /// <paramref name="connection"/>.
        /// </summary>
        public static void InvalidateAllCookies(Connection connection)
        {
            if (connection != null && Uri.TryCreate(connection.Url, UriKind.Absolute, out Uri uri))
                ((CookieStore)CookieHandler.Instance.GetInternalCookieStore()).Invalidate(uri);
        }
    }
}
