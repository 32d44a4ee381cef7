/*
 * Implements the CRSUPREP command, which restarts SAP Business Client with full tracing, waits for
 * it to close, and then packs the collected data into a support report zip. ExecuteAsync loads the
 * configuration and remembers the global trace level and the HTTP and SQLite trace flags. It then
 * calls KillRunningProcesses, waits two seconds, deletes old trace files, and starts NWBC.exe from
 * the console's own folder with arguments built from --args and --sync. After the process exits,
 * CmdArchiveFiles is run with the resolved destination and any --type and --open attributes, and
 * its result becomes this command's result. Finally, the remembered trace settings are written
 * back where they differ.
 */
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.remoting.implementation;
using com.sap.nw.nwbc.settings;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using NwbcConsole.BaseConsole;
using NwbcConsole.Commands.Base;
using static NwbcConsole.Util.Enums;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using static com.sap.nw.nwbc.util.sqlite.SqliteWrapper;
using static NwbcConsole.BaseConsole.BcConsole;
using static System.Environment;

namespace NwbcConsole.Commands.Implementation
{
    public class CmdCreateSupportReport : AbstractCommand
    {
        private const string DESTINATION = "destination";
        private const string ARGS = "args";
        private const string TYPE = "type";
        private const string SYNC = "sync";
        private const string OPEN = "open";

        /// <summary>
        /// The default report path is cSupportReport.zip under SAP\NWBC in the local application
        /// data folder. GetSupportReportLocation adds a timestamp to it when no destination is
        /// given.
        /// </summary>
        private string preDefinedDestination = Path.Combine(GetFolderPath(SpecialFolder.LocalApplicationData), @"SAP\NWBC\cSupportReport.zip");

        /// <summary>
        /// All report types joined with "|", registered as the first predefined --type value, ahead
        /// of each single type.
        /// </summary>
        private string preDefinedType = $"{ReportType.Trace}|{ReportType.Cache}|{ReportType.Database}|{ReportType.Landscape}|{ReportType.Options}|{ReportType.Migration}|{ReportType.SapSetup}";

        public CmdCreateSupportReport()
        {
            this.Name = "CRSUPREP";
            this.AttributeStrings.InsertRange(0, new[]
            {
                DESTINATION, ARGS, TYPE, SYNC, OPEN
            });

            this.PreDefinedValuesList.Add(DESTINATION, new List<string>() { "\"" + this.preDefinedDestination + "\"" });
            this.PreDefinedValuesList.Add(TYPE, new List<string>() { this.preDefinedType, ReportType.Trace.ToString(), ReportType.Cache.ToString(), ReportType.Database.ToString(), ReportType.Landscape.ToString(), ReportType.Options.ToString(), ReportType.Migration.ToString(), ReportType.SapSetup.ToString() });

            this.QuickHelp = "Start SAP Business Client and automatically generate a detailed support report.";
            this.FullHelp = @"CRSUPREP [--destination:<drive: path filename>] [--a/--args:<command line arguments>] [--t/--type:<report type>] [--s/--sync][--open]

[--d/--destination:<drive: path filename>]
	Optional: Specifies the target file where the report data will be saved to.
	Default: %LOCALAPPDATA%\SAP\NWBC

[--a/--args:<command line arguments>]
	Optional: Define a command line string which is added as program arguments when NWBC.exe is started
	Possible arguments are: “/url=”, ""/connectionid="", ""/connectionname="", ""/type="", ""/trace="", ""/optionaltrace=""
	Example: CRSUPREP --args:”/connectionname=SYS1 /type=ABAP /trace=Verbose /optionaltrace=http,sqlite”         
	
[--t/--type:<report type>]
	Optional: Specifies which type of data is added to the Support report
	Default: ""TRACE|CACHE|DATABASE|LANDSCAPE|OPTIONS|MIGRATION|SAPSETUP""
	Allowed values for data are (can be combined with ""|""):
	""TRACE"", ""CACHE"",""DATABASE"", ""LANDSCAPE"", ""OPTIONS"",""MIGRATION"", ""SAPSETUP""

[--s/--sync]
	Optional: Writes the trace output synchronously 

[--o/--open]
	Optional: Opens the destination folder immediately after execution

Typically, this command can be executed without any additional attributes. In the absence of optional attributes, it starts NWBC.exe, which is located in the same directory as the running console, without any supplementary connection parameters. The trace level will be temporarily set to “Verbose.” Upon the closure of the NWBC.exe process (whether expected or unexpected), this command aggregates all pertinent data (including traces, cache (excluding browser cache), database, landscape, configuration/option files, migration files, and SAPSetup log files) into a single zip archive. This archive is then saved to %LOCALAPPDATA%\SAP\NWBC\cSupportReport[timestamp].zip.
";
        }

