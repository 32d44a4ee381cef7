// Stand-in for the services of the backend application server (see Program.cs): system info, navigation trees,
// the search for transactions and applications, the resolving of navigation targets and client URLs, logon
// tickets for the GUI client, themes and the side-panel applications of tree entries. Every answer is computed
// from the data files and the request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace BackendServer
{
    /// <summary>
    /// Answers the requests of a logged-on user below the services path of the backend system.
    /// </summary>
    internal static class BackendServices
    {
        /// <summary>The path of the client's services on the backend system.</summary>
        public const string BasePath = "/sap/bc/ui2/nwbc/";

        private static readonly XNamespace Asx = "urn:abapxml";

        /// <summary>
        /// Answers the request; returns a note for the request's line in the output.
        /// </summary>
        public static string Handle(string path, Session session, HttpListenerRequest request, HttpListenerResponse response)
        {
            string host = request.Url.GetLeftPart(UriPartial.Authority);
            var query = request.QueryString;
            if (path.EndsWith("~api/GetSystemInfo"))
                return Xml(response, SystemInfo(session, request.Url), "");
            if (path.EndsWith("~api/getnavigationtrees"))
                return Xml(response, NavigationTrees(query["request_user_menu"], query["request_sap_menu"], query["request_favorites"]).Root, "");
            if (path.EndsWith("~api/GetQueriedApplications"))
                return Search(response, query["query"] ?? "", query["query_raw"]);
            if (path.EndsWith("~api/RESOLVE_NAVIGATION"))
                return ResolveClientUrl(response, query["source"] ?? "");
            if (path.EndsWith("~api/EPCM_DO_NAVIGATE"))
                return Navigate(response, "EPCM_DO_NAVIGATE", IntentApp(query["target"] ?? ""), "target " + query["target"]);
            if (path.EndsWith("~api/EPCM_DO_OBJECT_BASED_NAVIGATE"))
                return Navigate(response, "EPCM_DO_OBJECT_BASED_NAVIGATE", ObjectApp(query["business_object_name"], query["operation"]),
                    "object " + query["business_object_name"] + " " + query["operation"], query["object_value"]);
            if (path.EndsWith("/TicketIssuer"))
                return Ticket(response, session, query["sap-client"]);
            if (path.EndsWith("~api/GetThemes"))
                return Xml(response, Abap(new XElement("THEMES", Program.Data("system.xml").Elements("Theme").Select(t => new XElement("item",
                    new XElement("ID", (string)t.Attribute("id")), new XElement("NAME", (string)t.Attribute("name")),
                    new XElement("URL", "/sap/public/bc/themes/~client-" + session.Client + "/" + (string)t.Attribute("id")))))), "");
            if (path.EndsWith("~api/GetAssociatedApps"))
                return SidePanelApps(response, query);
            Program.Answer(response, 200, "text/html", $"<html><body>{session.User} is logged on in client {session.Client}.</body></html>");
            return "";
        }

        /// <summary>
        /// The system info of the session: one element per parameter, as the runtime's parser reads it. The hosts
        /// and the base URL are those of the request; the roles key changes whenever navigation.xml changes.
        /// </summary>
        private static XElement SystemInfo(Session session, Uri url)
        {
            XElement system = Program.Data("system.xml");
            string release = (string)system.Attribute("release");
            string id = (string)system.Attribute("id");
            string host = url.GetLeftPart(UriPartial.Authority);
            XElement user = system.Elements("Client").Where(c => (string)c.Attribute("number") == session.Client).Elements("User")
                .First(u => (string)u.Attribute("name") == session.User);
            return new XElement("SystemInfo",
                new XElement("SID", id),
                new XElement("SYSPARAM_SYSTEM_ALIAS", id),
                new XElement("CLIENT", session.Client),
                new XElement("SYSPARAM_USER", session.User),
                new XElement("USER_NAME", (string)user.Attribute("fullName") ?? ""),
                new XElement("USER_LAST_NAME", (string)user.Attribute("lastName") ?? ""),
                new XElement("EMAIL_ADDRESS", (string)user.Attribute("email") ?? ""),
                new XElement("LOGON_LANGUAGE", session.Language),
                new XElement("RUNTIME_VERSION", release),
                new XElement("SYSPARAM_ARS_NWBC_VERSION", release),
                new XElement("PATCH_LEVEL", (string)system.Attribute("patchLevel")),
                new XElement("ROLES_KEY", File.GetLastWriteTimeUtc(Path.Combine(Program.DataFolder, "navigation.xml")).Ticks),
                new XElement("FULL_HOST", host),
                new XElement("SYSPARAM_HOST", host),
                new XElement("PROTOCOL", url.Scheme),
                new XElement("HOST_NAME", url.Host),
                new XElement("PORT", url.Port),
                new XElement("HttpsHost", host),
                new XElement("WEBGUI_URL", host),
                new XElement("FULL_BASEURL", host + BasePath),
                new XElement("ServiceRemotingPath", "~api/GetThemes"));
        }

        /// <summary>
        /// navigation.xml with only the trees asked for (X).
        /// </summary>
        private static XDocument NavigationTrees(string userMenu, string sapMenu, string favorites)
        {
            XDocument trees = XDocument.Load(Path.Combine(Program.DataFolder, "navigation.xml"));
            var asked = new Dictionary<string, string> { { "USER_MENU", userMenu }, { "SAP_MENU", sapMenu }, { "FAVORITES", favorites } };
            trees.Descendants().Where(e => asked.ContainsKey(e.Name.LocalName) && asked[e.Name.LocalName] != "X").Remove();
            return trees;
        }

        /// <summary>
        /// The transactions and Web Dynpro applications whose code, name or text fit the pattern
        /// <paramref name="pattern"/> (* for any text, any case). A system of patch level 94 or later answers one
        /// list ranked by <paramref name="raw"/> (code or name starting with it first, then a word of the text
        /// starting with it, then the others) with URL templates per kind; an older one the lists of each kind.
        /// </summary>
        private static string Search(HttpListenerResponse response, string pattern, string raw)
        {
            XElement applications = Program.Data("applications.xml");
            Regex fits = new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            List<XElement> hits = applications.Elements().Where(a => a.Name != "BusinessObject" && (fits.IsMatch(Key(a)) || fits.IsMatch(Text(a)))).ToList();
            if ((int?)Program.Data("system.xml").Attribute("patchLevel") >= 94)
            {
                raw = raw ?? pattern.Trim('*');
                int Rank(XElement a) => Key(a).StartsWith(raw, StringComparison.OrdinalIgnoreCase) ? 0
                    : Text(a).Split(' ').Any(w => w.StartsWith(raw, StringComparison.OrdinalIgnoreCase)) ? 1 : 2;
                return Xml(response, Abap(new XElement("R",
                    new XElement("TRA", new XElement("URL", "/sap/bc/gui/sap/its/webgui?~transaction=@T1@")),
                    new XElement("WDA", new XElement("IBN_URI", "ls-ibn://@T2@")),
                    new XElement("RESULT_LIST", hits.OrderBy(Rank).Select(a => new XElement("I",
                        new XElement("DESCR", Text(a)), new XElement("APPTYPE", a.Name == "Transaction" ? "TRA" : "WDA"),
                        new XElement("T1", Key(a)), new XElement("T2", (string)a.Attribute("intent"))))))), $" ({hits.Count} hits, ranked)");
            }
            XElement Section(string name, string url, string kind) => new XElement(name, new XElement("URL", url),
                new XElement("APPLICATIONS", hits.Where(a => a.Name == kind).Select(a => new XElement("A",
                    new XElement("NAME", Key(a)), new XElement("DESCRIPTION", Text(a)), new XElement("URL_TOKEN", Key(a).ToLowerInvariant())))));
            return Xml(response, Abap(new XElement("R",
                Section("TRANSACTIONS", "/sap/bc/gui/sap/its/webgui?~transaction=@URL_TOKEN@", "Transaction"),
                Section("WEB_DYNPRO_ABAPS", "/sap/bc/webdynpro/sap/@URL_TOKEN@", "WebDynpro"))), $" ({hits.Count} hits, lists)");
        }

        /// <summary>
        /// Resolves a client URL (sap-nwbc://…/~canvas;window=main|app/transaction|wda/NAME) to the URL of the
        /// transaction or application, its kind, the window and the tree entry that opens the same URL.
        /// </summary>
        private static string ResolveClientUrl(HttpListenerResponse response, string source)
        {
            Match parts = Regex.Match(source, "~canvas;window=(main|app)/(transaction|wda)/([^/?&]+)", RegexOptions.IgnoreCase);
            XElement app = parts.Success ? App(parts.Groups[3].Value) : null;
            if (app == null)
                return NotFound(response, "no application for " + source);
            string url = AppUrl(app);
            string[] pathAndQuery = url.Split(new[] { '?' }, 2);
            string objectId = NavigationItems().Where(i => (string)i.Element("URL") == url).Select(i => (string)i.Element("OBJECT_ID")).FirstOrDefault();
            return Xml(response, Abap(new XElement("RESULT",
                new XElement("URL", pathAndQuery[0]),
                pathAndQuery.Length > 1 ? new XElement("QUERY_PARMS", pathAndQuery[1]) : null,
                objectId != null ? new XElement("OBJECT_ID", objectId) : null,
                new XElement("CANVAS__TYPE", app.Name == "Transaction" ? "TR" : "WDA"),
                new XElement("CANVAS__WINDOW", parts.Groups[1].Value.ToLowerInvariant()))), " (" + Key(app) + ")");
        }

        /// <summary>
        /// The answer of a navigation service (<paramref name="service"/>) that opens <paramref name="app"/>: its URL
        /// (with the object's key parameters <paramref name="objectValue"/> name=value&amp;… in its query), kind and
        /// tree entry; 404 when nothing opens <paramref name="what"/>.
        /// </summary>
        private static string Navigate(HttpListenerResponse response, string service, XElement app, string what, string objectValue = null)
        {
            if (app == null)
                return NotFound(response, "nothing opens " + what);
            string kind = app.Name == "Transaction" ? "TR" : "WDA";
            string url = AppUrl(app);
            foreach (string[] key in (objectValue ?? "").Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(new[] { '=' }, 2)))
                url += (url.Contains("?") ? "&" : "?") + Uri.EscapeDataString(key[0]) + "=" + Uri.EscapeDataString(key.Length > 1 ? key[1] : "");
            return Xml(response, Abap(new XElement(service,
                new XElement("TARGET_URL", url),
                new XElement("REPORT_TYPE", kind),
                new XElement("ANSWER_CACHEABLE", "X"),
                new XElement("NAVIGATION_ENTRY", new XElement("UNIQUE_ID", Key(app)), new XElement("REPORT_TYPE", kind), new XElement("TEXT", Text(app)))
                )), " (" + Key(app) + ")");
        }

        /// <summary>
        /// The application of an intent target (ls-ibn://SemanticObject-action?…); null for other targets.
        /// </summary>
        private static XElement IntentApp(string target)
        {
            if (!target.StartsWith("ls-ibn://", StringComparison.OrdinalIgnoreCase))
                return null;
            string intent = target.Substring("ls-ibn://".Length).Split('?')[0];
            return Program.Data("applications.xml").Elements().FirstOrDefault(a => a.Name != "BusinessObject" && (string)a.Attribute("intent") == intent);
        }

        /// <summary>
        /// The application that an operation of a business object opens.
        /// </summary>
        private static XElement ObjectApp(string objectName, string operation)
        {
            XElement businessObject = Program.Data("applications.xml").Elements("BusinessObject").FirstOrDefault(o =>
                string.Equals((string)o.Attribute("name"), objectName, StringComparison.OrdinalIgnoreCase)
                && string.Equals((string)o.Attribute("operation"), operation, StringComparison.OrdinalIgnoreCase));
            return businessObject == null ? null : App((string)businessObject.Attribute("app"));
        }

        /// <summary>
        /// A reentrance ticket for the GUI client, for the session's user in its client; a request for another
        /// client gets the logon form.
        /// </summary>
        private static string Ticket(HttpListenerResponse response, Session session, string client)
        {
            if (client != session.Client)
            {
                Program.Answer(response, 401, "text/html", Program.LogonForm(session.User, client, ""));
                return " (no session in client " + client + ")";
            }
            XElement system = Program.Data("system.xml");
            string ticket = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{system.Attribute("id").Value}/{session.Client}/{session.User}/{DateTime.UtcNow:yyyyMMddHHmmss}"));
            return Xml(response, new XElement("TicketIssuer", new XElement("RUNTIME_VERSION", (string)system.Attribute("release")), new XElement("Ticket", ticket)),
                $" (ticket for {session.User} in client {session.Client})");
        }

        /// <summary>
        /// The side-panel applications (IS_SIDE_PANEL, REF_ID) of the tree entries the request names by unique id
        /// (nodeid), transaction (tr), Web Dynpro application (wda), URL (url) or role (role): their unique ids, or
        /// with expand=true their kind, text and URL.
        /// </summary>
        private static string SidePanelApps(HttpListenerResponse response, System.Collections.Specialized.NameValueCollection query)
        {
            List<XElement> items = NavigationItems().ToList();
            string V(XElement item, string name) => (string)item.Element(name) ?? "";
            HashSet<string> entries = new HashSet<string>(items.Where(i =>
                query["nodeid"] != null && V(i, "UNIQUE_ID") == query["nodeid"]
                || query["tr"] != null && V(i, "URL").EndsWith("~transaction=" + query["tr"], StringComparison.OrdinalIgnoreCase)
                || query["wda"] != null && V(i, "URL").EndsWith("/webdynpro/sap/" + query["wda"], StringComparison.OrdinalIgnoreCase)
                || query["url"] != null && V(i, "URL").Length > 0 && query["url"].EndsWith(V(i, "URL"))
                || query["role"] != null && V(i, "AGR_NAME") == query["role"]).Select(i => V(i, "OBJECT_ID")));
            List<XElement> apps = items.Where(i => V(i, "IS_SIDE_PANEL") == "X" && entries.Contains(V(i, "REF_ID"))).ToList();
            XElement answer = query["expand"] == "true"
                ? new XElement("NODES", apps.Select(a => new XElement("item", a.Elements().Where(e => e.Name == "REPORT_TYPE" || e.Name == "TEXT" || e.Name == "URL"))))
                : new XElement("NODE_IDS", apps.Select(a => new XElement("ID", V(a, "UNIQUE_ID"))));
            return Xml(response, Abap(answer), $" ({apps.Count} side-panel applications)");
        }

        private static IEnumerable<XElement> NavigationItems()
        {
            return Program.Data("navigation.xml").Descendants("item");
        }

        /// <summary>The transaction or Web Dynpro application with this code or name.</summary>
        private static XElement App(string key)
        {
            return Program.Data("applications.xml").Elements().FirstOrDefault(a => a.Name != "BusinessObject" && string.Equals(Key(a), key, StringComparison.OrdinalIgnoreCase));
        }

        private static string Key(XElement app) => (string)app.Attribute("code") ?? (string)app.Attribute("name") ?? "";

        private static string Text(XElement app) => (string)app.Attribute("text") ?? "";

        /// <summary>The path that opens a transaction in the web GUI or a Web Dynpro application.</summary>
        private static string AppUrl(XElement app)
        {
            return app.Name == "Transaction" ? "/sap/bc/gui/sap/its/webgui?~transaction=" + Key(app) : "/sap/bc/webdynpro/sap/" + Key(app).ToLowerInvariant();
        }

        private static XElement Abap(XElement values)
        {
            return new XElement(Asx + "abap", new XAttribute(XNamespace.Xmlns + "asx", Asx), new XAttribute("version", "1.0"), new XElement(Asx + "values", values));
        }

        private static string Xml(HttpListenerResponse response, XElement xml, string note)
        {
            Program.Answer(response, 200, "text/xml", xml.ToString());
            return note;
        }

        private static string NotFound(HttpListenerResponse response, string reason)
        {
            Program.Answer(response, 404, "text/plain", reason);
            return " (" + reason + ")";
        }
    }
}
