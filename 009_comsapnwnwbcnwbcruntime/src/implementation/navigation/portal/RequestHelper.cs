using System;
using System.Security;
using System.Text;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.core;
using com.sap.nw.nwbc.nwbcruntime.navigation.portal;

namespace com.sap.nw.nwbc.nwbcruntime.implementation.navigation.portal
{
    /// <summary>
    /// SOAP request bodies for the web services of a portal server: the navigation service
    /// (navigation tree, URL prefix, selected path), the object-based navigation service and the
    /// configuration service. Values are XML-escaped.
    /// </summary>
    public static class RequestHelper
    {
        private const string Prefix = "ns";

        /// <summary>
        /// Request of the user's navigation tree in the connection's language and portal alias.
        /// </summary>
        public static string GetNavigationTree(NwbcConnection connection)
        {
            var context = new PortalKeyValueEntryOut();
            context.Add("language", Escape(connection.Language));
            context.Add("aliasPath", Escape(AliasPath(connection.Url)));
            return Envelope("urn:NavigationWS", "getNavigationTree",
                "<" + Prefix + ":navigationContext>" + context.ToString(Prefix) + "</" + Prefix + ":navigationContext>");
        }

        /// <summary>
        /// Request of the URL prefix of navigation targets under the portal alias.
        /// </summary>
        public static string GetNavigationURLPrefix(string aliasPath)
        {
            return Envelope("urn:NavigationWS", "getNavigationURLPrefix", Element("aliasPath", aliasPath));
        }

        /// <summary>
        /// Request of the tree path from the source entry to the target entry of a navigation; an
        /// object-based request also names its business object, operation and parameters.
        /// </summary>
        public static string GetSelectedPathTreeRequest(NavigationResolvingRequest requestData, string sourceNodeId, string targetNodeId, string systemId)
        {
            var body = new StringBuilder();
            body.Append(Element("sourceNodeId", sourceNodeId));
            body.Append(Element("targetNodeId", targetNodeId));
            body.Append(Element("systemId", systemId));
            if (requestData is OBNResolvingRequest obn)
            {
                body.Append(Element("businessObjectName", obn.ObjectName));
                body.Append(Element("operation", obn.MethodName));
                body.Append(Element("parameters", obn.UnescapedParameters));
            }
            return Envelope("urn:NavigationWS", "getSelectedPathTree", body.ToString());
        }

        /// <summary>
        /// Request of the default target (iView) of a business object operation.
        /// </summary>
        public static string GetDefaultTfoRequest(string systemAlias, string objectName, string obnParams, string methodName, string navSourceId)
        {
            return Envelope("urn:OBNWebService", "getDefaultTFO",
                Element("systemAlias", systemAlias) +
                Element("businessObjectName", objectName) +
                Element("operation", methodName) +
                Element("parameters", obnParams) +
                Element("navigationSourceId", navSourceId));
        }

        /// <summary>
        /// Request of the initial data of the configuration service, with the portal alias of the
        /// connection URL or without it.
        /// </summary>
        public static void ConfigWsFillBody(string url, bool withAlias, out string body)
        {
            body = Envelope("urn:ConfigurationWS", "getInitialData", withAlias ? Element("aliasPath", AliasPath(url)) : "");
        }

        /// <summary>
        /// Path of the URL after "/irj/" (e.g. "portal" for ".../irj/portal"), or the whole path.
        /// </summary>
        private static string AliasPath(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
                return "";
            string path = uri.AbsolutePath;
            return path.StartsWith("/irj/") ? path.Substring("/irj/".Length) : path.TrimStart('/');
        }

        private static string Element(string name, string value)
        {
            return value == null ? "" : "<" + Prefix + ":" + name + ">" + Escape(value) + "</" + Prefix + ":" + name + ">";
        }

        private static string Escape(string value)
        {
            return SecurityElement.Escape(value ?? "");
        }

        private static string Envelope(string serviceNamespace, string operation, string content)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                   "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:" + Prefix + "=\"" + serviceNamespace + "\">" +
                   "<soap:Body><" + Prefix + ":" + operation + ">" + content + "</" + Prefix + ":" + operation + "></soap:Body>" +
                   "</soap:Envelope>";
        }
    }
}
