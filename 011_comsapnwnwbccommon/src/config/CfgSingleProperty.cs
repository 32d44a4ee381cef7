using System;
using System.IO;
using System.Xml.Linq;

namespace com.sap.nw.nwbc.config
{
    /// <summary>
    /// The value of one option as it applies; the static setters write the user options file.
    /// </summary>
    public class CfgSingleProperty
    {
        internal CfgSingleProperty(object value)
        {
            Value = value;
        }

        /// <summary>
        /// The option value (e.g. a boxed bool, a <see cref="NwbcTraceLevelID"/>, a string).
        /// </summary>
        public object Value { get; }

        /// <summary>
        /// The number of an enumeration value; 0 for other values.
        /// </summary>
        public int ValueId => Value is Enum ? Convert.ToInt32(Value) : 0;

        /// <summary>
        /// Stores <paramref name="value"/> for the option <paramref name="id"/> in the user options file.
        /// </summary>
        public static void Set(CfgEnums id, string value)
        {
            string path = CfgUtil.UserConfigFilePath;
            XDocument file = File.Exists(path) ? XDocument.Load(path) : new XDocument(new XElement("Options"));
            file.Root.SetElementValue(id.ToString(), value);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            file.Save(path);
        }

        /// <summary>
        /// Stores a yes/no option in the user options file.
        /// </summary>
        public static void Set(CfgEnums id, bool value)
        {
            Set(id, value ? "true" : "false");
        }
    }
}
