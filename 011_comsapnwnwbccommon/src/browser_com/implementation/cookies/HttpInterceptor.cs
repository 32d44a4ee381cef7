using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using BrowserUtil;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.browser_com.implementation.cookies
{
    /// <summary>
    /// The process-wide interceptor of the HTTP traffic of the in-process browser engine: it
    /// starts the native interceptor (BrowserUtil.HttpInterceptorClass), receives its callbacks as
    /// the event sink and passes them on as events. What the handlers set (Cancel, EmulationMode)
    /// goes back to the native caller.
    /// </summary>
    public class HttpInterceptor : _IHttpInterceptorEvents
    {
        /// <summary>A request is about to be sent; Cancel stops it.</summary>
        public class HttpInterceptorRequestArgs : EventArgs
        {
            public HttpInterceptorRequestArgs(string url, string headers)
            {
                Url = url;
                Headers = headers;
            }

            public string Url { get; }
            public string Headers { get; }
            public bool Cancel { get; set; }
        }

        /// <summary>A response arrived; Response holds its header lines. Cancel drops it.</summary>
        public class HttpInterceptorResponseArgs : EventArgs
        {
            public HttpInterceptorResponseArgs(string url, string response)
            {
                Url = url;
                Response = response;
            }

            public string Url { get; }
            public string Response { get; }
            public bool Cancel { get; set; }
        }

        /// <summary>
        /// A document declares no document mode; the handler sets the mode to inject ("none" =
        /// inject nothing).
        /// </summary>
        public class HttpInterceptorEmulationModeMissingArgs : EventArgs
        {
            public HttpInterceptorEmulationModeMissingArgs(string url, string emulationMode)
            {
                Url = url;
                EmulationMode = emulationMode;
            }

            public string Url { get; }
            public string EmulationMode { get; set; }
        }

        /// <summary>The server certificate of a request is not trusted; Cancel stops the request.</summary>
        public class HttpInterceptorSecurityIssueArgs : EventArgs
        {
            public HttpInterceptorSecurityIssueArgs(string url)
            {
                Url = url;
            }

            public string Url { get; }
            public bool Cancel { get; set; }
        }

        /// <summary>The engine received cookies for a URL; CookieHeaders holds their Set-Cookie values.</summary>
        public class HttpInterceptorCookiesSetArgs : EventArgs
        {
            public HttpInterceptorCookiesSetArgs(string url, string cookieHeaders)
            {
                Url = url;
                CookieHeaders = cookieHeaders;
            }

            public string Url { get; }
            public string CookieHeaders { get; }
        }

        /// <summary>
        /// The single instance.
        /// </summary>
        public static HttpInterceptor Instance { get; } = new HttpInterceptor();

        private bool _started;
        /// <summary>Kept so the native interceptor lives as long as the process.</summary>
        private HttpInterceptorClass _native;

        private HttpInterceptor()
        {
        }

        /// <summary>
        /// True when documents without a document mode get the control's default mode injected.
        /// </summary>
        public bool EmulationModeInjectionEnabled { get; set; }

        /// <summary>
        /// True when a control in the external host process opens the connection to each new
        /// https host ahead of its first request.
        /// </summary>
        public bool PreconnectCrossSites { get; set; }

        /// <summary>
        /// The trace mode, security flags of the trusted zone and request receive timeout (ms) the
        /// client runs with; the external browser controls pass them on to their host processes.
        /// </summary>
        public int TraceMode { get; set; }

        public int SecurityFlagsForTrustedZone { get; set; }

        public int RequestReceiveTimeout { get; set; }

        public event EventHandler<HttpInterceptorRequestArgs> HttpInterceptorRequest;

        public event EventHandler<HttpInterceptorResponseArgs> HttpInterceptorResponse;

        public event EventHandler<HttpInterceptorEmulationModeMissingArgs> HttpInterceptorEmulationModeMissing;

        public event EventHandler<HttpInterceptorSecurityIssueArgs> HttpInterceptorSecurityIssue;

        public event EventHandler<HttpInterceptorCookiesSetArgs> HttpInterceptorCookiesSet;

        /// <summary>
        /// Creates and starts the native interceptor with this object as its event sink, once per
        /// process. Where the native component cannot be created (no COM), the failure is logged
        /// and the engine runs without interception.
        /// </summary>
        public void Start()
        {
            if (_started)
                return;
            _started = true;
            try
            {
                _native = new HttpInterceptorClass();
                Guid events = typeof(_IHttpInterceptorEvents).GUID;
                ((IConnectionPointContainer)_native).FindConnectionPoint(ref events, out IConnectionPoint connectionPoint);
                connectionPoint.Advise(this, out int _);
                _native.Start();
            }
            catch (Exception e)
            {
                Log.LogException(e, "HttpInterceptor.Start()");
            }
        }

        void _IHttpInterceptorEvents.OnRequest(string url, string headers, ref bool cancel)
        {
            var args = new HttpInterceptorRequestArgs(url, headers) { Cancel = cancel };
            HttpInterceptorRequest?.Invoke(this, args);
            cancel = args.Cancel;
        }

        void _IHttpInterceptorEvents.OnResponse(string url, string headers, ref bool cancel)
        {
            var args = new HttpInterceptorResponseArgs(url, headers) { Cancel = cancel };
            HttpInterceptorResponse?.Invoke(this, args);
            cancel = args.Cancel;
        }

        void _IHttpInterceptorEvents.OnEmulationModeMissing(string url, ref string emulationMode)
        {
            var args = new HttpInterceptorEmulationModeMissingArgs(url, emulationMode);
            HttpInterceptorEmulationModeMissing?.Invoke(this, args);
            emulationMode = args.EmulationMode;
        }

        void _IHttpInterceptorEvents.OnSecurityIssue(string url, string issue, ref bool cancel)
        {
            var args = new HttpInterceptorSecurityIssueArgs(url) { Cancel = cancel };
            HttpInterceptorSecurityIssue?.Invoke(this, args);
            cancel = args.Cancel;
        }

        void _IHttpInterceptorEvents.OnTraceMessage(string message)
        {
            Log.Verbose("HttpInterceptor: ", message);
        }

        void _IHttpInterceptorEvents.OnEmulationModeSet(string url, string emulationMode)
        {
            Log.Verbose("HttpInterceptor: emulation mode ", emulationMode, " set for ", url);
        }

        void _IHttpInterceptorEvents.OnCookiesSet(string url, string cookieHeaders)
        {
            Log.Verbose("HttpInterceptor: cookies set for ", url, ": ", cookieHeaders);
            HttpInterceptorCookiesSet?.Invoke(this, new HttpInterceptorCookiesSetArgs(url, cookieHeaders));
        }
    }
}
