using System;

namespace com.sap.nw.nwbc.util.config
{
    /// <summary>
    /// A key of the machine-level configuration kept by <see cref="ConfigManager"/>, with its default.
    /// </summary>
    public sealed class ConfigEntry
    {
        /// <summary>
        /// Folder of the local database file; may contain %VAR% references. Default: LocalApplicationData/SAP/NWBC.
        /// </summary>
        public static readonly ConfigEntry DatabaseFileLocation = new ConfigEntry("DatabaseFileLocation", () => ConfigUtil.GetAppDataPath(false));

        /// <summary>
        /// The local data folder, which holds the database: the value of <see cref="DatabaseFileLocation"/>.
        /// </summary>
        public static readonly ConfigEntry LOCAL_APPDATA_FOLDER = new ConfigEntry("LOCAL_APPDATA_FOLDER", () => ConfigManager.Instance.ReadValue<string>(DatabaseFileLocation));

        /// <summary>
        /// The folder of the database file: the value of <see cref="DatabaseFileLocation"/>.
        /// </summary>
        public static readonly ConfigEntry LOCAL_DATABASE_FOLDER = new ConfigEntry("LOCAL_DATABASE_FOLDER", () => ConfigManager.Instance.ReadValue<string>(DatabaseFileLocation));

        /// <summary>
        /// URL parameters ("a=1&amp;b=2") added to the URLs of the connection's own server, for debugging. Default: none.
        /// </summary>
        public static readonly ConfigEntry OPP_EP_DEBUG_PARAMS = new ConfigEntry("OPP_EP_DEBUG_PARAMS", () => "");

        /// <summary>
        /// The support bits the client announces to the backend server, replacing its own. Default: none.
        /// </summary>
        public static readonly ConfigEntry BACKEND_SUPPORT_BITS = new ConfigEntry("BACKEND_SUPPORT_BITS", () => "");

        private readonly Func<object> _default;

        private ConfigEntry(string name, Func<object> defaultValue)
        {
            Name = name;
            _default = defaultValue;
        }

        /// <summary>
        /// The name under which the value is stored.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The default, computed at each call.
        /// </summary>
        public object DefaultValue => _default();
    }
}
