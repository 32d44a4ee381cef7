using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace com.sap.nw.nwbc.config
{
    /// <summary>
    /// The options of the user and administrator options files.
    /// </summary>
    public class NwbcConfiguration
    {
        /// <summary>
        /// The configuration loaded by the last <see cref="Initialize"/>; null before.
        /// </summary>
        public static NwbcConfiguration Instance { get; private set; }

        /// <summary>
        /// The options set by the user options file.
        /// </summary>
        public CfgOptions SingleOptionsByUser { get; private set; }

        /// <summary>
        /// The options of the administrator options file in file order: "&lt;id&gt;~Final" (true; only for final
        /// options) followed by "&lt;id&gt;~Value". Values of known ids are typed like their option, others are text.
        /// </summary>
        public Dictionary<string, object> SingleOptionsByAdmin { get; } = new Dictionary<string, object>();

        /// <summary>
        /// Loads both options files into a new <see cref="Instance"/>. <paramref name="context"/> is not used here.
        /// </summary>
        public static Task Initialize(object context = null)
        {
            var configuration = new NwbcConfiguration { SingleOptionsByUser = CfgOptions.Load(Read(CfgUtil.UserConfigFilePath)) };
            foreach (XElement element in Read(CfgUtil.AdminConfigFilePath)?.Root.Elements() ?? Enumerable.Empty<XElement>())
            {
                string name = element.Name.LocalName;
                bool known = Enum.TryParse(name, out CfgEnums id);
                if ((bool?)element.Attribute(CfgUtil.CustomAttributeID.Final.ToString()) == true)
                    configuration.SingleOptionsByAdmin[name + "~" + CfgUtil.CustomAttributeID.Final] = true;
                configuration.SingleOptionsByAdmin[name + "~" + CfgUtil.CustomAttributeID.Value] = known ? CfgOptions.Parse(id, element.Value) : element.Value;
            }
            Instance = configuration;
            return Task.CompletedTask;
        }

        /// <summary>
        /// The value that applies to option <paramref name="id"/>: a final administrator value, else the user
        /// value, else the administrator value, else the default.
        /// </summary>
        public CfgSingleProperty GetSingleProperty(CfgEnums id)
        {
            SingleOptionsByAdmin.TryGetValue(id + "~" + CfgUtil.CustomAttributeID.Value, out object admin);
            bool final = SingleOptionsByAdmin.ContainsKey(id + "~" + CfgUtil.CustomAttributeID.Final);
            PropertyInfo property = CfgOptions.GetProperty(id);
            object user = property.GetValue(SingleOptionsByUser);
            return new CfgSingleProperty((final ? admin : null) ?? user ?? admin ?? property.GetCustomAttribute<CfgOptionAttribute>().DefaultValue);
        }

        private static XDocument Read(string path)
        {
            return File.Exists(path) ? XDocument.Load(path) : null;
        }
    }
}
