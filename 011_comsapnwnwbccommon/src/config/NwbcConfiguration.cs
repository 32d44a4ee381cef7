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

        /// <summary>
        /// The value of option <paramref name="id"/>: with <paramref name="withDefault"/> the value that applies
        /// (see <see cref="GetSingleProperty"/>), else only a value set by an options file (null when none is set).
        /// </summary>
        public object GetSinglePropertyValue(CfgEnums id, bool withDefault)
        {
            if (withDefault)
                return GetSingleProperty(id).Value;
            SingleOptionsByAdmin.TryGetValue(id + "~" + CfgUtil.CustomAttributeID.Value, out object admin);
            bool final = SingleOptionsByAdmin.ContainsKey(id + "~" + CfgUtil.CustomAttributeID.Final);
            object user = CfgOptions.GetProperty(id).GetValue(SingleOptionsByUser);
            return (final ? admin : null) ?? user ?? admin;
        }

        /// <summary>
        /// The value that applies to the option named <paramref name="name"/> (its id, case-insensitive); null for
        /// an unknown name.
        /// </summary>
        public object GetSinglePropertyValueByString(string name)
        {
            return Enum.TryParse(name, true, out CfgEnums id) && Enum.IsDefined(typeof(CfgEnums), id) ? GetSingleProperty(id).Value : null;
        }

        /// <summary>
        /// Attributes given to options for the running session only, by "&lt;id&gt;~&lt;attribute&gt;".
        /// </summary>
        public Dictionary<string, bool> TemporarelyPropertyAttributes { get; } = new Dictionary<string, bool>();

        /// <summary>
        /// Gives option <paramref name="id"/> the attribute <paramref name="attribute"/> for the running session.
        /// </summary>
        public void SetTemporarelyPropertyAttribute(CfgEnums id, CfgUtil.CustomAttributeID attribute, bool value)
        {
            lock (TemporarelyPropertyAttributes)
                TemporarelyPropertyAttributes[id + "~" + attribute] = value;
        }

        /// <summary>
        /// Makes the choice of the SAP menu (<see cref="CfgEnums.NWBC_SAP_MENU"/>) read-only for the running session.
        /// </summary>
        public void SetSapEasyAccessToReadOnly()
        {
            SetTemporarelyPropertyAttribute(CfgEnums.NWBC_SAP_MENU, CfgUtil.CustomAttributeID.ID_GUI, true);
            SetTemporarelyPropertyAttribute(CfgEnums.NWBC_SAP_MENU, CfgUtil.CustomAttributeID.ID_SERVER, true);
        }

        /// <summary>
        /// Shows <paramref name="text"/> as an error in a modal dialog on the user-interface thread and ends the
        /// client once it is closed. <paramref name="flag"/> is accepted for the callers; no behaviour is known for it.
        /// </summary>
        public void ShowMessageBoxAndCloseClient(string text, string title, bool flag)
        {
            util.trace.Log.Error("Closing the client: ", title, ": ", text);
            uiutil.api.UI.Thread.BeginRun((state, args) =>
            {
                model.runtime.RuntimeServices.UiCallbacks.ShowModalDialog(1, title, text, 1); // message type and buttons (1 = STATUS_OK) as the error dialogs of the runtime use them
                Environment.Exit(1);
            });
        }

        private static XDocument Read(string path)
        {
            return File.Exists(path) ? XDocument.Load(path) : null;
        }
    }
}