        public override async Task<CmdResult> ExecuteAsync(List<CommandAttribute> attributes)
        {
            CmdResult cmdResult = new CmdResult();

            if (!CheckPermissibility(cmdResult, attributes))
            {
                return cmdResult;
            }

            BcConsole.WriteLine();
            BcConsole.WriteLine("Loading SAP BC Configuration data.");
            BcConsole.WriteLine();
            BcConsole.Write("Waiting...");

            // The configuration is initialized before the trace properties are read from
            // NwbcConfiguration.Instance.
            await NwbcConfiguration.Initialize(null);
            var currentGlobalTraceLevel = (NwbcTraceLevelID)NwbcConfiguration.Instance.GetSingleProperty(CfgEnums.GLOBAL_TRACE_LEVEL).ValueId;
            var isHttpTraceEnabled = (bool)NwbcConfiguration.Instance.GetSingleProperty(CfgEnums.HTTP_TRACE_ENABLED).Value;
            var isSqliteTraceEnabled = (bool)NwbcConfiguration.Instance.GetSingleProperty(CfgEnums.SQLITE_TRACE_ENABLED).Value;

            // Builds the suffix shown after the level. With both flags on, this gives
            // "+HTTP+SQLITE", which the Replace turns into " +HTTP +SQLITE".
            var additionalInfo = isHttpTraceEnabled ? "+HTTP" : string.Empty;
            additionalInfo += isSqliteTraceEnabled ? "+SQLITE" : string.Empty;
            additionalInfo = additionalInfo.Replace("+", " +");
            Overwrite($"Current global trace level = {currentGlobalTraceLevel}{additionalInfo}");
            BcConsole.WriteLine();
            BcConsole.WriteLine();
            this.KillRunningProcesses();

            BcConsole.WriteLine("Waiting...");
            BcConsole.WriteLine();
            // Blocks the calling thread for two seconds between KillRunningProcesses and the trace
            // file deletion.
            Thread.Sleep(2000);

            this.DeleteTraceFiles();

            string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            BcConsole.WriteLine("Starting SAP Business Client...");

            // An invalid --args ends the command here with ParsingError. At that point old trace
            // files are already deleted, NWBC.exe has not been started, and no trace setting is
            // reset.
            bool ok = this.GetCommandLineArgsFromAttribute(out string programArguments);

            if (!ok)
            {
                cmdResult.State = CmdState.ParsingError;
                return cmdResult;
            }

            // With UseShellExecute false and CreateNoWindow true, NWBC.exe is started directly,
            // without a console window of its own.
            ProcessStartInfo processStartInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(directory, "NWBC.exe"),
                Arguments = programArguments,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            BcConsole.WriteLine(processStartInfo.FileName + " " + processStartInfo.Arguments);
            BcConsole.WriteLine();

            using (Process nwbcProcess = new Process { StartInfo = processStartInfo })
            {
                nwbcProcess.Start();
                // WaitForExit blocks until NWBC.exe ends, however it ends, so report data is
                // collected only afterwards.
                nwbcProcess.WaitForExit();

                // Start Post-Execution
                cmdResult = await this.ExecArcFilesCmd();
            }

            // Reset trace level
            var storedGlobalTraceLevel = await Settings.FetchExternal<NwbcTraceLevelID>(
                "LastSelectedTraceLevel",
                NwbcTraceLevelID.NWBC_TRACE_LEVEL_OFF);

            // The original level is written back, both to the LastSelectedTraceLevel setting and
            // to the global trace property, only when it differs from the stored setting. The
            // stored setting is read with NWBC_TRACE_LEVEL_OFF as its default.
            if (currentGlobalTraceLevel != storedGlobalTraceLevel)
            {
                BcConsole.WriteLine();
                BcConsole.WriteLine($"Reset global trace level to: {currentGlobalTraceLevel}");
                await Settings.StoreExternal("LastSelectedTraceLevel", currentGlobalTraceLevel.ToString());
                CfgSingleProperty.Set(CfgEnums.GLOBAL_TRACE_LEVEL, currentGlobalTraceLevel.ToString());
            }

            // Reset additional traces
            if (!isHttpTraceEnabled)
            {
                // Flags that were already on before the run are left alone; only flags that were
                // off are set back to false.
                BcConsole.WriteLine("Reset HTTP trace back to false");
                CfgSingleProperty.Set(CfgEnums.HTTP_TRACE_ENABLED, false);
            }

            if (!isSqliteTraceEnabled)
            {
                BcConsole.WriteLine("Reset SQLITE trace back to false");
                CfgSingleProperty.Set(CfgEnums.SQLITE_TRACE_ENABLED, false);
            }

            return cmdResult;
        }

