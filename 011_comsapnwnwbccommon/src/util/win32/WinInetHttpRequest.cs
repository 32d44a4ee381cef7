using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.util.win32
{
    /// <summary>
    /// An HTTP request sent through WinInet, so that it shares the session (connections, cache,
    /// cookies, logon) of the in-process Internet Explorer engine.
    /// </summary>
    public class WinInetHttpRequest
    {
        private const int INTERNET_OPEN_TYPE_PRECONFIG = 0;
        private const int INTERNET_SERVICE_HTTP = 3;
        private const int INTERNET_OPTION_CONNECT_TIMEOUT = 2;
        private const int INTERNET_OPTION_SEND_TIMEOUT = 5;
        private const int INTERNET_OPTION_RECEIVE_TIMEOUT = 6;
        private const uint INTERNET_FLAG_SECURE = 0x00800000;
        private const int FLAGS_ERROR_UI_FILTER_FOR_ERRORS = 0x01;

        private readonly Uri _uri;
        private readonly string _method;

        /// <summary>
        /// The window that WinInet's dialogs of these requests (certificate, logon) belong to.
        /// </summary>
        public static IntPtr ActiveWindowHandle { get; set; }

        public WinInetHttpRequest(Uri uri, string method)
        {
            _uri = uri;
            _method = method;
        }

        public List<Native.InetRequestFlags> Flags { get; } = new List<Native.InetRequestFlags>();

        /// <summary>
        /// Sends the request on a worker thread; with <paramref name="waitForResponse"/> it returns
        /// once the response or the failure is there. The timeout bounds connecting, sending and
        /// receiving each.
        /// </summary>
        public void Send(int timeoutMs, bool waitForResponse)
        {
            Task sending = Task.Run(() => SendRequest(timeoutMs));
            if (waitForResponse)
                sending.Wait();
        }

        private void SendRequest(int timeoutMs)
        {
            IntPtr session = InternetOpen(null, INTERNET_OPEN_TYPE_PRECONFIG, null, null, 0);
            IntPtr connection = IntPtr.Zero;
            IntPtr request = IntPtr.Zero;
            try
            {
                foreach (int option in new[] { INTERNET_OPTION_CONNECT_TIMEOUT, INTERNET_OPTION_SEND_TIMEOUT, INTERNET_OPTION_RECEIVE_TIMEOUT })
                    InternetSetOption(session, option, ref timeoutMs, sizeof(int));
                connection = InternetConnect(session, _uri.Host, (ushort)_uri.Port, null, null, INTERNET_SERVICE_HTTP, 0, IntPtr.Zero);
                uint flags = Flags.Aggregate(_uri.Scheme == Uri.UriSchemeHttps ? INTERNET_FLAG_SECURE : 0u, (all, flag) => all | (uint)flag);
                request = HttpOpenRequest(connection, _method, _uri.PathAndQuery, null, null, null, flags, IntPtr.Zero);
                if (!HttpSendRequest(request, null, 0, IntPtr.Zero, 0))
                {
                    int error = Marshal.GetLastWin32Error();
                    Log.Verbose("WinInet ", _method, " request to '", _uri, "' failed: error ", error);
                    InternetErrorDlg(ActiveWindowHandle, request, error, FLAGS_ERROR_UI_FILTER_FOR_ERRORS, IntPtr.Zero);
                }
            }
            finally
            {
                foreach (IntPtr handle in new[] { request, connection, session })
                    if (handle != IntPtr.Zero)
                        InternetCloseHandle(handle);
            }
        }

        [DllImport("wininet.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr InternetOpen(string agent, int accessType, string proxy, string proxyBypass, int flags);

        [DllImport("wininet.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr handle, int option, ref int value, int length);

        [DllImport("wininet.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr InternetConnect(IntPtr session, string serverName, ushort serverPort, string userName, string password, int service, int flags, IntPtr context);

        [DllImport("wininet.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr HttpOpenRequest(IntPtr connection, string verb, string objectName, string version, string referrer, string[] acceptTypes, uint flags, IntPtr context);

        [DllImport("wininet.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool HttpSendRequest(IntPtr request, string headers, int headersLength, IntPtr optional, int optionalLength);

        [DllImport("wininet.dll")]
        private static extern int InternetErrorDlg(IntPtr hwnd, IntPtr request, int error, int flags, IntPtr data);

        [DllImport("wininet.dll")]
        private static extern bool InternetCloseHandle(IntPtr handle);
    }
}
