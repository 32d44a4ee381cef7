using System;
using System.Collections.Generic;
using com.sap.nw.nwbc.util;

namespace com.sap.nw.nwbc.sapgui_com.api
{
    /// <summary>
    /// The start URL of a transaction in the GUI client: the web GUI URL
    /// protocol://host:port/path?~transaction=...&amp;sap-client=...&amp;sap-language=...&amp;~sysid=...&amp;~service=...
    /// (and ~sncname=... when set); the transaction parameter holds the transaction code, then its decoded
    /// parameters after a space.
    /// </summary>
    public class SapguiUrl
    {
        /// <summary>
        /// Reads a start URL; the parts it does not contain stay null.
        /// </summary>
        public SapguiUrl(string url)
        {
            Url = url;
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && !uri.IsFile)
            {
                Protocol = uri.Scheme;
                Host = uri.Host;
                Port = uri.IsDefaultPort ? null : uri.Port.ToString();
                WebGuiPath = uri.AbsolutePath;
            }
            Dictionary<string, string> query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int start = (url ?? "").IndexOf('?');
            if (start >= 0)
            {
                foreach (string part in url.Substring(start + 1).Split('&'))
                {
                    int eq = part.IndexOf('=');
                    if (eq > 0)
                        query[part.Substring(0, eq)] = ConvertUtils.UrlDecode(part.Substring(eq + 1));
                }
            }
            if (query.TryGetValue("~transaction", out string transaction))
            {
                transaction = transaction.Trim().TrimStart('*');
                int space = transaction.IndexOf(' ');
                Transaction = space < 0 ? transaction : transaction.Substring(0, space);
                DecodedParams = space < 0 ? null : transaction.Substring(space + 1);
            }
            query.TryGetValue("sap-client", out string client);
            query.TryGetValue("sap-language", out string language);
            query.TryGetValue("~sysid", out string systemId);
            query.TryGetValue("~service", out string service);
            query.TryGetValue("~sncname", out string sncName);
            Client = client;
            Language = language;
            SystemId = systemId;
            Service = service;
            SncName = sncName;
        }

        /// <summary>
        /// Builds the start URL of <paramref name="transaction"/> from its parts; <paramref name="theme"/> is the GUI
        /// theme to start with. <paramref name="unused7"/> and <paramref name="unused13"/> are accepted for the
        /// callers; no behaviour is known for them.
        /// </summary>
        public SapguiUrl(string protocol, string host, string httpPort, string webGuiPath, string client, string language,
            string unused7, string systemId, string serviceNo, string transaction, string decodedParams, string theme, object unused13)
        {
            Protocol = protocol;
            Host = host;
            Port = httpPort;
            WebGuiPath = webGuiPath;
            Client = client;
            Language = language;
            SystemId = systemId;
            Service = serviceNo;
            Transaction = transaction;
            DecodedParams = decodedParams;
            Theme = theme;
            string url = (protocol.IsSet() ? protocol : "https") + "://" + host + (httpPort.IsSet() ? ":" + httpPort : "") + webGuiPath
                + "?~transaction=" + Uri.EscapeDataString(transaction + (decodedParams.IsSet() ? " " + decodedParams : ""));
            if (client.IsSet())
                url += "&sap-client=" + Uri.EscapeDataString(client);
            if (language.IsSet())
                url += "&sap-language=" + Uri.EscapeDataString(language);
            if (systemId.IsSet())
                url += "&~sysid=" + Uri.EscapeDataString(systemId);
            if (serviceNo.IsSet())
                url += "&~service=" + Uri.EscapeDataString(serviceNo);
            Url = url;
        }

        /// <summary>The URL.</summary>
        public string Url { get; }

        /// <summary>The URL scheme.</summary>
        public string Protocol { get; }

        /// <summary>The server host.</summary>
        public string Host { get; }

        /// <summary>The HTTP port (null for the scheme's default).</summary>
        public string Port { get; }

        /// <summary>The path of the web GUI service.</summary>
        public string WebGuiPath { get; }

        /// <summary>The client number.</summary>
        public string Client { get; }

        /// <summary>The logon language.</summary>
        public string Language { get; }

        /// <summary>The system id.</summary>
        public string SystemId { get; }

        /// <summary>The service (instance) number.</summary>
        public string Service { get; }

        /// <summary>The transaction code.</summary>
        public string Transaction { get; }

        /// <summary>The parameters of the transaction, decoded.</summary>
        public string DecodedParams { get; }

        /// <summary>The secure network name of the server, when the URL names one.</summary>
        public string SncName { get; }

        /// <summary>The GUI theme to start with.</summary>
        public string Theme { get; }

        /// <summary>
        /// The GUI theme named by <paramref name="theme"/> (trimmed); null for none.
        /// </summary>
        public static string ThemeFromString(string theme)
        {
            return theme.IsSet() ? theme.Trim() : null;
        }

        public override string ToString()
        {
            return Url;
        }
    }

    /// <summary>
    /// The settings of the GUI client on this machine. Stand-in: that outside program is not on this machine, so
    /// nothing is read and no setting is set.
    /// </summary>
    public static class SapguiEnvironment
    {
        /// <summary>
        /// The accessibility settings of the GUI client; with the outside program absent, none are set.
        /// </summary>
        public static AccSettings CurrentAccSettings()
        {
            return new AccSettings();
        }
    }

    /// <summary>
    /// Accessibility settings of the GUI client.
    /// </summary>
    public class AccSettings
    {
        /// <summary>The theme chosen for the GUI client; null when none is chosen.</summary>
        public string Theme { get; set; }
    }

    /// <summary>
    /// An entry of the GUI client's logon list that a landscape service refers to.
    /// </summary>
    public class SapLogonDescription
    {
        public SapLogonDescription(string id, string name)
        {
            Id = id;
            Name = name;
        }

        /// <summary>The id of the entry.</summary>
        public string Id { get; }

        /// <summary>The display name of the entry.</summary>
        public string Name { get; set; }
    }
}
