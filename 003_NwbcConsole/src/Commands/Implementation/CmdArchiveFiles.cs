/*
 * Builds a zip archive of SAP Business Client files: trace logs, the cache folder, the local
 * database, landscape files, user and admin options, migration logs and SapSetup logs, limited to
 * the types named in --type. ExecuteAsync validates the attributes and resolves the destination.
 * It then fills a temporary zip through a fixed sequence of Add helpers. Each helper writes
 * progress lines to one shared StringBuilder, and most catch their own exceptions, so a missing
 * source is logged and the other sections still run. The collected log goes into the archive as
 * arcfiles.log and is printed. Only after the archive is disposed is the temp file copied to the
 * destination and removed.
 */
using NwbcConsole.BaseConsole;
using NwbcConsole.Commands.Base;
using static NwbcConsole.Util.Enums;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.uiutil.implementation;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.cache;
using com.sap.nw.nwbc.util.config;
using com.sap.nw.nwbc.util.sqlite;
using com.sap.nw.nwbc.util.trace;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace NwbcConsole.Commands.Implementation
{
    /// <summary>This command allows to persist certain type of log files and configuration files in a zip folder.</summary>
    public class CmdArchiveFiles : AbstractCommand
    {
        /// <summary>
        /// Attribute keys for this command. DESTINATION is the only one ExecuteAsync requires, and
        /// OPEN only needs to be present.
        /// </summary>
        private const string DESTINATION = "destination";
        private const string TYPE = "type";
        private const string OPEN = "open";

        /// <summary>
        /// Report type names to include. The constructor fills it with every type, so leaving out
        /// --type archives everything. ExecuteAsync replaces it with the split --type value.
        /// </summary>
        private List<string> typeList;

        /// <summary>Constructor</summary>
        public CmdArchiveFiles()
        {
            typeList = new List<string>
            {
                ReportType.Trace.ToString(), ReportType.Cache.ToString(), ReportType.Database.ToString(), ReportType.Landscape.ToString(), ReportType.Options.ToString(),
                ReportType.Migration.ToString(), ReportType.SapSetup.ToString()
            };

            Name = "ARCFILES";
            // Inserting at index 0 puts this command's attribute names ahead of any entries
            // already in AttributeStrings.
            AttributeStrings.InsertRange(0, new[] { DESTINATION, TYPE, OPEN });

            // The default target is arcfiles.zip in an NwbcConsole subfolder of the user's
            // Personal (Documents) folder.
            var defaultFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "NwbcConsole\\arcfiles.zip");
            // The path is wrapped in double quotes so that a path containing spaces stays one
            // value.
            PreDefinedValuesList.Add(DESTINATION, new List<string> { "\"" + defaultFilePath + "\"" });
            // The first suggestion is every type joined with "|", for example
            // "Trace|Cache|Database|Landscape|Options|Migration|SapSetup". Each single type
            // follows it.
            PreDefinedValuesList.Add(TYPE, new List<string>
            {
                string.Join("|", typeList),
                ReportType.Trace.ToString(),
                ReportType.Cache.ToString(),
                ReportType.Database.ToString(),
                ReportType.Landscape.ToString(),
                ReportType.Options.ToString(),
                ReportType.Migration.ToString(),
                ReportType.SapSetup.ToString()
            }
            );

            QuickHelp = "Create a zip archive with all available files which are used by SAP Business Client.";
            // The help lists names in upper case. HasType compares without case, so "TRACE" and
            // "Trace" both select the trace section.
            FullHelp = "ARCFILES --destination:<drive: path filename> [--type] [--open]\r\n\r\n--d/--destination:<drive: path filename>\r\n\tSpecifies the target file where the zip archive will be saved to.\r\n\r\n" +
                "[--t/--type:<report type>]\r\n\tOptional: Specifies which type of data is added to the archive\r\n\tDefault: \"TRACE|CACHE|DATABASE|LANDSCAPE|OPTIONS|MIGRATION|SAPSETUP\"\r\n\tAllowed values for data are (can be combined with \"|\"):\r\n\t\"TRACE\", \"CACHE\"," +
                "\"DATABASE\", \"LANDSCAPE\", \"OPTIONS\",\"MIGRATION\", \"SAPSETUP\"\r\n\r\n" +
                "[--o/--open]\r\n\tOptional: Opens the destination folder immediately after execution\r\n";
        }

        /// <summary>
        /// Executes command --ARCFILES
        /// </summary>
        /// <param name="attributes">The list of attributes</param>
        public async override Task<CmdResult> ExecuteAsync(List<CommandAttribute> attributes)
        {
            CmdResult cmdResult = new CmdResult();
            // DESTINATION is the mandatory attribute. When the check fails, the result it filled
            // in is returned as is.
            if (!CheckPermissibility(cmdResult, attributes, new string[] { DESTINATION }))
            {
                return cmdResult;
            }

            // With no destination value, nothing is archived and the default CmdResult is
            // returned.
            if (CmdAttributesList.ContainsKey(DESTINATION) && CmdAttributesList[DESTINATION].HasValue)
            {
                string zipArcFileName = CheckFileLocation(CmdAttributesList[DESTINATION].Value, true);
                // Test mode stops after path resolution. It reports the resolved path in Out with
                // state Continue and creates no archive.
                if (IsTestMode)
                {
                    cmdResult.State = CmdState.Continue;
                    cmdResult.Out = zipArcFileName;
                    return cmdResult;
                }

                // Everything is built in a temporary zip first, so the destination file is written
                // only by the single copy at the end.
                string zipFile = ZipFile.CreateTempFile(".zip");
                using (ZipFile archive = new ZipFile(zipFile))
                {
                    var builder = new StringBuilder();

                    // A --type value is split on '|'. For example "Trace|Database" runs only the
                    // trace and database sections. Entries are not trimmed, so " Cache" with a
                    // leading space matches nothing. Names that match no ReportType are ignored.
                    if (CmdAttributesList.ContainsKey(TYPE) && CmdAttributesList[TYPE].HasValue)
                    {
                        typeList = CmdAttributesList[TYPE].Value.Split(new char[] { '|' }).ToList();
                    }

                    // Sections always run in this fixed order, whatever order --type lists them
                    // in. Each section is followed by a blank line in the log.
                    if (HasType(ReportType.Trace))
                    {
                        AddTraceFiles(builder, archive, "Traces");
                        builder.AppendLine();
                    }

                    if (HasType(ReportType.Cache))
                    {
                        AddCacheFolder(builder, archive, CacheManagerFactory.CacheLocation, "Cache");
                        builder.AppendLine();
                    }

                    if (HasType(ReportType.Database))
                    {
                        AddDatabaseFile(builder, archive, "Database");
                        builder.AppendLine();
                    }

                    if (HasType(ReportType.Landscape))
                    {
                        // This is the only asynchronous section, because the landscape paths are
                        // obtained asynchronously.
                        await AddLandscapeFiles(builder, archive, "Landscape");
                        builder.AppendLine();
                    }

                    if (HasType(ReportType.Options))
                    {
                        builder.AppendLine("Adding Options files...");
                        // User and admin option files go into separate archive subfolders under
                        // Options.
                        AddUserOptions(builder, archive, "Options\\User");
                        AddAdminOptions(builder, archive, "Options\\Admin");
                        builder.AppendLine();
                    }

                    if (HasType(ReportType.Migration))
                    {
                        AddMigrationLogs(builder, archive, "Migration");
                        builder.AppendLine();
                    }

                    if (HasType(ReportType.SapSetup))
                    {
                        AddSapSetupLogFiles(builder, archive, "SapSetupLogs");
                        builder.AppendLine();
                    }

                    // The log is added last, so it records the outcome of every section above.
                    archive.AddContent(builder.ToString(), "arcfiles.log");
                    BcConsole.WriteLine(builder.ToString());
                }

                // The copy runs after the using block has disposed the archive. It overwrites an
                // existing destination, and the temp file is then deleted.
                File.Copy(zipFile, zipArcFileName, true);
                File.Delete(zipFile);

                BcConsole.WriteLine("Successfully created a zip archive: " + zipArcFileName);

                // --open needs no value. Its presence alone opens the folder that contains the
                // archive.
                if (CmdAttributesList.ContainsKey(OPEN))
                {
                    FileInfo file = new FileInfo(zipArcFileName);
                    SystemUtil.StartProcessWithoutExceptions(file.Directory.FullName);
                }
            }

            return cmdResult;
        }

        /// <summary>
        /// Matches the type case-insensitively against the selected names. For example "sapsetup"
        /// in typeList makes HasType(ReportType.SapSetup) true.
        /// </summary>
        private bool HasType(ReportType options)
        {
            foreach (string typeValue in typeList)
            {
                if (typeValue.ToLower() == options.ToString().ToLower())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Adds the user configuration file to folderName when it exists. Otherwise it logs that
        /// the file was not found.
        /// </summary>
        private void AddUserOptions(StringBuilder builder, ZipFile archive, string folderName)
        {
            string filePath = CfgUtil.UserConfigFilePath;
            if (File.Exists(filePath))
            {
                archive.AddFile(filePath, folderName, true);
                builder.AppendLine("Added " + filePath + " to folder " + folderName);
            }
            else
            {
                builder.AppendLine("Could not find " + filePath + ".");
            }
        }

        /// <summary>
        /// Adds the admin configuration file the same way, and logs any exception from reading the
        /// path or adding the file instead of rethrowing it.
        /// </summary>
        private void AddAdminOptions(StringBuilder builder, ZipFile archive, string folderName)
        {
            try
            {
                string filePath = CfgUtil.AdminConfigFilePath;
                if (File.Exists(filePath))
                {
                    archive.AddFile(filePath, folderName, true);
                    builder.AppendLine("Added " + filePath + " to folder " + folderName);
                }
                else
                {
                    builder.AppendLine("Could not find " + filePath + ".");
                }
            }
            catch (Exception e)
            {
                builder.AppendLine("Exception occured: " + e.Message);
            }
        }

        private void AddDatabaseFile(StringBuilder builder, ZipFile archive, string folderName)
        {
            try
            {
                builder.AppendLine("Adding Database file...");
                // The configured database folder may contain environment variables such as
                // %APPDATA%, which are expanded before the database file name is appended.
                string folderPath = Environment.ExpandEnvironmentVariables(ConfigManager.Instance.ReadValue<string>(ConfigEntry.LOCAL_DATABASE_FOLDER));
                string filePath = Path.Combine(folderPath, SqliteWrapper._dbName);
                if (File.Exists(filePath))
                {
                    archive.AddFile(filePath, folderName, true);
                    builder.AppendLine("Added " + filePath + " to folder " + folderName);
                }
                else
                {
                    builder.AppendLine("Could not find " + filePath + ".");
                }
            }
            catch (Exception e)
            {
                builder.AppendLine("Exception occured: " + e.Message);
            }
        }

        private void AddTraceFiles(StringBuilder builder, ZipFile archive, string folderName)
        {
            try
            {
                builder.AppendLine("Adding Trace files...");

                string folderPath = LogInfrastructure.GetLogFolder();
                // Directory.GetFiles is not recursive, so only files directly in the log folder
                // are archived. A missing folder throws and is reported by the catch below.
                string[] fileList = Directory.GetFiles(folderPath);
                if (fileList.Length > 0)
                {
                    foreach (string fileName in fileList)
                    {
                        archive.AddFile(fileName, folderName, true);
                        builder.AppendLine("Added " + fileName + " to folder " + folderName);
                    }
                }
                else
                {
                    builder.AppendLine("Trace folder (" + folderPath + ") is empty.");
                }
            }
            catch (Exception e)
            {
                builder.AppendLine("Exception occured: " + e.Message);
            }
        }

        private async Task AddLandscapeFiles(StringBuilder builder, ZipFile archive, string folderName)
        {
            try
            {
                builder.AppendLine("Adding Landscape files...");

                // The local landscape file goes under Landscape\Local.
                var localFilePath = await CfgUtil.GetLandscapeLocalFilePath().ConfigureAwait(false);
                string filePath = localFilePath;
                if (File.Exists(filePath))
                {
                    string arcFolder = folderName + "\\Local";
                    archive.AddFile(filePath, arcFolder, true);
                    builder.AppendLine("Added " + filePath + " to folder " + arcFolder);
                }
                else
                {
                    builder.AppendLine("Could not find " + filePath + ".");
                }

                // For the global landscape there are three outcomes. An existing file at the
                // reported path is added. If that file is missing, every top-level file in the
                // global landscape cache storage folder is added. If neither exists, "not found"
                // is logged with the file path.
                var globalPathInfo = await CfgUtil.GetLandscapeGlobalFilePath().ConfigureAwait(false);
                filePath = globalPathInfo.Value;
                var globalFolderPath = CacheManagerFactory.GetCacheManager(com.sap.nw.nwbc.util.cache.CacheManagerType.GLOBAL_LANDSCAPE).PathToStorage;
                string arcPath = folderName + "\\Global";
                if (File.Exists(filePath))
                {
                    archive.AddFile(filePath, arcPath, true);
                    builder.AppendLine("Added " + filePath + " to folder " + arcPath);
                }
                else if (Directory.Exists(globalFolderPath))
                {
                    string[] fileList = Directory.GetFiles(globalFolderPath);
                    foreach (string fileName in fileList)
                    {
                        archive.AddFile(fileName, arcPath, true);
                        builder.AppendLine("Added " + fileName + " to folder " + arcPath);
                    }
                }
                else
                {
                    builder.AppendLine("Could not find " + filePath + ".");
                }
            }
            catch (Exception e)
            {
                builder.AppendLine("Exception occured: " + e.Message);
            }
        }

        private void AddMigrationLogs(StringBuilder builder, ZipFile archive, string folderName)
        {
            try
            {
                builder.AppendLine("Adding Migration log files...");

                // Migration logs are searched one level deep. Files in each immediate subfolder of
                // the app data path go to Migration\<subfolder name>, for example a file in X\
                // lands in Migration\X. Files directly in the app data path go to Migration.
                string folderPath = ConfigUtil.GetAppDataPath(true);
                string[] directories = Directory.GetDirectories(folderPath);
                int count = 0;

                foreach (string directory in directories)
                {
                    string[] fileList = Directory.GetFiles(directory);
                    var dirinfo = new DirectoryInfo(directory);

                    foreach (string fileName in fileList)
                    {
                        // Only names ending exactly in "_migrationLog.txt" are taken. The count
                        // covers both passes, so the "no files" message appears only when neither
                        // pass found one.
                        if (fileName.EndsWith("_migrationLog.txt"))
                        {
                            string arcFolder = Path.Combine(folderName, dirinfo.Name);
                            archive.AddFile(fileName, arcFolder, true);
                            count += 1;
                            builder.AppendLine("Added " + fileName + " to folder " + arcFolder);
                        }
                    }
                }

                var fileList2 = Directory.GetFiles(folderPath);

                foreach (string fileName in fileList2)
                {
                    if (fileName.EndsWith("_migrationLog.txt"))
                    {
                        archive.AddFile(fileName, folderName, true);
                        count += 1;
                        builder.AppendLine("Added " + fileName + " to folder " + folderName);
                    }
                }

                if (count == 0)
                {
                    builder.AppendLine("No migration log files found in " + folderPath + ".");
                }
            }
            catch (Exception e)
            {
                builder.AppendLine("Exception occured: " + e.Message);
            }
        }

        private void AddSapSetupLogFiles(StringBuilder builder, ZipFile archive, string folderName)
        {
            try
            {
                builder.AppendLine("Adding SapSetup log files...");

                // On a 64-bit OS the ProgramFilesX86 folder is used, otherwise ProgramFiles. The
                // logs are read from SAP\SapSetup\Logs below it.
                string programFilesFolder = Environment.Is64BitOperatingSystem ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

                string folderPath = Path.Combine(programFilesFolder, "SAP\\SapSetup\\Logs");
                string[] fileList = Directory.GetFiles(folderPath);
                if (fileList.Length > 0)
                {
                    foreach (string fileName in fileList)
                    {
                        archive.AddFile(fileName, folderName, true);
                        builder.AppendLine("Added " + fileName + " to folder " + folderName);
                    }
                }
                else
                {
                    builder.AppendLine("SapSetup log folder (" + folderPath + ") is empty.");
                }
            }
            catch (Exception e)
            {
                builder.AppendLine("Exception occured: " + e.Message);
            }
        }

        /// <summary>
        /// Adds the cache subfolders first through the recursive helper, then the files directly in
        /// the cache location under parentFolderName.
        /// </summary>
        private void AddCacheFolder(StringBuilder builder, ZipFile archive, string cacheLocation, string parentFolderName)
        {
            try
            {
                builder.AppendLine("Adding Cache files...");

                if (Directory.Exists(cacheLocation))
                {
                    InternalAddCacheSubFolder(builder, archive, cacheLocation, parentFolderName);

                    string[] fileList = Directory.GetFiles(cacheLocation);
                    foreach (string fileName in fileList)
                    {
                        archive.AddFile(fileName, parentFolderName, true);
                        builder.AppendLine("Added " + fileName + " to folder " + parentFolderName);
                    }
                }
                else
                {
                    builder.AppendLine("Folder " + cacheLocation + " does not exist.");
                }
            }
            catch (Exception e)
            {
                builder.AppendLine("Exception occured: " + e.Message);
            }
        }

        /// <summary>
        /// Mirrors the folder tree into the archive. Subfolders named exactly "Chromium" or "Edge"
        /// are skipped at every level, together with everything inside them. A folder is recursed
        /// into only when it has subfolders of its own, and its own files are added after that. For
        /// example Cache\A\B\f.txt lands in archive folder Cache\A\B.
        /// </summary>
        private void InternalAddCacheSubFolder(StringBuilder builder, ZipFile archive, string cacheLocation, string parentFolderName)
        {
            try
            {
                if (Directory.Exists(cacheLocation))
                {
                    string[] directories = Directory.GetDirectories(cacheLocation);
                    foreach (var subFolder in directories)
                    {
                        DirectoryInfo dirInfo = new DirectoryInfo(subFolder);
                        if (dirInfo.Name != "Chromium" && dirInfo.Name != "Edge")
                        {
                            string subFolderName = parentFolderName + "\\" + dirInfo.Name;
                            if (dirInfo.GetDirectories().Length > 0)
                            {
                                InternalAddCacheSubFolder(builder, archive, dirInfo.FullName, subFolderName);
                            }

                            var files = dirInfo.GetFiles();
                            foreach (var file in files)
                            {
                                archive.AddFile(file.FullName, subFolderName, true);
                                builder.AppendLine("Added " + file.FullName + " to folder " + subFolderName);
                            }
                        }
                    }

                    // This can only happen on the top-level call, because the recursive call is
                    // made only for folders that have subdirectories. A location whose only
                    // subfolders are Chromium or Edge still counts them, so it gets no info.txt.
                    if (directories.Length == 0)
                    {
                        archive.AddContent("Cache folder is empty", "info.txt", parentFolderName, true);
                    }
                }
                else
                {
                    // Errors are logged, not thrown, so a failure inside one subfolder ends that
                    // call but lets the caller continue.
                    builder.AppendLine("Folder " + cacheLocation + " does not exist.");
                }
            }
            catch (Exception e)
            {
                builder.AppendLine("Exception occured: " + e.Message);
            }
        }
    }
}
