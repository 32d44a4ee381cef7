using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using com.sap.nw.nwbc.model.security;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// The system info of a backend: the answer of <c>~api/GetSystemInfo</c>. The answer is an XML document whose
    /// root holds one element per parameter, named as a <see cref="SystemInfoParamT"/> member (or
    /// <c>PATCH_LEVEL</c>), with the value as text; booleans are written true or false. An element
    /// <c>WHITELIST</c> holds the whitelist: one element per entry with the children <c>PROTOCOL</c>, <c>HOST</c>,
    /// <c>PORT</c> and <c>PATH</c>. Example:
    /// <c>&lt;SystemInfo&gt;&lt;SID&gt;ABC&lt;/SID&gt;&lt;CLIENT&gt;100&lt;/CLIENT&gt;&lt;ROLES_KEY&gt;K1&lt;/ROLES_KEY&gt;&lt;/SystemInfo&gt;</c>.
    /// The user and configuration values are kept in <see cref="UserInfo"/> and <see cref="Configuration"/>; the
    /// parameter names that name one of them (e.g. <c>CLIENT</c> and <c>SYSPARAM_CLIENT</c>) all read and fill it.
    /// The host of the server (<c>BaseHost</c>, <c>UrlBase</c>, <c>HOST</c>, <c>HOST_URL</c>, and <c>SystemName</c>, which
    /// names a portal server) is the full host, the path of the application (<c>UrlApplSuffix</c>) that of the full
    /// base URL and the navigation time stamp (<c>navigationTimeStamp</c>) the roles time stamp, as a portal server's
    /// system info has them.
    /// </summary>
    public class SystemInfo
    {
        private readonly Dictionary<string, string> _params = new Dictionary<string, string>();

        /// <summary>
        /// Creates an empty system info.
        /// </summary>
        public SystemInfo()
        {
            Configuration = new SystemInfoConfiguration();
            UserInfo = new SystemInfoUserInfo();
        }

        /// <summary>The configuration of the backend.</summary>
        public SystemInfoConfiguration Configuration { get; }

        /// <summary>The logged-on user.</summary>
        public SystemInfoUserInfo UserInfo { get; }

        /// <summary>The URL whitelist; null when the backend sent none.</summary>
        public List<WhiteList> WhiteListEntries { get; set; }

        /// <summary>The prefix of the navigation URLs of a portal server.</summary>
        public string URLPrefix { get; set; }

        /// <summary>
        /// The value of <paramref name="param"/>; null when the backend did not send it.
        /// </summary>
        public object GetValue(SystemInfoParamT param)
        {
            switch (param)
            {
                case SystemInfoParamT.SYSPARAM_USER:
                case SystemInfoParamT.SYSTEMINFO_PARAM_USER:
                    return UserInfo.User;
                case SystemInfoParamT.CLIENT:
                case SystemInfoParamT.SAP_CLIENT:
                case SystemInfoParamT.SYSPARAM_CLIENT:
                case SystemInfoParamT.SYSTEMINFO_PARAM_SAP_CLIENT:
                case SystemInfoParamT.ClientNo:
                    return UserInfo.Client;
                case SystemInfoParamT.LOGON_LANGUAGE:
                case SystemInfoParamT.Language:
                    return UserInfo.Language;
                case SystemInfoParamT.ROLES_KEY:
                    return UserInfo.RolesKey;
                case SystemInfoParamT.ROLES_TIMESTAMP:
                case SystemInfoParamT.navigationTimeStamp:
                    return UserInfo.RolesTimeStamp;
                case SystemInfoParamT.WELCOME_MESSAGE:
                    return UserInfo.WelcomeMessage;
                case SystemInfoParamT.BASEURL:
                case SystemInfoParamT.SYSPARAM_BASEURL:
                    return Configuration.BaseUrl;
                case SystemInfoParamT.FULL_BASEURL:
                case SystemInfoParamT.FullBaseUrl:
                    return Configuration.FullBaseUrl;
                case SystemInfoParamT.FULL_HOST:
                case SystemInfoParamT.SP_FULLHOST:
                case SystemInfoParamT.BaseHost:
                case SystemInfoParamT.UrlBase:
                case SystemInfoParamT.HOST:
                case SystemInfoParamT.HOST_URL:
                case SystemInfoParamT.SystemName:
                    return Configuration.FullHost;
                case SystemInfoParamT.UrlApplSuffix:
                    return Uri.TryCreate(Configuration.FullBaseUrl, UriKind.Absolute, out Uri fullBaseUrl) ? fullBaseUrl.AbsolutePath : null;
                case SystemInfoParamT.SP_URL_PREFIX:
                    return URLPrefix;
                case SystemInfoParamT.SID:
                case SystemInfoParamT.SystemId:
                    return Configuration.System.id;
                case SystemInfoParamT.RUNTIME_VERSION:
                    return Configuration.System.release;
            }
            foreach (string name in Enum.GetNames(typeof(SystemInfoParamT)))
            {
                if (Enum.Parse(typeof(SystemInfoParamT), name).Equals(param) && _params.TryGetValue(name, out string value))
                    return value;
            }
            return null;
        }

        /// <summary>
        /// Reads a system info answer; null when it is no well-formed XML.
        /// </summary>
        public static SystemInfo Parse(string xml)
        {
            var info = new SystemInfo();
            var doc = new XmlDocument { XmlResolver = null };
            try
            {
                using (var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
                {
                    doc.Load(reader);
                }
            }
            catch (XmlException e)
            {
                Log.LogException(e, "The system info is no valid XML");
                return null;
            }

            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                if (node.NodeType != XmlNodeType.Element)
                    continue;
                if (node.Name == "WHITELIST")
                    info.WhiteListEntries = node.ChildNodes.OfType<XmlElement>().Select(e => new WhiteList
                    {
                        Protocol = e["PROTOCOL"]?.InnerText,
                        Host = e["HOST"]?.InnerText,
                        Port = e["PORT"]?.InnerText,
                        Path = e["PATH"]?.InnerText,
                    }).ToList();
                else
                    info._params[node.Name] = node.InnerText;
            }

            info.UserInfo.User = info.First("SYSPARAM_USER", "SYSTEMINFO_PARAM_USER");
            info.UserInfo.Client = info.First("CLIENT", "SYSPARAM_CLIENT", "SAP_CLIENT", "SYSTEMINFO_PARAM_SAP_CLIENT");
            info.UserInfo.Language = info.First("LOGON_LANGUAGE", "Language");
            info.UserInfo.RolesKey = info.First("ROLES_KEY");
            info.UserInfo.RolesTimeStamp = info.First("ROLES_TIMESTAMP");
            info.UserInfo.WelcomeMessage = info.First("WELCOME_MESSAGE");
            info.Configuration.BaseUrl = info.First("BASEURL", "SYSPARAM_BASEURL");
            info.Configuration.FullBaseUrl = info.First("FULL_BASEURL", "FullBaseUrl");
            info.Configuration.FullHost = info.First("FULL_HOST", "FullHost");
            info.Configuration.System.id = info.First("SID", "SystemId", "SystemID");
            info.Configuration.System.release = info.First("RUNTIME_VERSION");
            int.TryParse(info.First("PATCH_LEVEL"), out int patchLevel);
            info.Configuration.PatchLevel = patchLevel;
            return info;
        }

        /// <summary>
        /// Lists the user, the configuration and every parameter.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder("SystemInfo: user=").Append(UserInfo.User).Append(", client=").Append(UserInfo.Client)
                .Append(", language=").Append(UserInfo.Language).Append(", system=").Append(Configuration.System.id)
                .Append(", fullBaseUrl=").Append(Configuration.FullBaseUrl);
            foreach (var pair in _params)
                sb.Append("\n  ").Append(pair.Key).Append('=').Append(pair.Value);
            return sb.ToString();
        }

        private string First(params string[] names)
        {
            foreach (string name in names)
            {
                if (_params.TryGetValue(name, out string value))
                    return value;
            }
            return null;
        }
    }

    /// <summary>
    /// The configuration part of a <see cref="SystemInfo"/>.
    /// </summary>
    public class SystemInfoConfiguration
    {
        /// <summary>The system the backend runs.</summary>
        public SystemInfoSystem System { get; } = new SystemInfoSystem();

        /// <summary>The path under which the client services of the backend run.</summary>
        public string BaseUrl { get; set; }

        /// <summary>The full URL of the client services of the backend.</summary>
        public string FullBaseUrl { get; set; }

        /// <summary>The scheme, host and port of the backend.</summary>
        public string FullHost { get; set; }

        /// <summary>The patch level of the client services of the backend.</summary>
        public int PatchLevel { get; set; }

        /// <summary>
        /// Takes <paramref name="url"/>, the URL the client reaches the backend by (e.g. through a web dispatcher),
        /// as full base URL and its scheme, host and port as full host.
        /// </summary>
        public void AdaptFullHost(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
                return;
            FullBaseUrl = url;
            FullHost = uri.Scheme + "://" + uri.Authority;
        }
    }

    /// <summary>
    /// The system a backend runs.
    /// </summary>
    public class SystemInfoSystem
    {
        /// <summary>The system id.</summary>
        public string id { get; set; }

        /// <summary>The kind of system.</summary>
        public string type { get; set; }

        /// <summary>The release.</summary>
        public string release { get; set; }
    }

    /// <summary>
    /// The logged-on user of a <see cref="SystemInfo"/>.
    /// </summary>
    public class SystemInfoUserInfo
    {
        /// <summary>The user.</summary>
        public string User { get; set; }

        /// <summary>The logon language.</summary>
        public string Language { get; set; }

        /// <summary>The client.</summary>
        public string Client { get; set; }

        /// <summary>The key of the user's roles; it changes when the roles change.</summary>
        public string RolesKey { get; set; }

        /// <summary>When the roles were last changed.</summary>
        public string RolesTimeStamp { get; set; }

        /// <summary>The welcome text for the user.</summary>
        public string WelcomeMessage { get; set; }
    }
}
