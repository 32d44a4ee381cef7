/*
 * Prints a block of labelled paths: installed component folders read from the registry, the
 * running executable and the user data folders. It also prints the trace, cache, database and
 * option file locations and both landscape configuration files. Each section is a blank line plus
 * an underlined heading followed by its value, with `?? ""` keeping a null from being passed to
 * the console. The landscape file paths are fetched asynchronously, which is why the method
 * awaits.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.cache;
using com.sap.nw.nwbc.util.config;
using com.sap.nw.nwbc.util.sqlite;
using com.sap.nw.nwbc.util.trace;
using NwbcConstants;
using NwbcConsole.BaseConsole;
using NwbcConsole.Commands.Base;
using static NwbcConsole.Util.Enums;

namespace NwbcConsole.Commands.Implementation
{
    public class CmdPaths : AbstractCommand
    {
        /// <summary>
        /// Key and value names read from HKEY_LOCAL_MACHINE. The key lies in the WOW6432Node
        /// branch, where Windows keeps 32-bit registry entries on 64-bit systems.
        /// </summary>
        private const string SAP_SHARED_PATH = "Software\\WOW6432Node\\SAP\\SAP Shared";
        private const string SAP_DEST_DIR = "SAPDestDir";

        public CmdPaths()
        {
            Name = "PATHS";
            QuickHelp = "Displays important paths which are used by SAP Business Client.";
            FullHelp = "PATHS";
        }

        /// <summary>
        /// Prints all important paths which environment variables are connected to
        /// </summary>
        /// <param name="attributes"></param>
        /// <returns></returns>
        public override async Task<CmdResult> ExecuteAsync(System.Collections.Generic.List<CommandAttribute> attributes)
        {
            var cmdResult = new CmdResult();
            if (!CheckPermissibility(cmdResult, attributes))
                return cmdResult;

            BcConsole.WriteLine();
            BcConsole.WriteUnderLine("Installed Version(s)");

            // Print current component paths
            var reg = new com.sap.nw.nwbc.util.Registry(Microsoft.Win32.Registry.LocalMachine, true, null);
            // Each subkey is one installed component, and each has its own version and destination
            // directory values.
            var components = reg.GetSubfolderNames(SAP_SHARED_PATH);
            foreach (var component in components)
            {
                var version = reg.GetString(
                    Path.Combine(SAP_SHARED_PATH, component),
                    SharedRegistryConstants.VERSION);
                var path = reg.GetString(
                    Path.Combine(SAP_SHARED_PATH, component),
                    SAP_DEST_DIR);
                // A component lacking either value is skipped. The version is read only for this
                // filter and is never printed.
                if (string.IsNullOrEmpty(version) || string.IsNullOrEmpty(path))
                    continue;
                BcConsole.WriteLine($"{path}");
            }

            BcConsole.WriteLine();
            BcConsole.WriteUnderLine("Current Executable");
            // The location of the running assembly's file.
            BcConsole.WriteLine((Assembly.GetExecutingAssembly().Location) ?? "");

            BcConsole.WriteLine();
            BcConsole.WriteUnderLine("User Directories");
            // The roaming folder comes first, then the local one, each with the same relative
            // subfolder appended.
            BcConsole.WriteLine((Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"SAP\NWBC")) ?? "");
            BcConsole.WriteLine((Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"SAP\NWBC")) ?? "");

            BcConsole.WriteLine();
            BcConsole.WriteUnderLine("Traces");
            BcConsole.WriteLine((LogInfrastructure.GetLogFolder()) ?? "");

            BcConsole.WriteLine();
            BcConsole.WriteUnderLine("Cache location");
            BcConsole.WriteLine((CacheManagerFactory.CacheLocation) ?? "");

            BcConsole.WriteLine();
            BcConsole.WriteUnderLine("Database file location");
            // Get Database file location
            string prefs = ConfigManager.Instance.ReadValue<string>(ConfigEntry.LOCAL_APPDATA_FOLDER);
            // The configured folder may contain variables such as %LOCALAPPDATA%, which are
            // expanded before the database file name is appended.
            prefs = System.Environment.ExpandEnvironmentVariables(prefs);
            var dbPath = Path.Combine(prefs, SqliteWrapper._dbName);
            BcConsole.WriteLine((dbPath) ?? "");

            BcConsole.WriteLine();
            BcConsole.WriteUnderLine("User options");
            BcConsole.WriteLine((CfgUtil.UserConfigFilePath) ?? "");

            BcConsole.WriteLine();
            BcConsole.WriteUnderLine("Administrator options");
            BcConsole.WriteLine((CfgUtil.AdminConfigFilePath) ?? "");

            BcConsole.WriteLine();
            BcConsole.WriteUnderLine("User configuration file");
            var localLandscapeFile = await CfgUtil.GetLandscapeLocalFilePath();
            BcConsole.WriteLine((localLandscapeFile) ?? "");

            BcConsole.WriteLine();
            BcConsole.WriteUnderLine("Administrator configuration file");
            var globalLandscapeFile = await CfgUtil.GetLandscapeGlobalFilePath();
            // The global lookup returns a wrapper, so its path is read from Value.
            BcConsole.WriteLine((globalLandscapeFile.Value) ?? "");

            return cmdResult;
        }
    }
}
