namespace com.sap.nw.nwbc.util.cookiestore
{
    /// <summary>
    /// Gives the cookie stores of the client.
    /// </summary>
    public class CookieHandler
    {
        private readonly CookieStore _internalStore = new CookieStore();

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
        /// Starts the process-wide interception of the in-process browser's HTTP traffic.
        /// </summary>
        public void StartHttpInterception()
        {
            browser_com.implementation.cookies.HttpInterceptor.Instance.Start();
        }
    }
}
