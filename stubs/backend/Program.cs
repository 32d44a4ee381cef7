// Stand-in for the servers that the client logs on to (the client's runtime, part 009): a backend application
// server and a portal server, both on one small HTTP server (127.0.0.1, localhost) answering the runtime's requests
// from the data files in a folder: system.xml (the backend system, its clients and their users with passwords,
// its patch level and themes), navigation.xml (its navigation trees, in the format the runtime's tree parser
// reads), applications.xml (its transactions, Web Dynpro applications and business objects) and portal.xml
// (the portal server: alias, version, users, navigation tree and business objects). The files are read again
// for each request, so edits show at once. The backend's services are in BackendServices.cs, the portal's SOAP
// services in PortalServices.cs; the server writes one line per request to its output.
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
    /// A logged-on user: on the backend system (a client) or on the portal server.
    /// </summary>
    internal sealed class Session
    {
        public string User;
        public string Client;
        public string Language;
        public bool Portal;
    }

    /// <summary>
    /// Serves the requests of the client runtime; the sessions live in memory.
    /// </summary>
    internal static class Program
    {
        private static readonly Dictionary<string, Session> Sessions = new Dictionary<string, Session>();
        internal static string DataFolder;

        private static int Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("Usage: BackendServer <port> <data folder>");
                return 2;
            }
            DataFolder = args[1];
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            Console.WriteLine($"Backend stand-in listening on http://127.0.0.1:{port}/ with the data of {Path.GetFullPath(DataFolder)}");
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

        internal static XElement Data(string file)
        {
            return XDocument.Load(Path.Combine(DataFolder, file)).Root;
        }

        private static void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath;
            string body;
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            bool portal = PortalServices.IsPortalPath(path);
            string client = portal ? null : request.QueryString["sap-client"];
            string sessionId = request.Cookies.Cast<Cookie>().Where(c => c.Name.StartsWith("SAP_SESSIONID_") || c.Name == "MYSAPSSO2")
                .Select(c => c.Value).FirstOrDefault(id => Sessions.ContainsKey(id) && Sessions[id].Portal == portal && (client == null || Sessions[id].Client == client));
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
            else if (!portal && !path.StartsWith(BackendServices.BasePath) && path.Contains("/~api/"))
            {
                Answer(response, 404, "text/plain", "No service at " + path);
            }
            else if (request.HttpMethod == "POST")
            {
                session = portal ? PortalServices.Logon(ReadForm(body), response, out string refusal) : Logon(ReadForm(body), response, out refusal);
                note = session == null ? $" (logon refused: {refusal})" : $" (logon of {session.User} in client {session.Client})";
            }
            else if (session == null)
            {
                Answer(response, 401, "text/html", LogonForm(request.QueryString["sap-user"], request.QueryString["sap-client"], ""));
            }
            else
            {
                note = portal ? PortalServices.Handle(path, body, session, request, response) : BackendServices.Handle(path, session, request, response);
            }
            Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} -> {response.StatusCode}{note}");
        }

        /// <summary>
        /// Checks the posted user, password and client against system.xml; on success opens a session and sets
        /// its cookies, else answers the logon form again with the reason.
        /// </summary>
        private static Session Logon(Dictionary<string, string> form, HttpListenerResponse response, out string refusal)
        {
            XElement system = Data("system.xml");
            form.TryGetValue("sap-user", out string user);
            form.TryGetValue("sap-password", out string password);
            form.TryGetValue("sap-client", out string client);
            form.TryGetValue("sap-language", out string language);
            XElement clientData = system.Elements("Client").FirstOrDefault(c => string.IsNullOrEmpty(client) || (string)c.Attribute("number") == client);
            XElement userData = FindUser(clientData, user, password);
            refusal = clientData == null ? $"client {client} does not exist" : userData == null ? "name or password is incorrect" : null;
            if (refusal != null)
            {
                Answer(response, 401, "text/html", LogonForm(user, client, refusal));
                return null;
            }

            Session session = Open(new Session
            {
                User = (string)userData.Attribute("name"),
                Client = (string)clientData.Attribute("number"),
                Language = !string.IsNullOrEmpty(language) ? language : (string)userData.Attribute("language") ?? (string)system.Attribute("language"),
            }, $"SAP_SESSIONID_{system.Attribute("id").Value}_{clientData.Attribute("number").Value}", response);
            response.Headers.Add("Set-Cookie", $"sap-usercontext=sap-client={session.Client}; path=/");
            Answer(response, 200, "text/html", $"<html><body>{session.User} is logged on in client {session.Client}.</body></html>");
            return session;
        }

        /// <summary>
        /// The user element below <paramref name="users"/> with this name (any case) and password; null when
        /// there is none.
        /// </summary>
        internal static XElement FindUser(XElement users, string name, string password)
        {
            return users?.Elements("User").FirstOrDefault(u => string.Equals((string)u.Attribute("name"), name, StringComparison.OrdinalIgnoreCase)
                && (string)u.Attribute("password") == password);
        }

        /// <summary>
        /// Keeps <paramref name="session"/> under a new id and sets that id as the cookie <paramref name="cookie"/>.
        /// </summary>
        internal static Session Open(Session session, string cookie, HttpListenerResponse response)
        {
            string id = Guid.NewGuid().ToString("N");
            Sessions[id] = session;
            response.Headers.Add("Set-Cookie", $"{cookie}={id}; path=/");
            return session;
        }

        internal static string LogonForm(string user, string client, string message)
        {
            return "<html><body><form method=\"post\">"
                + $"<p>{WebUtility.HtmlEncode(message)}</p>"
                + $"User <input name=\"sap-user\" value=\"{WebUtility.HtmlEncode(user)}\"> "
                + "Password <input type=\"password\" name=\"sap-password\"> "
                + $"Client <input name=\"sap-client\" value=\"{WebUtility.HtmlEncode(client)}\"> "
                + "Language <input name=\"sap-language\"> <input type=\"submit\" value=\"Log On\"></form></body></html>";
        }

        private static Dictionary<string, string> ReadForm(string body)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            foreach (string[] pair in body.Split('&').Select(pair => pair.Split(new[] { '=' }, 2)).Where(pair => pair.Length == 2))
                form[WebUtility.UrlDecode(pair[0])] = WebUtility.UrlDecode(pair[1]);
            return form;
        }

        internal static void Answer(HttpListenerResponse response, int status, string contentType, string text)
        {
            byte[] body = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = contentType + "; charset=utf-8";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
