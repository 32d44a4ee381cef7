using System;
using System.Security;
using System.Xml.Linq;
using com.sap.nw.nwbc.model.landscape;

namespace com.sap.nw.nwbc.config.ServiceLandscape
{
    /// <summary>
    /// A backend system of the landscape that the client connects to over HTTP. In a landscape file it is an element
    /// <c>Service</c> whose attributes carry the properties below (the proxy password is never written).
    /// </summary>
    public class LandscapeServiceNwbc : IHttpLandscapeService
    {
        /// <summary>The id of the entry; a new entry gets a new id.</summary>
        public string GUID { get; set; } = Guid.NewGuid().ToString();

        /// <summary>The name shown for the entry.</summary>
        public string Name { get; set; }

        /// <summary>The kind of service.</summary>
        public NwbcConnectionTypeID Type { get; set; }

        /// <summary>The URL of the backend.</summary>
        public string Url { get; set; }

        /// <summary>The user that logs on.</summary>
        public string User { get; set; }

        /// <summary>The logon language.</summary>
        public string Language { get; set; }

        /// <summary>The client of the backend.</summary>
        public string Client { get; set; }

        /// <summary>The system id of the backend.</summary>
        public string SystemID { get; set; }

        /// <summary>True when the entry is not listed to the user.</summary>
        public bool IsInvisible { get; set; }

        /// <summary>True for an entry made at run time for one start of the client.</summary>
        public bool IsTemporary { get; set; }

        /// <summary>True when the local landscape writes the entry to its file.</summary>
        public bool ToBeSaved { get; set; }

        /// <summary>True for an entry of the global landscape.</summary>
        public bool CreatedByAdmin { get; internal set; }

        /// <summary>The single sign-on parameter a portal server hands to logon and logoff calls.</summary>
        public string SsoParameter { get; set; }

        /// <summary>The filter id of the portal content.</summary>
        public string PortalFilterId { get; set; }

        /// <summary>The user for a proxy host.</summary>
        public string ProxyUser { get; set; }

        /// <summary>The password for a proxy host; kept in memory only.</summary>
        public SecureString ProxyPassword { get; set; }

        /// <summary>True when the URL goes through at least one web dispatcher.</summary>
        public bool UsesWebDispatcher { get; set; }

        /// <summary>The id of the landscape entry that describes the system for the GUI scripting client.</summary>
        public string SaplogonDescr { get; set; }

        /// <summary>Whether the secure login client must run before the logon; null when not set.</summary>
        public bool? UseSecureLoginClient { get; set; }

        internal XElement ToXml()
        {
            var e = new XElement("Service");
            void Set(string name, object value)
            {
                if (value != null && value.ToString().Length > 0)
                    e.SetAttributeValue(name, value);
            }
            Set("uuid", GUID);
            Set("name", Name);
            Set("type", Type);
            Set("url", Url);
            Set("user", User);
            Set("language", Language);
            Set("client", Client);
            Set("systemid", SystemID);
            Set("invisible", IsInvisible ? "1" : null);
            Set("temporary", IsTemporary ? "1" : null);
            Set("sso", SsoParameter);
            Set("portalfilter", PortalFilterId);
            Set("proxyuser", ProxyUser);
            Set("webdispatcher", UsesWebDispatcher ? "1" : null);
            Set("saplogondescr", SaplogonDescr);
            Set("securelogin", UseSecureLoginClient.HasValue ? (UseSecureLoginClient.Value ? "1" : "0") : null);
            return e;
        }

        internal static LandscapeServiceNwbc FromXml(XElement e, bool createdByAdmin)
        {
            string Get(string name) => (string)e.Attribute(name);
            Enum.TryParse(Get("type"), out NwbcConnectionTypeID type);
            string secureLogin = Get("securelogin");
            return new LandscapeServiceNwbc
            {
                GUID = Get("uuid") ?? Guid.NewGuid().ToString(),
                Name = Get("name"),
                Type = type,
                Url = Get("url"),
                User = Get("user"),
                Language = Get("language"),
                Client = Get("client"),
                SystemID = Get("systemid"),
                IsInvisible = Get("invisible") == "1",
                IsTemporary = Get("temporary") == "1",
                SsoParameter = Get("sso"),
                PortalFilterId = Get("portalfilter"),
                ProxyUser = Get("proxyuser"),
                UsesWebDispatcher = Get("webdispatcher") == "1",
                SaplogonDescr = Get("saplogondescr"),
                UseSecureLoginClient = secureLogin == null ? (bool?)null : secureLogin == "1",
                ToBeSaved = !createdByAdmin,
                CreatedByAdmin = createdByAdmin,
            };
        }
    }
}
