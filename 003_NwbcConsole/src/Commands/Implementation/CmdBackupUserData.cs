/*
 * Backs up, restores or deletes the files directly inside two user data folders, the SAP common
 * path and the NWBC app data path. ExecuteAsync validates the attributes, calls
 * KillRunningProcesses and resolves the archive path. It then either writes a new backup or, with
 * --restore, extracts the archive into the roaming application data folder. If --delete is given,
 * the files are then removed unless the backup step recorded a failure. The backupFailed and
 * exceptionList fields carry state between these steps. Subfolders are neither archived nor
 * deleted.
 */
using NwbcConsole.BaseConsole;
using NwbcConsole.Commands.Base;
using static NwbcConsole.Util.Enums;
using com.sap.nw.nwbc.uiutil.implementation;
using com.sap.nw.nwbc.util.config;
using com.sap.nw.nwbc.util.sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace NwbcConsole.Commands.Implementation
{
    /// <summary>This command allows to back up, restore and delete local user data files.</summary>
    public class CmdBackupUserData : AbstractCommand
    {
        private const string ARCHIVE = "archive";
        private const string RESTORE = "restore";
        private const string DELETE = "delete";

        /// <summary>
        /// Both source paths are resolved once, in the constructor, and shared by backup and
        /// delete.
        /// </summary>
        private string CommonPath;
        private string NwbcPath;
        /// <summary>
        /// The default archive is SAP\NWBC\backupUserData.zip under LocalApplicationData. It is
        /// used when --archive has no value.
        /// </summary>
        private string preDefinedArchive = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SAP\\NWBC\\backupUserData.zip");
        /// <summary>
        /// File names kept during delete, filled from the comma-separated --delete value. They are
        /// compared exactly with FileInfo.Name. For example "a.ini,b.db" keeps both files, but
        /// "a.ini, b.db" keeps only a.ini because of the space.
        /// </summary>
        private List<string> exceptionList = new List<string>();
        /// <summary>
        /// Set when a source folder could not be fully added to the archive.
        /// </summary>
        private bool backupFailed;

        /// <summary>Constructor</summary>
        public CmdBackupUserData()
        {
            Name = "BAKUSRDATA";
            AttributeStrings.InsertRange(0, new[] { ARCHIVE, RESTORE, DELETE, SILENT });
            PreDefinedValuesList.Add(ARCHIVE, new List<string> { "\"" + preDefinedArchive + "\"" });

            QuickHelp = "Persist all local user data files which are used by SAP Business Client to a zip archive.";
            FullHelp = "BAKUSRDATA --archive:<drive:path filename> [--restore] [--delete:<exception file list>] [--silent]\r\n\r\n--a/--archive:<drive:path filename>\r\n\tSpecifies the target/source file archive\r\n\r\n" +
                "[--r/--restore]\r\n\tOptional: Extract the files from a given archive into the original user directories\r\n\r\n" +
                "[--d/--delete:<exception file list>]\r\n\tOptional: The files in the original user directories can be removed.\r\n\tA comma separated exception file name list can be used to exclude specific files from be deleted\r\n\r\n" +
                "[--s/--silent]\r\n\tOptional: Silent mode, do not ask if ok to delete files.\r\n\r\n" +
                "This command can be used to create a backup from all local user data files from %APPDATA%\\SAP\\COMMON and %APPDATA%\\SAP\\NWBC.\r\nAdditionally the file can be removed and later automatically restored from the existing backup archive.";

            CommonPath = ConfigUtil.GetSapCommonPath();
            NwbcPath = ConfigUtil.GetAppDataPath(true);
        }

        /// <summary>
        /// Executes command --BAKUSRDATA
        /// </summary>
        /// <param name="attributes">The list of attributes</param>
        public override Task<CmdResult> ExecuteAsync(List<CommandAttribute> attributes)
        {
            CmdResult cmdResult = new CmdResult();
            // ARCHIVE is the mandatory attribute. A failed check returns the result it filled in.
            if (!CheckPermissibility(cmdResult, attributes, new string[] { ARCHIVE }))
            {
                return Task.FromResult(cmdResult);
            }

            // Called before any archive or file operation in either mode.
            KillRunningProcesses();

            string zipArcFileName = preDefinedArchive;
            if (CmdAttributesList.ContainsKey(ARCHIVE) && CmdAttributesList[ARCHIVE].HasValue)
            {
                zipArcFileName = CheckFileLocation(CmdAttributesList[ARCHIVE].Value, true);
            }

            // Without --restore a backup is always made, overwriting the archive. --delete runs
            // after either mode unless the backup is incomplete, so backup plus delete moves the
            // data into the archive.
            if (!CmdAttributesList.ContainsKey(RESTORE))
            {
                // A backup always overwrites the archive file, after first being built in a temp
                // file.
                CreateBackup(zipArcFileName);
            }
            else
            {
                ExtractFromBackup(zipArcFileName);
            }

            if (CmdAttributesList.ContainsKey(DELETE))
            {
                // backupFailed is set only in CreateBackup, through AddFilesFromPath.
                if (backupFailed)
                {
                    BcConsole.WriteLine("Backup is incomplete, local user data files are not deleted.");
                }
                else
                {
                    DeleteFiles();
                }
            }

            return Task.FromResult(cmdResult);
        }

        private void CreateBackup(string zipArcFileName)
        {
            // Reset at the start so that only errors from this backup can block the delete step.
            backupFailed = false;
            string zipFile = ZipFile.CreateTempFile(".zip");
            using (ZipFile archive = new ZipFile(zipFile))
            {
                var builder = new StringBuilder();

                // The archive folder names come from ConfigUtil.COMMONPATH and
                // ConfigUtil.NWBCPATH. ExtractFromBackup later uses these entry folders to decide
                // where files land.
                AddFilesFromPath(builder, archive, CommonPath, ConfigUtil.COMMONPATH);
                builder.AppendLine();
                AddFilesFromPath(builder, archive, NwbcPath, ConfigUtil.NWBCPATH);
                builder.AppendLine();

                BcConsole.WriteLine(builder.ToString());
            }

            // Runs after the archive is disposed. The copy overwrites any existing archive, and
            // the temp file is then removed.
            File.Copy(zipFile, zipArcFileName, true);
            File.Delete(zipFile);

            BcConsole.WriteLine("Successfully created a zip archive: " + zipArcFileName);
        }

        private void ExtractFromBackup(string zipArcFileName)
        {
            // A missing archive is skipped silently. No message is written and the result state is
            // not changed.
            if (File.Exists(zipArcFileName))
            {
                BcConsole.WriteLine("Extracting files from archive " + zipArcFileName + "...");

                using (ZipFile archive = new ZipFile(zipArcFileName))
                {
                    var builder = new StringBuilder();

                    // Extracts every entry relative to the roaming ApplicationData folder and
                    // writes the progress into builder.
                    archive.ExtractAllFiles(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), builder);
                    builder.AppendLine();
                    BcConsole.WriteLine(builder.ToString());
                }
            }
        }

        private void DeleteFiles()
        {
            if (CmdAttributesList[DELETE].HasValue)
            {
                exceptionList = CmdAttributesList[DELETE].Value.Split(new char[] { ',' }).ToList();
            }

            // Only Cancel stops the deletion. Any other prompt result deletes the files.
            var result = ShowPrompt("Do you really want to delete the all local user data", "[y/n]");
            if (result != PromptResult.Cancel)
            {
                var builder = new StringBuilder();

                DeleteFilesFromPath(builder, CommonPath);
                builder.AppendLine();
                DeleteFilesFromPath(builder, NwbcPath);
                builder.AppendLine();

                BcConsole.WriteLine(builder.ToString());
            }
        }

        private void AddFilesFromPath(StringBuilder builder, ZipFile archive, string sourcePath, string arcfolderName)
        {
            try
            {
                // A missing source folder is created, so it is logged as empty instead of counting
                // as a failure.
                if (!Directory.Exists(sourcePath))
                {
                    Directory.CreateDirectory(sourcePath);
                }

                builder.AppendLine("Adding files from " + sourcePath + "...");

                string[] fileList = Directory.GetFiles(sourcePath);
                if (fileList.Length > 0)
                {
                    foreach (string fileName in fileList)
                    {
                        archive.AddFile(fileName, arcfolderName, true);
                        builder.AppendLine("Added " + fileName + " to folder " + arcfolderName);
                    }
                }
                else
                {
                    builder.AppendLine("Folder (" + sourcePath + ") is empty.");
                }
            }
            catch (Exception e)
            {
                // Any exception here marks the backup incomplete, which prevents --delete from
                // removing files.
                backupFailed = true;
                builder.AppendLine("Exception occured: " + e.Message);
            }
        }

        private void DeleteFilesFromPath(StringBuilder builder, string path)
        {
            try
            {
                builder.AppendLine("Cleaning up files from " + path + "...");

                // A missing folder ends this method early. The caller still goes on to the other
                // folder.
                if (!Directory.Exists(path))
                {
                    builder.AppendLine("Folder " + path + " cannot be found.");
                    return;
                }

                string[] fileList = Directory.GetFiles(path);
                if (fileList.Length > 0)
                {
                    foreach (string fileName in fileList)
                    {
                        FileInfo fi = new FileInfo(fileName);
                        if (!exceptionList.Contains(fi.Name))
                        {
                            fi.Delete();
                            builder.AppendLine("Deleted " + fileName + " from folder " + path);
                        }
                        else
                        {
                            builder.AppendLine("Skipped " + fileName + " due to exception list.");
                        }
                    }
                }
                else
                {
                    builder.AppendLine("Folder (" + path + ") is empty.");
                }
            }
            catch (Exception e)
            {
                // An exception stops deletion of the remaining files in this folder only. The
                // second folder is still processed.
                builder.AppendLine("Exception occured: " + e.Message);
            }
        }
    }
}
