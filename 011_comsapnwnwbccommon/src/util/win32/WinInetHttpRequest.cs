/*
 * Runs one HTTP exchange through WinInet and parses what comes back. A request collects its URI,
 * verb, flags, headers and body, and Send or SendAsync runs SendRequest on a worker thread.
 * SendRequest opens a session, a connection and a request handle in that order, sends the body,
 * and either returns null or hands the still open request handle to ReadResponse. ReadResponse
 * fills a WinInetHttpResponse, whose AddRawHeaders turns the raw header block into a status code
 * and a header dictionary. A failed send shows WinInet's error dialog and throws only when the
 * response was to be read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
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
        private const int HTTP_QUERY_RAW_HEADERS_CRLF = 22;

        private readonly Uri _uri;
        private readonly string _method;

        /// <summary>
        /// The window that WinInet's dialogs of these requests (certificate, logon) belong to.
        /// </summary>
        public static IntPtr ActiveWindowHandle { get; set; }

        /// <summary>
        /// The URI supplies the host, port, scheme and path with query; the method is passed
        /// unchanged as the verb to HttpOpenRequest.
        /// </summary>
        public WinInetHttpRequest(Uri uri, string method)
        {
            _uri = uri;
            _method = method;
        }

        /// <summary>
        /// The flags are ORed together with the secure flag for https when the request is opened.
        /// </summary>
        public List<Native.InetRequestFlags> Flags { get; } = new List<Native.InetRequestFlags>();

        /// <summary>The request headers by name.</summary>
        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();

        /// <summary>The request body, or null.</summary>
        public byte[] PostBody { get; set; }

        /// <summary>
        /// Sends the request on a worker thread; with <paramref name="waitForResponse"/> it returns
        /// once the response or the failure is there. The timeout bounds connecting, sending and
        /// receiving each.
        /// </summary>
        public void Send(int timeoutMs, bool waitForResponse)
        {
            // With readResponse false, SendRequest never reads the response and returns null even
            // after a failed send, so without waiting nothing reaches the caller.
            Task sending = Task.Run(() => SendRequest(timeoutMs, false));
            if (waitForResponse)
                sending.Wait();
        }

        /// <summary>
        /// Sends the request on a worker thread and reads the whole response, with WinInet's own
        /// timeouts; a request that cannot be sent fails with its WinInet error.
        /// </summary>
        public Task<WinInetHttpResponse> SendAsync()
        {
            // A timeout of 0 makes SendRequest skip InternetSetOption, so WinInet's default
            // timeouts apply.
            return Task.Run(() => SendRequest(0, true));
        }

        private WinInetHttpResponse SendRequest(int timeoutMs, bool readResponse)
        {
            // Each call opens its own session with the system's preconfigured proxy settings; the
            // connection and request are opened beneath it.
            IntPtr session = InternetOpen(null, INTERNET_OPEN_TYPE_PRECONFIG, null, null, 0);
            IntPtr connection = IntPtr.Zero;
            IntPtr request = IntPtr.Zero;
            try
            {
                // Only a positive timeout is set, and the same value goes to all three options on
                // the session handle the connection and request come from.
                if (timeoutMs > 0)
                {
                    foreach (int option in new[] { INTERNET_OPTION_CONNECT_TIMEOUT, INTERNET_OPTION_SEND_TIMEOUT, INTERNET_OPTION_RECEIVE_TIMEOUT })
                        InternetSetOption(session, option, ref timeoutMs, sizeof(int));
                }
                connection = InternetConnect(session, _uri.Host, (ushort)_uri.Port, null, null, INTERNET_SERVICE_HTTP, 0, IntPtr.Zero);
                // Example: an https URI with Flags holding KEEP_CONNECTION gives 0x00800000 |
                // 0x00400000 = 0x00C00000; plain http with no flags gives 0.
                uint flags = Flags.Aggregate(_uri.Scheme == Uri.UriSchemeHttps ? INTERNET_FLAG_SECURE : 0u, (all, flag) => all | (uint)flag);
                request = HttpOpenRequest(connection, _method, _uri.PathAndQuery, null, null, null, flags, IntPtr.Zero);
                // Each header becomes "Name: value\r\n"; with no headers the string is "" and its
                // length 0.
                string headers = string.Concat(Headers.Select(h => h.Key + ": " + h.Value + "\r\n"));
                // A null body becomes an empty array so pinning and the length of 0 still work;
                // pinning keeps the array from moving during the native call, and the handle is
                // freed whether or not the send succeeds.
                byte[] body = PostBody ?? new byte[0];
                GCHandle pinned = GCHandle.Alloc(body, GCHandleType.Pinned);
                bool sent;
                try
                {
                    sent = HttpSendRequest(request, headers, headers.Length, pinned.AddrOfPinnedObject(), body.Length);
                }
                finally
                {
                    pinned.Free();
                }
                if (!sent)
                {
                    // The code is read before logging or the dialog, since their own native calls
                    // could replace the saved error.
                    int error = Marshal.GetLastWin32Error();
                    Log.Verbose("WinInet ", _method, " request to '", _uri, "' failed: error ", error);
                    // The dialog's result is ignored, so the request is not resent after the user
                    // answers it.
                    InternetErrorDlg(ActiveWindowHandle, request, error, FLAGS_ERROR_UI_FILTER_FOR_ERRORS, IntPtr.Zero);
                    // SendAsync callers see the Win32Exception through the faulted task; Send only
                    // gets null.
                    if (readResponse)
                        throw new Win32Exception(error);
                    return null;
                }
                // The response must be read here, while the request handle is still open, before
                // the finally block closes it.
                return readResponse ? ReadResponse(request) : null;
            }
            finally
            {
                // Handles close in reverse order of opening; a handle still zero because an
                // earlier step threw is skipped.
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

        /// <summary>
        /// The status, headers and body of a sent request.
        /// </summary>
        private static WinInetHttpResponse ReadResponse(IntPtr request)
        {
            WinInetHttpResponse response = new WinInetHttpResponse();
            int size = 0;
            int index = 0;
            // This first call has no buffer, so it fails and only sets size to the number of bytes
            // needed; its result is ignored.
            HttpQueryInfo(request, HTTP_QUERY_RAW_HEADERS_CRLF, IntPtr.Zero, ref size, ref index);
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                // The index is reset so the second call asks for the same header block from the
                // start.
                index = 0;
                if (!HttpQueryInfo(request, HTTP_QUERY_RAW_HEADERS_CRLF, buffer, ref size, ref index))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                // The size is in bytes of UTF-16 text, so 200 bytes become 100 characters.
                response.AddRawHeaders(Marshal.PtrToStringUni(buffer, size / 2));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }

            // The body is copied in 8 KB pieces until a read returns false or zero bytes, then the
            // stream is rewound so callers read from the start.
            byte[] chunk = new byte[8192];
            while (InternetReadFile(request, chunk, chunk.Length, out int read) && read > 0)
                response.ContentStream.Write(chunk, 0, read);
            response.ContentStream.Position = 0;
            return response;
        }

        [DllImport("wininet.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool HttpQueryInfo(IntPtr request, int infoLevel, IntPtr buffer, ref int bufferLength, ref int index);

        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetReadFile(IntPtr file, byte[] buffer, int numberOfBytesToRead, out int numberOfBytesRead);

        [DllImport("wininet.dll")]
        private static extern int InternetErrorDlg(IntPtr hwnd, IntPtr request, int error, int flags, IntPtr data);

        [DllImport("wininet.dll")]
        private static extern bool InternetCloseHandle(IntPtr handle);
    }

    /// <summary>
    /// The response of a <see cref="WinInetHttpRequest"/>.
    /// </summary>
    public class WinInetHttpResponse
    {
        /// <summary>
        /// Stays 0 when the status line has no numeric second word.
        /// </summary>
        public HttpStatusCode StatusCode { get; private set; }

        /// <summary>
        /// The headers by name (any case); the values of a repeated header are joined by "\n".
        /// "Status" holds the status line (e.g. "HTTP/1.1 200 OK").
        /// </summary>
        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Stream ContentStream { get; } = new MemoryStream();

        /// <summary>
        /// Takes the status line and the "Name: value" lines of a CR LF separated header block.
        /// </summary>
        internal void AddRawHeaders(string rawHeaders)
        {
            // Removing empty entries drops the blank line that ends the header block.
            string[] lines = rawHeaders.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0)
                return;
            Headers["Status"] = lines[0];
            // Example: "HTTP/1.1 404 Not Found" splits into four words, and "404" gives
            // HttpStatusCode.NotFound.
            string[] status = lines[0].Split(' ');
            if (status.Length > 1 && int.TryParse(status[1], out int code))
                StatusCode = (HttpStatusCode)code;
            foreach (string line in lines.Skip(1))
            {
                int colon = line.IndexOf(':');
                // Lines without a colon, or with nothing before it, are skipped; splitting at the
                // first colon keeps any colons inside the value.
                if (colon <= 0)
                    continue;
                string name = line.Substring(0, colon).Trim();
                string value = line.Substring(colon + 1).Trim();
                // Example: "Set-Cookie: a=1" and then "set-cookie: b=2" end as one entry
                // "a=1\nb=2" under the first name's spelling.
                Headers[name] = Headers.TryGetValue(name, out string earlier) ? earlier + "\n" + value : value;
            }
        }
    }
}
