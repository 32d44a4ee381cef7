using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.util.cookiestore;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.util
{
    /// <summary>
    /// HTTP requests of the client to its servers. Each request sends the cookies of the internal cookie store
    /// for its URL; the cookies a response sets are handed back in <see cref="ResponseData.Cookies"/>.
    /// </summary>
    public static class WebUtil
    {
        /// <summary>
        /// The answer of a request, read completely.
        /// </summary>
        public class ResponseData : IDisposable
        {
            private readonly byte[] _content;

            internal ResponseData(HttpStatusCode statusCode, bool isSuccessful, byte[] content, Encoding encoding, IEnumerable<CookieData> cookies)
            {
                StatusCode = statusCode;
                IsSuccessful = isSuccessful;
                _content = content;
                ContentString = encoding.GetString(content);
                Cookies = cookies;
            }

            /// <summary>
            /// The HTTP status.
            /// </summary>
            public HttpStatusCode StatusCode { get; }

            /// <summary>
            /// True for a 2xx status (and, where HTML answers are handled, a body that is no HTML page).
            /// </summary>
            public bool IsSuccessful { get; }

            /// <summary>
            /// The body as text, in the charset the server named (UTF-8 when it named none).
            /// </summary>
            public string ContentString { get; }

            /// <summary>
            /// The length of the body in bytes.
            /// </summary>
            public long ContentLength => _content.Length;

            /// <summary>
            /// The cookies set by the response.
            /// </summary>
            public IEnumerable<CookieData> Cookies { get; }

            /// <summary>
            /// The body as a read-only stream at its start; with <paramref name="copy"/> the stream holds its own
            /// copy of the bytes.
            /// </summary>
            public Stream GetContentStream(bool copy)
            {
                return new MemoryStream(copy ? (byte[])_content.Clone() : _content, false);
            }

            public void Dispose()
            {
            }
        }

        /// <summary>
        /// The outcome of one <see cref="Ping"/>.
        /// </summary>
        public class PingResult
        {
            /// <summary>
            /// True when a service answered at the URL: any status below 500 but 404 (a demand to log on counts,
            /// the ping carries no logon).
            /// </summary>
            public bool Ok { get; set; }

            /// <summary>
            /// The priority given with the ping (lower = preferred).
            /// </summary>
            public int Prio { get; set; }

            /// <summary>
            /// The pinged URL.
            /// </summary>
            public string Url { get; set; }
        }

        /// <summary>
        /// Sends a request and reads its answer. A status other than 2xx gives an unsuccessful answer; a request
        /// that gets no answer throws (an <see cref="HttpRequestException"/> wrapping the <see cref="WebException"/>).
        /// </summary>
        /// <param name="url">The absolute URL.</param>
        /// <param name="connection">The connection the request belongs to (traced).</param>
        /// <param name="method">The HTTP method; a GET may carry a body.</param>
        /// <param name="allowAutoRedirect">Follow redirects.</param>
        /// <param name="body">The request body: sent as text/xml when it starts with '&lt;', else as a form; none when null.</param>
        /// <param name="p6">Accepted for the callers; no behaviour is known for it.</param>
        /// <param name="timeout">Time limit in milliseconds; 0 = the client's default.</param>
        /// <param name="useDefaultCookieSettingsAndDnsCredentials">Authenticate with the credentials of the logged-on user.</param>
        /// <param name="supportMultiAuth">Accepted for the callers; no behaviour is known for it.</param>
        /// <param name="useHeaderAuth">Accepted for the callers; no behaviour is known for it.</param>
        /// <param name="p11">Accepted for the callers; no behaviour is known for it.</param>
        /// <param name="ct">Cancels the request.</param>
        /// <param name="p13">Accepted for the callers; no behaviour is known for it.</param>
        /// <param name="handleHtmlResponses">An HTML page (e.g. a logon page) counts as an unsuccessful answer.</param>
        public static async Task<ResponseData> SendHttpRequestAsync(string url, Connection connection, string method, bool allowAutoRedirect,
            string body = null, bool p6 = false, int timeout = 0, bool useDefaultCookieSettingsAndDnsCredentials = false,
            bool supportMultiAuth = false, bool useHeaderAuth = false, bool p11 = false, CancellationToken? ct = null,
            bool? p13 = null, bool handleHtmlResponses = false)
        {
            using (new Footprint(method, " ", url, " connection=", connection))
            {
                Uri uri = new Uri(url);
                HttpClientHandler handler = new HttpClientHandler
                {
                    CookieContainer = CookieHandler.Instance.GetInternalCookieStore().GetCookiesForUrlAsContainer(uri),
                    UseCookies = true,
                    AllowAutoRedirect = allowAutoRedirect,
                    UseDefaultCredentials = useDefaultCookieSettingsAndDnsCredentials,
                };
                using (HttpClient client = new HttpClient(handler))
                using (HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), uri))
                {
                    if (timeout > 0)
                        client.Timeout = TimeSpan.FromMilliseconds(timeout);
                    string acceptLanguage = GetAcceptLanguage();
                    if (acceptLanguage.IsSet())
                        request.Headers.TryAddWithoutValidation("Accept-Language", acceptLanguage);
                    if (body != null)
                        request.Content = new StringContent(body, Encoding.UTF8, body.TrimStart().StartsWith("<") ? "text/xml" : "application/x-www-form-urlencoded");
                    string sentCookies = handler.CookieContainer.GetCookieHeader(uri);
                    using (HttpResponseMessage response = await client.SendAsync(request, ct ?? CancellationToken.None).ConfigureAwait(false))
                    {
                        byte[] content = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        string charset = response.Content.Headers.ContentType?.CharSet?.Trim('"');
                        Encoding encoding = charset.IsSet() ? Encoding.GetEncoding(charset) : Encoding.UTF8;
                        bool isHtml = response.Content.Headers.ContentType?.MediaType == "text/html";
                        Uri responseUri = response.RequestMessage?.RequestUri ?? uri;
                        List<CookieData> cookies = new List<CookieData>();
                        if (response.Headers.TryGetValues("Set-Cookie", out IEnumerable<string> headers))
                        {
                            foreach (string header in headers)
                            {
                                CookieContainer parsed = new CookieContainer();
                                parsed.SetCookies(responseUri, header);
                                cookies.AddRange(parsed.GetCookies(responseUri).Cast<Cookie>().Select(c => new CookieData(responseUri, c, header)));
                            }
                        }
                        Log.Verbose("HTTP ", (int)response.StatusCode, " ", method, " ", url, ", ", content.Length, " bytes");
                        // the request body is left out: a logon form carries the password
                        if (NwbcConfiguration.Instance?.GetSingleProperty(CfgEnums.HTTP_TRACE_ENABLED).Value is true)
                            Log.Verbose("HTTP trace of ", method, " ", url, "\n---Request Headers---\n", request.Headers, request.Content?.Headers,
                                "Cookie: ", sentCookies, "\n---Response Headers---\n", response.Headers, response.Content.Headers, "---Response Body---\n", encoding.GetString(content));
                        return new ResponseData(response.StatusCode, response.IsSuccessStatusCode && !(handleHtmlResponses && isHtml), content, encoding, cookies);
                    }
                }
            }
        }

        /// <summary>
        /// Sends a GET to <paramref name="url"/> with <paramref name="client"/>; a failure gives a result that is
        /// not Ok. <paramref name="cleanBase"/> (the server part of the URL) is traced.
        /// </summary>
        public static async Task<PingResult> Ping(HttpClient client, string cleanBase, string url, int prio)
        {
            PingResult result = new PingResult { Prio = prio, Url = url };
            try
            {
                using (HttpResponseMessage response = await client.GetAsync(url).ConfigureAwait(false))
                    result.Ok = response.StatusCode != HttpStatusCode.NotFound && (int)response.StatusCode < 500;
            }
            catch (Exception ex)
            {
                Log.Verbose("Ping of ", url, " on ", cleanBase, " failed: ", ex.Message);
            }
            Log.Verbose("Ping of ", url, " prio ", prio, ": ", result.Ok ? "ok" : "failed");
            return result;
        }

        /// <summary>
        /// True when <paramref name="xml"/> is a well-formed XML document (DTDs are ignored).
        /// </summary>
        public static bool IsValidXml(string xml)
        {
            if (!xml.IsSet())
                return false;
            try
            {
                using (XmlReader reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
                {
                    while (reader.Read())
                    {
                    }
                }
                return true;
            }
            catch (XmlException)
            {
                return false;
            }
        }

        /// <summary>
        /// True when the body of <paramref name="response"/> is a well-formed XML document.
        /// </summary>
        public static bool IsValidXml(ResponseData response)
        {
            return response != null && IsValidXml(response.ContentString);
        }

        /// <summary>
        /// Writes the status and the body of the answer carried by a failed request to the trace, as a warning or,
        /// with <paramref name="asError"/>, as an error. Does nothing for null or when there is no answer.
        /// </summary>
        public static void LogBodyOfWebException(WebException wex, bool asError = false)
        {
            if (!(wex?.Response is HttpWebResponse response))
                return;
            try
            {
                string body;
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    body = reader.ReadToEnd();
                string text = $"HTTP {(int)response.StatusCode} from {response.ResponseUri}: {body}";
                if (asError)
                    Log.Error(text);
                else
                    Log.Warn(text);
            }
            catch (Exception ex)
            {
                DebugUtil.IgnoreException(ex, "Body of the failed request not readable");
            }
        }

        /// <summary>
        /// The Accept-Language the requests send: the name of the user-interface culture (e.g. "de-DE"); empty
        /// for the invariant culture.
        /// </summary>
        public static string GetAcceptLanguage()
        {
            return CultureInfo.CurrentUICulture.Name;
        }
    }
}
