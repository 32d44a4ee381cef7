using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace com.sap.nw.nwbc.config
{
    /// <summary>
    /// The options set in the user options file; a property is null when the file does not set it.
    /// </summary>
    public class CfgOptions
    {
        [CfgOption(CfgEnums.GLOBAL_TRACE_LEVEL, NwbcTraceLevelID.NWBC_TRACE_LEVEL_OFF)]
        public NwbcTraceLevelID? GlobalTraceLevel { get; set; }

        [CfgOption(CfgEnums.HTTP_TRACE_ENABLED, false)]
        public bool? HttpTraceEnabled { get; set; }

        [CfgOption(CfgEnums.SQLITE_TRACE_ENABLED, false)]
        public bool? SqliteTraceEnabled { get; set; }

        /// <summary>
        /// Path of the global landscape file; empty when there is none.
        /// </summary>
        [CfgOption(CfgEnums.LANDSCAPE_GLOBAL_FILE, "", Landscape = true)]
        public string GlobalLandscapeFile { get; set; }

        /// <summary>
        /// The browser control that shows pages.
        /// </summary>
        [CfgOption(CfgEnums.DOUM_BROWSER_TYPE, BrowserType.Edge)]
        public BrowserType? DoumBrowserType { get; set; }

        /// <summary>
        /// The user of the last logon to a connection is not remembered.
        /// </summary>
        [CfgOption(CfgEnums.NWBC_DONT_STORE_LAST_USER, false)]
        public bool? DontStoreLastUser { get; set; }

        /// <summary>
        /// The menu of the backend server (SAP menu) is shown instead of the user's role menu.
        /// </summary>
        [CfgOption(CfgEnums.NWBC_SAP_MENU, false)]
        public bool? SapMenu { get; set; }

        /// <summary>
        /// URL path prefixes of the client's service on the backend servers, tried first and in this order
        /// (in an options file: separated by ';').
        /// </summary>
        [CfgOption(CfgEnums.NWBC_SYSTEM_BASE_URL_PREFIXES_ORDERED_LIST, null)]
        public string[] SystemBaseUrlPrefixes { get; set; }

        /// <summary>
        /// The alternative way to find the base URL of older backend servers.
        /// </summary>
        [CfgOption(CfgEnums.NWBC_USE_ALTERNATIVE_BASEURL_STRATEGY_FOR_NWBC8, false)]
        public bool? UseAlternativeBaseUrlStrategy { get; set; }

        /// <summary>
        /// Requests that probe a backend server carry the cookies already stored for it.
        /// </summary>
        [CfgOption(CfgEnums.NWBC_USE_SSO_TOKEN, false)]
        public bool? UseSsoToken { get; set; }

        /// <summary>
        /// Size in MB of the navigation tree cache; answers at least this large are kept as streams.
        /// </summary>
        [CfgOption(CfgEnums.NAV_TREE_CACHE_SIZE, 10)]
        public int? NavTreeCacheSize { get; set; }

        /// <summary>
        /// HTML pages answered instead of a navigation tree count as failures.
        /// </summary>
        [CfgOption(CfgEnums.ENTERPRISE_PORTAL, false)]
        public bool? EnterprisePortal { get; set; }

        /// <summary>
        /// Nodes without a URL open the client's own service map.
        /// </summary>
        [CfgOption(CfgEnums.HasNativeServiceMap, false)]
        public bool? HasNativeServiceMap { get; set; }

        /// <summary>
        /// The logon uses <see cref="ClientLanguage"/> as its language.
        /// </summary>
        [CfgOption(CfgEnums.APPEND_UI_LANG, false)]
        public bool? AppendUiLanguage { get; set; }

        /// <summary>
        /// The language of the client.
        /// </summary>
        [CfgOption(CfgEnums.CLIENT_LANGUAGE, NwbcClientLanguage.Default)]
        public NwbcClientLanguage? ClientLanguage { get; set; }

        /// <summary>
        /// The default of the option held by the property <paramref name="propertyName"/>; null for other properties.
        /// </summary>
        public object GetObjectsDefaultValueByCustomAttribute(string propertyName)
        {
            return GetType().GetProperty(propertyName)?.GetCustomAttribute<CfgOptionAttribute>()?.DefaultValue;
        }

        /// <summary>
        /// The property that holds the option <paramref name="id"/>.
        /// </summary>
        internal static PropertyInfo GetProperty(CfgEnums id)
        {
            return typeof(CfgOptions).GetProperties().First(p => p.GetCustomAttribute<CfgOptionAttribute>()?.Id == id);
        }

        /// <summary>
        /// Converts an options file text to the type of the option <paramref name="id"/>.
        /// </summary>
        internal static object Parse(CfgEnums id, string text)
        {
            Type type = GetProperty(id).PropertyType;
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string[]))
                return text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim()).ToArray();
            return type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the options set in a file (root element with one child element per option, named by its id).
        /// </summary>
        internal static CfgOptions Load(XDocument file)
        {
            var options = new CfgOptions();
            foreach (XElement element in file?.Root.Elements() ?? Enumerable.Empty<XElement>())
            {
                if (Enum.TryParse(element.Name.LocalName, out CfgEnums id))
                    GetProperty(id).SetValue(options, Parse(id, element.Value));
            }
            return options;
        }
    }
}