        /// <summary>
        /// Runs CmdArchiveFiles in-process with a new attribute list. The destination comes from
        /// GetSupportReportLocation (timestamped by default), and the --type and --open attributes
        /// are passed exactly as this command received them. The archive command's result replaces
        /// this method's result.
        /// </summary>
        private async Task<CmdResult> ExecArcFilesCmd()
        {
            CmdResult cmdResult = new CmdResult();
            AbstractCommand archiveFilesCmd = new CmdArchiveFiles();

            if (archiveFilesCmd is AbstractCommand archiveFilesAbstractCmd)
            {
                List<CommandAttribute> attributes = new List<CommandAttribute>() { new CommandAttribute() { FullName = DESTINATION, Value = this.GetSupportReportLocation() } };
                if (this.CmdAttributesList.ContainsKey(TYPE))
                {
                    attributes.Add(this.CmdAttributesList[TYPE]);
                }

                if (this.CmdAttributesList.ContainsKey(OPEN))
                {
                    attributes.Add(this.CmdAttributesList[OPEN]);
                }

                BcConsole.WriteLine("Collecting report data.......");
                BcConsole.WriteLine();
                CmdResult cmdResult2 = await archiveFilesAbstractCmd.ExecuteAsync(attributes);
                cmdResult = cmdResult2;
            }

            return cmdResult;
        }

        private void DeleteTraceFiles()
        {
            string logFolder = LogInfrastructure.GetLogFolder();

            if (Directory.Exists(logFolder))
            {
                BcConsole.Write("Searching for old trace files...");
                // Counts only files that were actually deleted. If every deletion fails, "No old
                // trace files found" is still printed.
                int fileCounter = 0;

                int processId = Process.GetCurrentProcess().Id;
                DirectoryInfo directoryInfo = new DirectoryInfo(logFolder);
                var traceFiles = directoryInfo.GetFiles();

                foreach (var file in traceFiles)
                {
                    // Files whose name contains this console's process id are kept, since this
                    // process's own trace may still be in use. Any other file in the log folder is
                    // deleted unless it is still locked.
                    if (!file.Name.Contains(processId.ToString()))
                    {
                        BcConsole.WriteLine("Delete " + file.Name);
                        try
                        {
                            file.Delete();
                            fileCounter++;
                        }
                        catch (IOException ex)
                        {
                            // Only IOException is caught. Any other exception from Delete
                            // propagates out of the command.
                            BcConsole.WriteLine("Could not delete " + file.Name + ": " + ex.Message);
                        }
                    }
                }

                if (fileCounter == 0)
                {
                    BcConsole.WriteLine($"No old trace files found.");
                }
            }

            BcConsole.WriteLine();
        }

