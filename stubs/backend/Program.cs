// Stand-in for the backend application server that the client logs on to (the client's runtime, part 009).
// A small HTTP server on 127.0.0.1 that answers the runtime's requests from the data files in a folder:
// system.xml (the system, its clients and their users with passwords) and navigation.xml (the navigation
// trees, in the format the runtime's tree parser reads). Both are read again for each request, so edits show
// at once. It serves the logon form and its post, the system info, the navigation trees and the log-off, and
// writes one line per request to its output.
// Command line: BackendServer.exe <port> <data folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace BackendServer
{
    /// <summary>
    /// Serves the backend requests of the client runtime; the sessions live in memory.
    /// </summary>
    internal static class Program
    {
        private sealed class Session
        {
            public string User;
            public string Client;
            public string Language;
        }

        private static readonly Dictionary<string, Session> Sessions = new Dictionary<string, Session>();
        private static string _dataFolder;

        private static int Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("Usage: BackendServer <port> <data folder>");
                return 2;
            }
            _dataFolder = args[1];
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"Backend stand-in listening on http://127.0.0.1:{port}/ with the data of {Path.GetFullPath(_dataFolder)}");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Handle(context.Request, context.Response);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private static void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            XElement system = XDocument.Load(Path.Combine(_dataFolder, "system.xml")).Root;
            string path = request.Url.AbsolutePath;
            string sessionId = request.Cookies.Cast<Cookie>().Where(c => c.Name.StartsWith("SAP_SESSIONID_")).Select(c => c.Value)
                .FirstOrDefault(Sessions.ContainsKey);
            Session session = sessionId == null ? null : Sessions[sessionId];
            string note = "";

            if (path == "/sap/public/bc/icf/logoff")
            {
                if (session != null)
                {
                    Sessions.Remove(sessionId);
                    note = $" (session of {session.User} in client {session.Client} ended)";
                }
                Answer(response, 200, "text/html", "<html><body>Logged off.</body></html>");
            }
            else if (request.HttpMethod == "POST")
            {
                session = Logon(system, ReadForm(request), response, out string refusal);
                note = session == null ? $" (logon refused: {refusal})" : $" (logon of {session.User} in client {session.Client})";
            }
            else if (session == null)
            {
                Answer(response, 401, "text/html", LogonForm(request.QueryString["sap-user"], request.QueryString["sap-client"], ""));
            }
            else if (path.EndsWith("~api/GetSystemInfo"))
            {
                Answer(response, 200, "text/xml", SystemInfo(system, session, request).ToString());
            }
            else if (path.EndsWith("~api/getnavigationtrees"))
            {
                Answer(response, 200, "text/xml", NavigationTrees(request).ToString());
            }
            else
            {
                Answer(response, 200, "text/html", $"<html><body>{session.User} is logged on in client {session.Client}.</body></html>");
            }
            Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} -> {response.StatusCode}{note}");
        }

        /// <summary>
        /// Checks the posted user, password and client against system.xml; on success opens a session and sets
        /// its cookies, else answers the logon form again with the reason.
        /// </summary>
        private static Session Logon(XElement system, Dictionary<string, string> form, HttpListenerResponse response, out string refusal)
        {
            form.TryGetValue("sap-user", out string user);
            form.TryGetValue("sap-password", out string password);
            form.TryGetValue("sap-client", out string client);
            form.TryGetValue("sap-language", out string language);
            XElement clientData = system.Elements("Client").FirstOrDefault(c => string.IsNullOrEmpty(client) || (string)c.Attribute("number") == client);
            XElement userData = clientData?.Elements("User").FirstOrDefault(u => string.Equals((string)u.Attribute("name"), user, StringComparison.OrdinalIgnoreCase));
            refusal = clientData == null ? $"client {client} does not exist"
                : userData == null || (string)userData.Attribute("password") != password ? "name or password is incorrect" : null;
            if (refusal != null)
            {
                Answer(response, 401, "text/html", LogonForm(user, client, refusal));
                return null;
            }

            Session session = new Session
            {
                User = (string)userData.Attribute("name"),
                Client = (string)clientData.Attribute("number"),
                Language = !string.IsNullOrEmpty(language) ? language : (string)userData.Attribute("language") ?? (string)system.Attribute("language"),
            };
            string id = Guid.NewGuid().ToString("N");
            Sessions[id] = session;
            response.Headers.Add("Set-Cookie", $"SAP_SESSIONID_{system.Attribute("id").Value}_{session.Client}={id}; path=/");
            response.Headers.Add("Set-Cookie", $"sap-usercontext=sap-client={session.Client}; path=/");
            Answer(response, 200, "text/html", $"<html><body>{session.User} is logged on in client {session.Client}.</body></html>");
            return session;
        }

        /// <summary>
        /// The system info of the session: one element per parameter, as the runtime's parser reads it. The full
        /// host and base URL are those of the request; the roles key changes whenever navigation.xml changes.
        /// </summary>
        private static XElement SystemInfo(XElement system, Session session, HttpListenerRequest request)
        {
            string host = request.Url.GetLeftPart(UriPartial.Authority);
            string path = request.Url.AbsolutePath;
            string release = (string)system.Attribute("release");
            string id = (string)system.Attribute("id");
            return new XElement("SystemInfo",
                new XElement("SID", id),
                new XElement("SYSPARAM_SYSTEM_ALIAS", id),
                new XElement("CLIENT", session.Client),
                new XElement("SYSPARAM_USER", session.User),
                new XElement("LOGON_LANGUAGE", session.Language),
                new XElement("RUNTIME_VERSION", release),
                new XElement("SYSPARAM_ARS_NWBC_VERSION", release),
                new XElement("ROLES_KEY", File.GetLastWriteTimeUtc(Path.Combine(_dataFolder, "navigation.xml")).Ticks),
                new XElement("FULL_HOST", host),
                new XElement("FULL_BASEURL", host + path.Substring(0, path.IndexOf("~api/"))));
        }

        /// <summary>
        /// navigation.xml with only the trees the request asks for (request_user_menu, request_sap_menu,
        /// request_favorites = X).
        /// </summary>
        private static XDocument NavigationTrees(HttpListenerRequest request)
        {
            XDocument trees = XDocument.Load(Path.Combine(_dataFolder, "navigation.xml"));
            var requests = new Dictionary<string, string> { { "USER_MENU", "request_user_menu" }, { "SAP_MENU", "request_sap_menu" }, { "FAVORITES", "request_favorites" } };
            trees.Descendants().Where(e => requests.ContainsKey(e.Name.LocalName) && request.QueryString[requests[e.Name.LocalName]] != "X").Remove();
            return trees;
        }

        private static string LogonForm(string user, string client, string message)
        {
            return "<html><body><form method=\"post\">"
                + $"<p>{WebUtility.HtmlEncode(message)}</p>"
                + $"User <input name=\"sap-user\" value=\"{WebUtility.HtmlEncode(user)}\"> "
                + "Password <input type=\"password\" name=\"sap-password\"> "
                + $"Client <input name=\"sap-client\" value=\"{WebUtility.HtmlEncode(client)}\"> "
                + "Language <input name=\"sap-language\"> <input type=\"submit\" value=\"Log On\"></form></body></html>";
        }

        private static Dictionary<string, string> ReadForm(HttpListenerRequest request)
        {
            string body;
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            return body.Split('&').Select(pair => pair.Split(new[] { '=' }, 2)).Where(pair => pair.Length == 2)
                .ToDictionary(pair => WebUtility.UrlDecode(pair[0]), pair => WebUtility.UrlDecode(pair[1]));
        }

        private static void Answer(HttpListenerResponse response, int status, string contentType, string text)
        {
            byte[] body = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = contentType + "; charset=utf-8";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
