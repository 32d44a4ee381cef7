using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace com.sap.nw.nwbc.util
{
    /// <summary>
    /// Reads keys and values below one registry hive.
    /// </summary>
    public class Registry
    {
        private readonly RegistryKey _baseKey;
        private readonly string _rootPath;

        /// <summary>
        /// Wraps <paramref name="baseKey"/>; with <paramref name="use64BitView"/> on a 64-bit system the
        /// 64-bit view of that hive is read. Key paths are taken below <paramref name="rootPath"/> when it is set.
        /// </summary>
        public Registry(RegistryKey baseKey, bool use64BitView, string rootPath = null)
        {
            _baseKey = use64BitView && Environment.Is64BitOperatingSystem
                ? RegistryKey.OpenBaseKey((RegistryHive)Enum.Parse(typeof(RegistryHive), baseKey.Name.Substring("HKEY_".Length).Replace("_", ""), true), RegistryView.Registry64)
                : baseKey;
            _rootPath = rootPath;
        }

        /// <summary>
        /// The names of the subkeys of a key; empty when the key does not exist.
        /// </summary>
        public IEnumerable<string> GetSubfolderNames(string keyPath)
        {
            using (RegistryKey key = OpenKey(keyPath))
            {
                return key?.GetSubKeyNames() ?? new string[0];
            }
        }

        /// <summary>
        /// A value of a key as text; null when the key or the value does not exist.
        /// </summary>
        public string GetString(string keyPath, string valueName)
        {
            using (RegistryKey key = OpenKey(keyPath))
            {
                return key?.GetValue(valueName)?.ToString();
            }
        }

        /// <summary>
        /// Reads a value of a key; false when the key or the value does not exist.
        /// </summary>
        public bool TryGetValue(string keyPath, string valueName, out object value)
        {
            using (RegistryKey key = OpenKey(keyPath))
            {
                value = key?.GetValue(valueName);
                return value != null;
            }
        }

        private RegistryKey OpenKey(string keyPath)
        {
            return _baseKey.OpenSubKey(string.IsNullOrEmpty(_rootPath) ? keyPath : _rootPath + "\\" + keyPath);
        }
    }
}
