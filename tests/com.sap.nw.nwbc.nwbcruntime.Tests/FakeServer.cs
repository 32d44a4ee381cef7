using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace com.sap.nw.nwbc.nwbcruntime.Tests
{
    /// <summary>
    /// A backend for one test: an HTTP listener on 127.0.0.1 (a free port) that answers each request with the
    /// first sample answer whose key occurs in the request's path and query or body, and records the requests.
    /// </summary>
    public sealed class FakeServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<KeyValuePair<string, string>> _answers = new List<KeyValuePair<string, string>>();

        public FakeServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            Task.Run(Serve);
        }

        /// <summary>The scheme, host and port, ending in "/".</summary>
        public string BaseUrl { get; }

        /// <summary>The requests received, each as "METHOD path?query" and, when there is one, a new line and the body.</summary>
        public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();

        /// <summary>Answers requests containing <paramref name="key"/> with <paramref name="xml"/> (status 200).</summary>
        public FakeServer Answer(string key, string xml)
        {
            lock (_answers)
                _answers.Add(new KeyValuePair<string, string>(key, xml));
            return this;
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                string request = context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery + (body.Length > 0 ? "\n" + body : "");
                Requests.Enqueue(request);
                string answer = null;
                lock (_answers)
                {
                    foreach (var pair in _answers)
                    {
                        if (request.Contains(pair.Key))
                        {
                            answer = pair.Value;
                            break;
                        }
                    }
                }
                context.Response.StatusCode = answer == null ? 404 : 200;
                context.Response.ContentType = "text/xml; charset=utf-8";
                byte[] bytes = Encoding.UTF8.GetBytes(answer ?? "");
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
