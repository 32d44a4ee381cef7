/*
 * Implements the CHKINST console command, which gathers installation diagnostics into one text
 * report, prints it, and can zip it together with the setup logs. ExecuteAsync passes a single
 * StringBuilder through three steps in a fixed order. First come the installation-folder and
 * consistency check, then the WebView2 runtime lookup, then a scan of the SapSetup log folder for
 * the newest log that mentions this product. The text is written to the console once. When --out
 * has a value, the same text plus every file in the log folder is packed into a zip at the checked
 * target path. Any exception prints its message and sets the result state to Exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.uiutil.implementation;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.config;
using NwbcConsole.BaseConsole;
using NwbcConsole.Commands.Base;
using static NwbcConsole.Util.Enums;
using static System.Environment;

namespace NwbcConsole.Commands.Implementation
{
    public class CmdCheckInstallation : AbstractCommand
    {
        /// <summary>
        /// Attribute key for the archive target. The constructor registers a default for it:
        /// chkinst.zip in an NwbcConsole folder under the user's Personal folder.
        /// </summary>
        private const string OUT = "out";

        public CmdCheckInstallation()
        {
            this.Name = "CHKINST";
            this.AttributeStrings.InsertRange(0, new[]
            {
                OUT
            });
            // The default path is wrapped in double quotes before it is added to the predefined
            // values.
            string defaultValueOut = Path.Combine(GetFolderPath(SpecialFolder.Personal), @"NwbcConsole\chkinst.zip");
            this.PreDefinedValuesList.Add(OUT, new List<string>() { "\"" + defaultValueOut + "\"" });

            this.QuickHelp = "Executes some installation checks and parses the latest SAP setup log file for errors.";
            this.FullHelp = @"CHKINST [--out:<drive: path archive name>]

[--o/--out:<drive: path archive name>]
	Optional: If an archive name (.zip) is given, the console output and all SapSetup Log files will be persisted.";
        }

        public override Task<CmdResult> ExecuteAsync(List<CommandAttribute> attributes)
        {
            CmdResult cmdResult = new CmdResult();

            if (!CheckPermissibility(cmdResult, attributes))
            {
                return Task.FromResult(cmdResult);
            }

            try
            {
                StringBuilder builder = new StringBuilder();

                DoInstallationCheck(builder);
                DoEdgeRuntimeCheck(builder);

                // On a 64-bit OS the SapSetup logs are looked for under the 32-bit Program Files
                // (x86) folder; on a 32-bit OS they are looked for under the plain Program Files
                // folder.
                string programExe = Is64BitOperatingSystem ? GetFolderPath(SpecialFolder.ProgramFilesX86) : GetFolderPath(SpecialFolder.ProgramFiles);
                string sapSetupLogDir = Path.Combine(programExe, @"SAP\SapSetup\Logs");
                this.ParseSetupLogFiles(builder, sapSetupLogDir);

                // The report is printed before the archive is written, so the console still shows
                // it if archiving throws afterwards.
                BcConsole.WriteLine(builder.ToString());

                // Write archive with console output and all log files
                if (this.CmdAttributesList.ContainsKey(OUT) && this.CmdAttributesList[OUT].HasValue)
                {
                    // Whatever CheckFileLocation returns is used as the final zip target.
                    string zipArcFileName = CheckFileLocation(this.CmdAttributesList[OUT].Value, true);
                    this.CreateLogArchive(zipArcFileName, builder.ToString(), sapSetupLogDir);
                }
            }
            catch (Exception e)
            {
                BcConsole.WriteLine(e.Message);
                cmdResult.State = CmdState.Exception;
            }

            return Task.FromResult(cmdResult);
        }

        /// <summary>
        /// Builds the zip in a temporary file, copies it over the target (overwriting an existing
        /// file), then deletes the temporary file. The archive holds the console text as
        /// ChkInst.log and every file in the log folder, not only NwSapSetup*.log, under LOGs. A
        /// missing log folder gives an archive with ChkInst.log only.
        /// </summary>
        private void CreateLogArchive(string zipArcFileName, string consoleOut, string sapSetupLogDir)
        {
            string tempFile = ZipFile.CreateTempFile(".zip");

            using (ZipFile zipFile = new ZipFile(tempFile))
            {
                zipFile.AddContent(consoleOut, "ChkInst.log");

                string[] logFilePaths = Directory.Exists(sapSetupLogDir) ? Directory.GetFiles(sapSetupLogDir) : new string[0];

                foreach (var file in logFilePaths)
                {
                    zipFile.AddFile(file, folderInsideZip: "LOGs", true);
                }
            }

            // The using block has disposed the zip object before this copy runs.
            File.Copy(tempFile, zipArcFileName, true);
            File.Delete(tempFile);
        }

        /// <summary>
        /// Among the NwSapSetup*.log files whose full text contains the product string, picks the
        /// one with the newest creation time and reports its warnings and errors. Each candidate
        /// file is read completely just to test for the product string. Files with equal creation
        /// times keep the one enumerated first, because the comparison is strictly greater.
        /// </summary>
        private void ParseSetupLogFiles(StringBuilder builder, string sapSetupLogDir)
        {
            builder.AppendLine();
            AppendCaption(builder, "Parse SapSetup Logfile(s)");
            var productString = GetProductString();

            builder.AppendLine("Search for product " + productString);

            if (!Directory.Exists(sapSetupLogDir))
            {
                builder.AppendLine("No setup log folder found: " + sapSetupLogDir);
                return;
            }

            var logFilePaths = Directory.GetFiles(sapSetupLogDir, "NwSapSetup*.log");

            string latestLogFile = string.Empty;
            DateTime latestLogFileTime = DateTime.MinValue;
            int logCount = 0;

            foreach (var logFilePath in logFilePaths)
            {
                var productLogExists = File.ReadAllText(logFilePath).Contains(productString);

                if (productLogExists)
                {
                    logCount++;
                    var logFileTime = File.GetCreationTime(logFilePath);

                    if (logFileTime > latestLogFileTime)
                    {
                        latestLogFile = logFilePath;
                        latestLogFileTime = logFileTime;
                    }
                }
            }

            builder.AppendLine($"Found {logCount} log files for product {productString}.");

            if (logCount > 0)
            {
                builder.AppendLine($"Parsing the latest log file for warnings and errors: {latestLogFile} from {latestLogFileTime}");
                builder.AppendLine();

                StringBuilder errorBuilder = new StringBuilder();

                int warnCounter = 0;
                int errCounter = 0;
                bool errDetected = false;
                int lineCounter = 1;

                string[] logLines = File.ReadAllLines(latestLogFile);

                foreach (var line in logLines)
                {
                    // Warnings are only counted and their text is not copied. A line carrying both
                    // markers counts as one warning and one error.
                    if (line.Contains("1W "))
                    {
                        warnCounter++;
                    }

                    if (line.Contains("1E "))
                    {
                        errCounter++;
                        errorBuilder.AppendLine($"Error {errCounter} in line {lineCounter}:");
                        errorBuilder.AppendLine(line);
                        errDetected = true;
                    }
                    else if (errDetected)
                    {
                        if (line.StartsWith(" "))
                        {
                            errorBuilder.AppendLine(line);
                        }
                        else
                        {
                            // The non-indented line that closes an error block is not copied into
                            // the error text.
                            errDetected = false;
                        }
                    }

                    lineCounter++;
                }

                builder.AppendLine($"Found {warnCounter} warnings and {errCounter} errors");
                builder.AppendLine();
                builder.Append(errorBuilder.ToString());
            }
            else
            {
                builder.AppendLine("No log file found for product " + productString);
            }
        }

        private void DoEdgeRuntimeCheck(StringBuilder builder)
        {
            builder.AppendLine();
            AppendCaption(builder, "Check Microsoft Edge WebView2 Runtime");

            string version = CfgUtil.GetEdgeRuntimeVersion();

            if (version.IsSet())
            {
                builder.AppendLine($"Installed version found: {version}");
            }
            else
            {
                builder.AppendLine("No installed Microsoft Edge WebView2 Runtime found!");
            }
        }

        private void DoInstallationCheck(StringBuilder builder)
        {
            builder.AppendLine();
            AppendCaption(builder, "Check installation folder and do consistency check");

            InstallationCheck.CheckInstallationFolder(builder);
            // The consistency check gets an empty dictionary and true. A result for which IsSet is
            // false is reported as no inconsistencies.
            string result = InstallationCheck.ConsistencyCheck(new Dictionary<string, string>(), true);

            if (result.IsSet())
            {
                builder.AppendLine(result);
            }
            else
            {
                builder.AppendLine("No installation inconsistencies found.");
            }
        }

        private void AppendCaption(StringBuilder builder, string text)
        {
            builder.AppendLine(text);
            // Underlines the caption with one dash more than its length; the 25-character caption
            // "Parse SapSetup Logfile(s)" gets 26 dashes.
            builder.AppendLine("-".PadRight(text.Length + 1, '-'));
        }

        /// <summary>
        /// Builds the search key from the executing assembly's major version with its last digit
        /// removed. A major of 80 gives "/product:NWBC8"; a one-digit major gives just
        /// "/product:NWBC".
        /// </summary>
        internal static string GetProductString()
        {
            string productString = "/product:NWBC";
            var version = Assembly.GetExecutingAssembly().GetName().Version.Major.ToString();
            productString += version.Substring(0, version.Length - 1);

            return productString;
        }
    }
}
