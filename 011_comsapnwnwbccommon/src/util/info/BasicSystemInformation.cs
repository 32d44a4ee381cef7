using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace com.sap.nw.nwbc.util.info
{
    /// <summary>
    /// Information about this machine and process, as tables for the console and the trace file.
    /// </summary>
    public static class BasicSystemInformation
    {
        /// <summary>
        /// A titled table of text cells.
        /// </summary>
        public class Table
        {
            private readonly string _title;
            private readonly List<string[]> _rows = new List<string[]>();

            internal Table(string title, params string[] columnNames)
            {
                _title = title;
                if (columnNames.Length > 0)
                    _rows.Add(columnNames);
            }

            internal Table Add(params object[] cells)
            {
                _rows.Add(cells.Select(c => Convert.ToString(c, CultureInfo.InvariantCulture) ?? "").ToArray());
                return this;
            }

            /// <summary>
            /// Calls <paramref name="writeLine"/> once per line with that line's cells (strings, padded to column width):
            /// the title, the column names if any, the rows and an empty line.
            /// </summary>
            public void Dump(Action<object[]> writeLine)
            {
                writeLine(new object[] { _title });
                int columns = _rows.Max(r => r.Length);
                int[] widths = Enumerable.Range(0, columns).Select(i => _rows.Max(r => i < r.Length ? r[i].Length : 0)).ToArray();
                foreach (string[] row in _rows)
                    writeLine(row.Select((cell, i) => (i == 0 ? "  " : "") + (i < row.Length - 1 ? cell.PadRight(widths[i] + 2) : cell)).ToArray<object>());
                writeLine(new object[0]);
            }
        }

        /// <summary>
        /// The version of the client (major.minor.build of this library's assembly version).
        /// </summary>
        public static string FormattedClientVersion => typeof(BasicSystemInformation).Assembly.GetName().Version.ToString(3);

        /// <summary>
        /// The version of the installed Internet Explorer (its registry entry); "none" without one.
        /// </summary>
        public static string InstalledInternetExplorer
        {
            get
            {
                Registry registry = new Registry(Microsoft.Win32.Registry.LocalMachine, false);
                const string key = @"SOFTWARE\Microsoft\Internet Explorer";
                return registry.GetString(key, "svcVersion") ?? registry.GetString(key, "Version") ?? "none";
            }
        }

        /// <summary>
        /// The user agent string the Internet Explorer engine of this process sends by default.
        /// </summary>
        public static string GetOriginalUserAgent()
        {
            int size = 256;
            StringBuilder agent = new StringBuilder(size);
            // A buffer too small fails and reports the size needed.
            if (ObtainUserAgentString(0, agent, ref size) != 0)
            {
                agent = new StringBuilder(size);
                ObtainUserAgentString(0, agent, ref size);
            }
            return agent.ToString();
        }

        [DllImport("urlmon.dll", CharSet = CharSet.Ansi)]
        private static extern int ObtainUserAgentString(int dwOption, StringBuilder pcszUAOut, ref int cbSize);

        /// <summary>
        /// Reads the system information now: operating system, process, memory, culture and time zone,
        /// user and environment, the loaded program assemblies and the disks.
        /// </summary>
        public static List<Table> GetAllSystemInfos()
        {
            Process process = Process.GetCurrentProcess();
            TimeZoneInfo zone = TimeZoneInfo.Local;
            return new List<Table>
            {
                new Table("Operating system")
                    .Add("Version", Environment.OSVersion.VersionString)
                    .Add("Architecture", RuntimeInformation.OSArchitecture)
                    .Add("64-bit", Environment.Is64BitOperatingSystem)
                    .Add("Machine", Environment.MachineName)
                    .Add("Processors", Environment.ProcessorCount),
                new Table("Process")
                    .Add("Id", process.Id)
                    .Add("Started", process.StartTime.ToString("yyyy-MM-dd HH:mm:ss"))
                    .Add("64-bit", Environment.Is64BitProcess)
                    .Add("Runtime", RuntimeInformation.FrameworkDescription)
                    .Add("CLR version", Environment.Version)
                    .Add("Command line", Environment.CommandLine),
                new Table("Memory")
                    .Add("Working set", Megabytes(process.WorkingSet64))
                    .Add("Peak working set", Megabytes(process.PeakWorkingSet64))
                    .Add("Private memory", Megabytes(process.PrivateMemorySize64))
                    .Add("Virtual memory", Megabytes(process.VirtualMemorySize64))
                    .Add("Managed heap", Megabytes(GC.GetTotalMemory(false))),
                new Table("Culture and time zone")
                    .Add("Culture", CultureInfo.CurrentCulture.DisplayName)
                    .Add("UI culture", CultureInfo.CurrentUICulture.DisplayName)
                    .Add("Time zone", zone.Id + " (" + zone.DisplayName + ")")
                    .Add("UTC offset", zone.GetUtcOffset(DateTime.Now))
                    .Add("Local time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")),
                new Table("User and environment")
                    .Add("User", Environment.UserDomainName + "\\" + Environment.UserName)
                    .Add("Interactive", Environment.UserInteractive)
                    .Add("Current folder", Environment.CurrentDirectory)
                    .Add("Temp folder", Path.GetTempPath())
                    .Add("Application data", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData))
                    .Add("Local application data", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)),
                AddRows(new Table("Assemblies", "Name", "Version", "Location"),
                    AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && !a.GlobalAssemblyCache)
                        .Select(a => new object[] { a.GetName().Name, a.GetName().Version, a.Location })),
                AddRows(new Table("Disks", "Name", "Format", "Size", "Free"),
                    DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed)
                        .Select(d => new object[] { d.Name, d.DriveFormat, Megabytes(d.TotalSize), Megabytes(d.AvailableFreeSpace) }))
            };
        }

        /// <summary>
        /// All tables as text lines, as <see cref="Table.Dump"/> writes them; on a failure its message instead.
        /// </summary>
        internal static List<string> GetAllSystemInfoLines()
        {
            List<string> lines = new List<string>();
            try
            {
                foreach (Table table in GetAllSystemInfos())
                    table.Dump(cells => lines.Add(string.Concat(cells)));
            }
            catch (Exception ex)
            {
                lines.Add("System information not available: " + ex.Message);
            }
            return lines;
        }

        private static Table AddRows(Table table, IEnumerable<object[]> rows)
        {
            foreach (object[] row in rows)
                table.Add(row);
            return table;
        }

        private static string Megabytes(long bytes)
        {
            return (bytes / (1024 * 1024)).ToString("N0", CultureInfo.InvariantCulture) + " MB";
        }
    }
}
