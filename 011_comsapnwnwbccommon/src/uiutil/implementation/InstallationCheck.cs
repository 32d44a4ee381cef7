using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace com.sap.nw.nwbc.uiutil.implementation
{
    /// <summary>
    /// Checks the installation folder, the folder of the running program.
    /// </summary>
    public static class InstallationCheck
    {
        /// <summary>
        /// The program files the installation folder must hold: the console, the shared library and the programs the code starts.
        /// </summary>
        private static readonly string[] ExpectedFiles = { "NwbcConsole.exe", "com.sap.nw.nwbc.common.dll", "NWBC.exe", "NwbcProcessAgent.exe" };

        private static string InstallationFolder => AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Appends the installation folder and, for each expected program file, whether it is present and its file version.
        /// </summary>
        public static void CheckInstallationFolder(StringBuilder report)
        {
            report.AppendLine("Installation folder: " + InstallationFolder);
            foreach (string name in ExpectedFiles)
            {
                string path = Path.Combine(InstallationFolder, name);
                string state = File.Exists(path) ? "present  " + FileVersionInfo.GetVersionInfo(path).FileVersion : "missing";
                report.AppendLine("  " + name.PadRight(30) + state);
            }
        }

        /// <summary>
        /// Collects the assembly versions of the program's own assemblies (names starting with Nwbc or com.sap.nw.nwbc)
        /// into <paramref name="versions"/> (name -> version), read from the assembly files in the installation folder
        /// when <paramref name="readFiles"/> is set, else from the assemblies loaded into this process.
        /// </summary>
        /// <returns>A description of the differing versions, or "" when all versions are equal.</returns>
        public static string ConsistencyCheck(Dictionary<string, string> versions, bool readFiles)
        {
            IEnumerable<AssemblyName> assemblies = readFiles
                ? Directory.GetFiles(InstallationFolder).Where(f => f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)).Where(f => IsOwn(Path.GetFileName(f))).Select(AssemblyName.GetAssemblyName)
                : AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName()).Where(n => IsOwn(n.Name));
            foreach (AssemblyName assembly in assemblies)
                versions[assembly.Name] = assembly.Version.ToString();
            if (versions.Values.Distinct().Count() <= 1)
                return "";
            return "Assembly versions differ:" + Environment.NewLine + string.Join(Environment.NewLine, versions.Select(v => "  " + v.Key.PadRight(30) + v.Value));
        }

        private static bool IsOwn(string name)
        {
            return name.StartsWith("Nwbc", StringComparison.OrdinalIgnoreCase) || name.StartsWith("com.sap.nw.nwbc", StringComparison.OrdinalIgnoreCase);
        }
    }
}
