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
