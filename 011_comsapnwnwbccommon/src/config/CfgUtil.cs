using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using com.sap.nw.nwbc.util.config;
using Microsoft.Win32;

namespace com.sap.nw.nwbc.config
{
    /// <summary>
    /// Locations of the options and landscape files and helpers around the options.
    /// </summary>
    public static class CfgUtil
    {
        /// <summary>
        /// Attributes an option carries in the administrator options file.
        /// </summary>
        public enum CustomAttributeID
        {
            Value,
            Final,
            /// <summary>The option cannot be changed in the user interface.</summary>
            ID_GUI,
            /// <summary>The option cannot be changed by the server.</summary>
            ID_SERVER,
        }

        /// <summary>
        /// A file location as configured.
        /// </summary>
        public sealed class FilePathInfo
        {
            internal FilePathInfo(string value)
            {
                Value = value;
            }

            /// <summary>
            /// The path; empty when none is configured.
            /// </summary>
            public string Value { get; }
        }

        /// <summary>
        /// The user options file ApplicationData/SAP/NWBC/NwbcOptions.xml.
        /// </summary>
        public static string UserConfigFilePath => Path.Combine(ConfigUtil.GetAppDataPath(true), "NwbcOptions.xml");

        // A machine-wide folder would suit the administrator file better, but CommonApplicationData is
        // /usr/share under Mono.
        /// <summary>
        /// The administrator options file ApplicationData/SAP/NWBC/NwbcAdminOptions.xml.
        /// </summary>
        public static string AdminConfigFilePath => Path.Combine(ConfigUtil.GetAppDataPath(true), "NwbcAdminOptions.xml");

        /// <summary>
        /// The local landscape file ApplicationData/SAP/COMMON/LocalLandscape.xml.
        /// </summary>
        public static Task<string> GetLandscapeLocalFilePath()
        {
            return Task.FromResult(Path.Combine(ConfigUtil.GetSapCommonPath(), "LocalLandscape.xml"));
        }

        /// <summary>
        /// The global landscape file: the option <see cref="CfgEnums.LANDSCAPE_GLOBAL_FILE"/>.
        /// </summary>
        public static async Task<FilePathInfo> GetLandscapeGlobalFilePath()
        {
            if (NwbcConfiguration.Instance == null)
                await NwbcConfiguration.Initialize();
            return new FilePathInfo((string)NwbcConfiguration.Instance.GetSingleProperty(CfgEnums.LANDSCAPE_GLOBAL_FILE).Value);
        }

        /// <summary>
        /// LocalApplicationData/SAP.
        /// </summary>
        public static string GetSapLocalAppDataPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SAP");
        }

        /// <summary>
        /// The version of the installed WebView2 runtime (per machine or per user); empty when none is installed.
        /// </summary>
        public static string GetEdgeRuntimeVersion()
        {
            const string clients = @"Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
            foreach (RegistryKey hive in new[] { Microsoft.Win32.Registry.LocalMachine, Microsoft.Win32.Registry.CurrentUser })
            {
                foreach (string path in new[] { @"SOFTWARE\WOW6432Node\" + clients, @"SOFTWARE\" + clients })
                {
                    using (RegistryKey key = hive.OpenSubKey(path))
                    {
                        string version = key?.GetValue("pv") as string;
                        if (!string.IsNullOrEmpty(version) && version != "0.0.0.0")
                            return version;
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Marks the URL of a portal transaction view as such: adds the parameter
        /// <see cref="util.FlpUtil.EpFlpTransactionViewPrefix"/>, so that its navigation goes through the transaction
        /// handling.
        /// </summary>
        public static string EnhanceUrlTransaction(string url)
        {
            if (url == null || url.Contains(util.FlpUtil.EpFlpTransactionViewPrefix))
                return url;
            util.BaseUrlUtil.AddUrlParameter(ref url, util.FlpUtil.EpFlpTransactionViewPrefix + "X");
            return url;
        }

        /// <summary>
        /// True when the option property <paramref name="propName"/> is kept in the database.
        /// </summary>
        public static bool IsPersistent(string propName, CfgOptions options)
        {
            return GetOption(propName, options)?.Persistent == true;
        }

        /// <summary>
        /// True when the option property <paramref name="propName"/> is read from the registry.
        /// </summary>
        public static bool IsRegistryProperty(string propName, CfgOptions options)
        {
            return GetOption(propName, options)?.Registry == true;
        }

        /// <summary>
        /// True when the option property <paramref name="propName"/> concerns the landscape files.
        /// </summary>
        public static bool IsLandscapeProperty(string propName, CfgOptions options)
        {
            return GetOption(propName, options)?.Landscape == true;
        }

        /// <summary>
        /// The name of the <see cref="CfgOptions"/> property that holds option <paramref name="id"/>.
        /// </summary>
        public static string GetMemberNameByPropertyID(CfgEnums id)
        {
            return CfgOptions.GetProperty(id).Name;
        }

        private static CfgOptionAttribute GetOption(string propName, CfgOptions options)
        {
            return options.GetType().GetProperty(propName)?.GetCustomAttribute<CfgOptionAttribute>();
        }
    }
}