        /// <summary>
        /// Without --args the result is "/trace=NWBC_TRACE_LEVEL_TRACE /optionaltrace=http,sqlite",
        /// plus " /synctrace" with --sync. With --args the user string replaces these defaults.
        /// Each space-separated token is checked, and /trace= and /synctrace are appended only if
        /// missing; /optionaltrace is not added. The method returns false with an empty string at
        /// the first token that is not in the allowed list.
        /// </summary>
        private bool GetCommandLineArgsFromAttribute(out string programArguments)
        {
            string trace = $"/trace={NwbcTraceLevelID.NWBC_TRACE_LEVEL_TRACE}";
            string additionalTrace = "/optionaltrace=http,sqlite";
            string syncTrace = this.CmdAttributesList.ContainsKey(SYNC) ? " /synctrace" : "";

            programArguments = trace + " " + additionalTrace + syncTrace;

            if (this.CmdAttributesList.ContainsKey(ARGS) && this.CmdAttributesList[ARGS].HasValue)
            {
                string argsValue = this.CmdAttributesList[ARGS].Value;

                List<string> providedArgsList = argsValue.Split(' ').ToList();
                List<string> definedArgs = CommandLineOptions.GetListOfConsoleArgs();

                foreach (var providedArg in providedArgsList)
                {
                    // A token is compared up to and including its "=", so "/connectionname=SYS1"
                    // is looked up as "/connectionname=". Tokens without "=" are compared whole.
                    string definedArg = providedArg.Contains("=") ? providedArg.Substring(0, providedArg.IndexOf('=') + 1) : providedArg;

                    if (!definedArgs.Contains(definedArg))
                    {
                        BcConsole.WriteLine("Invalid argument(s) found in args attribute. Allowed arguments are: " + string.Join(", ", definedArgs));
                        programArguments = string.Empty;
                        return false;
                    }
                }

                programArguments = argsValue.TrimEnd(' ');

                if (!programArguments.Contains("/trace="))
                {
                    // Example: --args:"/connectionname=SYS1" with --sync yields
                    // "/connectionname=SYS1 /trace=NWBC_TRACE_LEVEL_TRACE /synctrace".
                    programArguments = programArguments + " " + trace;
                }

                if (this.CmdAttributesList.ContainsKey(SYNC) && !programArguments.Contains("/synctrace"))
                {
                    programArguments = programArguments + syncTrace;
                }
            }

            return true;
        }

        /// <summary>
        /// An explicit --destination is returned unchanged. Otherwise the default path is used,
        /// with a timestamp added unless addTimestamp is false or test mode is on.
        /// </summary>
        internal string GetSupportReportLocation(bool addTimestamp = true)
        {
            string resultValue = this.preDefinedDestination;

            if (this.CmdAttributesList.ContainsKey(DESTINATION) && this.CmdAttributesList[DESTINATION].HasValue)
            {
                resultValue = this.CmdAttributesList[DESTINATION].Value;
            }
            else if (addTimestamp && !this.IsTestMode)
            {
                // Add pre-defined file name a time stamp so that the next execution will create a new Report with a different name
                // because otherwise the last activated values are added to the report
                string directory = Path.GetDirectoryName(this.preDefinedDestination);
                string fileName = Path.GetFileNameWithoutExtension(this.preDefinedDestination);
                string extension = Path.GetExtension(this.preDefinedDestination);
                // The stamp has minute precision (file name + yyyy-MM-ddTHH-mm + extension), so
                // two runs within the same minute resolve to the same file name.
                string timeStamp = $"{fileName}{DateTime.Now:yyyy-MM-ddTHH-mm}{extension}";
                resultValue = Path.Combine(directory, timeStamp);
            }

            return resultValue;
        }
    }
}
