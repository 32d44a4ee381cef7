using System.Threading.Tasks;

namespace com.sap.nw.nwbc.util.cookiestore
{
    /// <summary>
    /// A browser control that reads and clears the cookie store of its engine.
    /// </summary>
    public interface ICookieProvider
    {
        /// <summary>
        /// Takes the cookies of the engine's store into the client's internal store.
        /// </summary>
        Task UpdateCookiesAsync();

        /// <summary>
        /// Removes the session cookies from the engine's store.
        /// </summary>
        Task ClearSessionCookiesAsync();
    }
}
