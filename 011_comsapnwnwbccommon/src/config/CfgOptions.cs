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
