using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.sqlite;
using com.sap.nw.nwbc.util.sqlite.DataRecords;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.settings
{
    /// <summary>
    /// Settings: the database's Settings table, and external settings kept outside the database in the text file
    /// ApplicationData\SAP\NWBC\ExternalSettings.txt (one "key=value" line each).
    /// </summary>
    public static class Settings
    {
        // Enums whose member names are converted into each other by numeric value.
        private static readonly Type[] _pairedEnums = { typeof(TraceLevel), typeof(NwbcTraceLevelID) };

        private static string UserFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SAP", "NWBC");

        private static string ExternalFile => Path.Combine(UserFolder, "ExternalSettings.txt");

        /// <summary>
        /// The scope of the users last logged on to each connection (key: the connection's landscape id).
        /// </summary>
        public const string ConnectionUsers = "ConnectionUsers";

        /// <summary>
        /// Reads a setting of the database; <paramref name="defaultValue"/> when it is not stored.
        /// </summary>
        public static string Fetch(string key, string defaultValue, string scope)
        {
            SettingsRecord record = SqliteWrapper.Instance.Query<SettingsRecord>(
                "SELECT * FROM Settings WHERE ScopeName = @p0 AND Key = @p1 ORDER BY Id DESC LIMIT 1", scope ?? "", key).FirstOrDefault();
            return record != null ? record.Value : defaultValue;
        }

        /// <summary>
        /// Reads a setting of the database converted to <typeparamref name="T"/>; <paramref name="defaultValue"/>
        /// when it is not stored or does not convert.
        /// </summary>
        public static T Fetch<T>(string key, T defaultValue, string scope)
        {
            string value = Fetch(key, null, scope);
            if (value == null)
                return defaultValue;
            try
            {
                return typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), value) : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Cannot read setting " + key);
                return defaultValue;
            }
        }

        /// <summary>
        /// Writes a setting of the database, replacing its former value.
        /// </summary>
        public static void Store(string key, string value, string scope)
        {
            SqliteWrapper.Instance.Execute("DELETE FROM Settings WHERE ScopeName = @p0 AND Key = @p1", scope ?? "", key);
            SqliteWrapper.Instance.Execute("INSERT INTO Settings (ScopeName, Key, Value) VALUES (@p0, @p1, @p2)", scope ?? "", key, value);
        }

        /// <summary>
        /// Reads an external setting converted to <typeparamref name="T"/>; an enum value may be stored as its name,
        /// its number, or the name of a paired enum's member with the same number.
        /// </summary>
        /// <param name="key">The setting's key.</param>
        /// <param name="defaultValue">Returned when the setting is absent or does not convert.</param>
        /// <param name="scope">Prefix of the key ("scope.key"); "" = none.</param>
        public static Task<T> FetchExternal<T>(string key, T defaultValue, string scope = "")
        {
            try
            {
                string name = scope.IsSet() ? scope + "." + key : key;
                string line = File.Exists(ExternalFile) ? File.ReadAllLines(ExternalFile).LastOrDefault(l => l.StartsWith(name + "=")) : null;
                if (line == null)
                {
                    return Task.FromResult(defaultValue);
                }
                string value = line.Substring(name.Length + 1);
                if (!typeof(T).IsEnum)
                {
                    return Task.FromResult((T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture));
                }
                Type source = new[] { typeof(T) }.Concat(_pairedEnums).FirstOrDefault(e => Enum.IsDefined(e, value));
                long number = source != null ? Convert.ToInt64(Enum.Parse(source, value)) : long.Parse(value, CultureInfo.InvariantCulture);
                return Task.FromResult((T)Enum.ToObject(typeof(T), number));
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Cannot read external setting " + key);
                return Task.FromResult(defaultValue);
            }
        }

        /// <summary>
        /// Writes an external setting, replacing its former value.
        /// </summary>
        public static Task StoreExternal(string key, string value)
        {
            Directory.CreateDirectory(UserFolder);
            string[] lines = File.Exists(ExternalFile) ? File.ReadAllLines(ExternalFile) : new string[0];
            File.WriteAllLines(ExternalFile, lines.Where(l => !l.StartsWith(key + "=")).Concat(new[] { key + "=" + value }));
            return Task.FromResult(0);
        }

        /// <summary>
        /// Deletes the settings records of the database and, if asked, the local *.settings.dll files
        /// in ApplicationData\SAP\NWBC.
        /// </summary>
        /// <param name="includeLocalFiles">Also delete the *.settings.dll files.</param>
        /// <param name="scopeName">Only the records of this scope; "" = all.</param>
        /// <returns>true when done.</returns>
        public static Task<bool> DeleteAllSettings(bool includeLocalFiles, string scopeName)
        {
            SqliteWrapper.Instance.Execute("DELETE FROM Settings WHERE @p0 = '' OR ScopeName = @p0", scopeName ?? "");
            if (includeLocalFiles && Directory.Exists(UserFolder))
            {
                foreach (string file in Directory.GetFiles(UserFolder, "*.settings.dll"))
                {
                    File.Delete(file);
                }
            }
            return Task.FromResult(true);
        }
    }
}
