// Stand-in for the portal server (see Program.cs): its logon (the logon ticket issuer) and its SOAP services for
// the client, computed from portal.xml and the request: the configuration service (version data, welcome message,
// language), the navigation service (navigation tree, URL prefix, the path to a target entry) and the object-based
// navigation service (the entry that shows an operation of a business object).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace BackendServer
{
    /// <summary>
    /// Answers the requests made to the portal server.
    /// </summary>
    internal static class PortalServices
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";

        /// <summary>True for the paths the portal server serves.</summary>
        public static bool IsPortalPath(string path)
        {
            return new[] { "/irj/", "/ticketissuer/", "/ConfigurationWS/", "/NavigationWS/" }.Any(p => path.StartsWith(p, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Checks the posted user and password against portal.xml; on success opens a session and sets the logon
        /// ticket cookie.
        /// </summary>
        public static Session Logon(Dictionary<string, string> form, HttpListenerResponse response, out string refusal)
        {
            XElement portal = Program.Data("portal.xml");
            form.TryGetValue("j_user", out string user);
            form.TryGetValue("j_password", out string password);
            form.TryGetValue("j_client", out string client);
            form.TryGetValue("j_language", out string language);
            XElement userData = Program.FindUser(portal, user, password);
            refusal = userData == null ? "name or password is incorrect" : null;
            if (refusal != null)
            {
                Program.Answer(response, 401, "text/html", Program.LogonForm(user, client, refusal));
                return null;
            }
            Session session = Program.Open(new Session
            {
                User = (string)userData.Attribute("name"),
                Client = client,
                Language = !string.IsNullOrEmpty(language) ? language : (string)portal.Attribute("language"),
                Portal = true,
            }, "MYSAPSSO2", response);
            Program.Answer(response, 200, "text/html", $"<html><body>{session.User} is logged on to the portal.</body></html>");
            return session;
        }

        /// <summary>
        /// Answers the request of a logged-on portal user; returns a note for the request's line in the output.
        /// </summary>
        public static string Handle(string path, string body, Session session, HttpListenerRequest request, HttpListenerResponse response)
        {
            XElement portal = Program.Data("portal.xml");
            XElement operation = body.Length > 0 ? XDocument.Parse(body).Descendants(Soap + "Body").Elements().FirstOrDefault() : null;
            string name = operation?.Name.LocalName;
            string Param(string p) => operation?.Elements().FirstOrDefault(e => e.Name.LocalName == p)?.Value;
            if (operation == null)
            {
                Program.Answer(response, path.Contains("/~api/") ? 404 : 200, "text/html", $"<html><body>{session.User} is logged on to the portal.</body></html>");
                return "";
            }

            string alias = (string)portal.Attribute("alias");
            switch (name)
            {
                case "getInitialData":
                    if (Param("aliasPath") != null && Param("aliasPath") != alias)
                        return Fault(response, "unknown portal alias " + Param("aliasPath"));
                    string version = (string)portal.Attribute("version");
                    return Answer(response, "ConfigurationWS", name,
                        new XElement("versionData", new XElement("entries", version == null ? null
                            : new XElement("EnvEntry", new XElement("key", "PORTAL"), new XElement("value", version)))),
                        new XElement("lastCacheCleaned", File.GetLastWriteTimeUtc(Path.Combine(Program.DataFolder, "portal.xml")).ToString("yyyyMMddHHmmss")),
                        new XElement("welcomeMsg", "Welcome, " + session.User),
                        new XElement("lang", session.Language));
                case "getNavigationTree":
                    return Answer(response, "NavigationWS", name, new XElement("version", "1.0"),
                        new XElement("navigationTree", new XElement("rootNodes", portal.Elements("Node").Select(NavigationNode))));
                case "getNavigationURLPrefix":
                    return Answer(response, "NavigationWS", name, new XElement("navigationPrefixMode0", "/irj/" + Param("aliasPath") + "?NavigationTarget=navurl://"));
                case "getSelectedPathTree":
                    string target = Param("targetNodeId");
                    XElement node = portal.Descendants("Node").FirstOrDefault(n => target != null && ((string)n.Attribute("id") == target || (string)n.Attribute("id") == "pcd:" + target));
                    return Answer(response, "NavigationWS", name, node == null ? null : RequestedNode(node));
                case "getDefaultTFO":
                    XElement businessObject = portal.Elements("BusinessObject").FirstOrDefault(o =>
                        string.Equals((string)o.Attribute("name"), Param("businessObjectName"), StringComparison.OrdinalIgnoreCase)
                        && string.Equals((string)o.Attribute("operation"), Param("operation"), StringComparison.OrdinalIgnoreCase));
                    return businessObject == null ? Fault(response, "no entry for " + Param("businessObjectName") + " " + Param("operation"))
                        : Answer(response, "OBNWebService", name, new XElement("IviewName", (string)businessObject.Attribute("iview")));
            }
            return Fault(response, "unknown operation " + name);
        }

        /// <summary>
        /// A tree entry of portal.xml (Node: id, title, uri, child entries) as the navigation service sends it.
        /// </summary>
        private static XElement NavigationNode(XElement node)
        {
            XElement result = RequestedNode(node);
            result.Name = "NavigationNode";
            if (node.Elements("Node").Any())
                result.Add(new XElement("childNodes", node.Elements("Node").Select(NavigationNode)));
            return result;
        }

        private static XElement RequestedNode(XElement node)
        {
            return new XElement("requestedNode",
                new XElement("id", (string)node.Attribute("id")),
                new XElement("title", (string)node.Attribute("title")),
                new XElement("nodeURI", (string)node.Attribute("uri")),
                new XElement("hasChildren", node.Elements("Node").Any() ? "true" : "false"));
        }

        /// <summary>
        /// The SOAP answer of <paramref name="operation"/> of a service, holding <paramref name="content"/>.
        /// </summary>
        private static string Answer(HttpListenerResponse response, string service, string operation, params object[] content)
        {
            XNamespace ns = "urn:" + service;
            XElement answer = new XElement(ns + (operation + "Response"), new XAttribute(XNamespace.Xmlns + "ns", ns.NamespaceName), content);
            foreach (XElement e in answer.Descendants())
                e.Name = ns + e.Name.LocalName;
            Program.Answer(response, 200, "text/xml", Envelope(answer).ToString());
            return " (" + operation + ")";
        }

        private static string Fault(HttpListenerResponse response, string reason)
        {
            Program.Answer(response, 500, "text/xml", Envelope(new XElement(Soap + "Fault", new XElement("faultcode", "soap:Client"), new XElement("faultstring", reason))).ToString());
            return " (" + reason + ")";
        }

        private static XElement Envelope(XElement content)
        {
            return new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XElement(Soap + "Body", content));
        }
    }
}
