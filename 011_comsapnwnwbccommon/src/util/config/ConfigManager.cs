using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace com.sap.nw.nwbc.util.config
{
    /// <summary>
    /// Reads and stores the machine-level configuration (<see cref="ConfigEntry"/> keys) in a key=value file.
    /// </summary>
    public class ConfigManager
    {
        private readonly Dictionary<ConfigEntry, ConfigSetting> _settings = new Dictionary<ConfigEntry, ConfigSetting>();

        /// <summary>
        /// The single instance.
        /// </summary>
        public static ConfigManager Instance { get; } = new ConfigManager();

        // A machine-level file would belong under CommonApplicationData, which is /usr/share under Mono;
        // the per-user ApplicationData/SAP/NWBC is used instead.
        private static string FilePath => Path.Combine(ConfigUtil.GetAppDataPath(true), "NwbcConfig.txt");

        /// <summary>
        /// The stored value of <paramref name="key"/> converted to <typeparamref name="T"/>, else its default.
        /// </summary>
        public T ReadValue<T>(ConfigEntry key)
        {
            object value = Load().TryGetValue(key.Name, out string stored) ? stored : key.DefaultValue;
            return (T)Convert.ChangeType(value, typeof(T));
        }

        /// <summary>
        /// The setting of <paramref name="key"/>, holding its current value until <see cref="ApplyValue"/>.
        /// </summary>
        public ConfigSetting GetSetting(ConfigEntry key)
        {
            if (!_settings.TryGetValue(key, out ConfigSetting setting))
                _settings[key] = setting = new ConfigSetting(ReadValue<string>(key));
            return setting;
        }

        /// <summary>
        /// Stores the value of the setting of <paramref name="key"/>.
        /// </summary>
        public void ApplyValue(ConfigEntry key)
        {
            Dictionary<string, string> values = Load();
            values[key.Name] = Convert.ToString(GetSetting(key).Value);
            Save(values);
        }

        /// <summary>
        /// Removes the stored value of <paramref name="key"/>, so that its default applies.
        /// </summary>
        public void RemoveValue(ConfigEntry key)
        {
            Dictionary<string, string> values = Load();
            if (values.Remove(key.Name))
                Save(values);
            _settings.Remove(key);
        }

        private static Dictionary<string, string> Load()
        {
            var values = new Dictionary<string, string>();
            if (File.Exists(FilePath))
            {
                foreach (string line in File.ReadAllLines(FilePath).Where(l => l.Contains("=")))
                    values[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
            }
            return values;
        }

        private static void Save(Dictionary<string, string> values)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, values.Select(v => v.Key + "=" + v.Value));
        }
    }
}
