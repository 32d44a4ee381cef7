using System;
using System.IO;
using System.Xml.Linq;

namespace com.sap.nw.nwbc.config
{
    /// <summary>
    /// The value of one option as it applies.
    /// </summary>
    public class CfgProperty
    {
        internal CfgProperty(object value)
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
    }

    /// <summary>
    /// The value of one option as it applies; the static getters read the loaded configuration, the static
    /// setters write the user options file.
    /// </summary>
    public class CfgSingleProperty : CfgProperty
    {
        internal CfgSingleProperty(object value) : base(value)
        {
        }

        /// <summary>
        /// The value that applies to option <paramref name="id"/> (see <see cref="NwbcConfiguration.GetSingleProperty"/>).
        /// </summary>
        public static object Get(CfgEnums id)
        {
            return NwbcConfiguration.Instance.GetSingleProperty(id).Value;
        }

        /// <summary>
        /// The value that applies to option <paramref name="id"/>, as <typeparamref name="T"/>.
        /// </summary>
        public static T Get<T>(CfgEnums id)
        {
            return (T)Get(id);
        }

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
