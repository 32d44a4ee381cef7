/*
 * Imports favourites from a zip archive into the local database for one backend user. The archive
 * and user attributes are required, while folder, web and silent are optional. After the user
 * confirms the prompt, ExecuteAsync opens the database unless in test mode and checks that the
 * archive exists. It hashes the user name and passes it to FavoritesTransferUtil, then closes the
 * database. Any result other than success, or a missing file, ends in the Error state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using com.sap.nw.nwbc.runtime.implementation.favorites;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.sqlite;
using NwbcConsole.BaseConsole;
using NwbcConsole.Commands.Base;
using static NwbcConsole.Util.Enums;

namespace NwbcConsole.Commands.Implementation
{
    public class CmdImportFavorites : AbstractCommand
    {
        private const string ARCHIVE = "archive";
        private const string USER = "user";
        private const string FOLDER = "folder";
        private const string WEB = "web";

        public CmdImportFavorites()
        {
            Name = "IMPFAVS";
            // SILENT is not declared here and comes from the base class. It is inserted at the
            // front together with this command's own attribute names.
            AttributeStrings.InsertRange(0, new[] { ARCHIVE, USER, FOLDER, WEB, SILENT });

            string defaultExportPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "NwbcConsole\\expfavs.zip");
            PreDefinedValuesList.Add(ARCHIVE, new List<string> { "\"" + defaultExportPath + "\"" });
            QuickHelp = "Import favourites from a (zip-)archive to a specific backend user.";
            FullHelp = "IMPFAVS --archive:<drive: path filename> --user:<user name> [--folder:<target folder name>] [--web] [--silent]\r\n\r\n--a/--archive:<drive: path filename>\r\n\tThe filename of a favourite (zip-)archive which should be used for the import\r\n\r\n--u/--user:<user name>\r\n\tSpecifies the user name for which all the favourites should be imported\r\n\r\n[--f/--folder:<target folder name>]\r\n\tOptional: If specified all the imported favourites are added to this folder under the root.\r\n\r\n[--w/--web]\r\n\tOptional: Additionally imports all web favourites from the given archive into the local web favourites folder (user independent)\r\n\r\n[--s/--silent]\r\n\tOptional: Silent mode, do not ask if ok to change the file location.";
        }

        /// <summary>
        /// Import all favourites of a specific user from an archive
        /// </summary>
        /// <param name="attributes"></param>
        /// <returns></returns>
        public override async Task<CmdResult> ExecuteAsync(List<CommandAttribute> attributes)
        {
            var cmdResult = new CmdResult();

            // Only ARCHIVE and USER are passed to the check. FOLDER and WEB are looked up with
            // ContainsKey later because they may be missing.
            if (!CheckPermissibility(cmdResult, attributes, new[] { ARCHIVE, USER }))
                return cmdResult;

            if (!CmdAttributesList[ARCHIVE].HasValue || !CmdAttributesList[USER].HasValue)
            {
                cmdResult.State = CmdState.Incomplete;
            }
            else
            {
                // The confirmation comes before any database access. A cancel returns a fresh
                // result in the Cancel state, not cmdResult.
                if (ShowPrompt("Do you really want to import the favourites in the given (zip-)archive", "[y/n]") == PromptResult.Cancel)
                    return new CmdResult(CmdState.Cancel);

                try
                {
                    if ((IsTestMode || await SqliteWrapper.Instance.LoadDatabase(false)))
                    {
                        BcConsole.WriteLine("Successfully connected to the database " + SqliteWrapper.DatabaseFilePath);
                        var fileName = CmdAttributesList[ARCHIVE].Value;
                        var user = CmdAttributesList[USER].Value;
                        // The name is lower-cased before hashing, so "UserA" and "usera" produce
                        // the same SHA-512 value. Only this hash, not the typed name, reaches the
                        // import.
                        var u = user.ToLower().Sha512();
                        // Without a folder attribute the target is an empty string.
                        var target = CmdAttributesList.ContainsKey(FOLDER) ? CmdAttributesList[FOLDER].Value : "";

                        var isSuccess = false;
                        // A missing archive leaves isSuccess false. The generic failure message
                        // below then also appears, and the state becomes Error.
                        if (File.Exists(fileName))
                        {
                            BcConsole.WriteLine("Import of favourites from archive " + fileName + " for user " + user + " will be started...");
                            // WEB is a presence-only flag. Its value, if any, is not read.
                            var stateFromImport = await FavoritesTransferUtil.ImportFavorites(fileName, u, CmdAttributesList.ContainsKey(WEB), target);
                            BcConsole.WriteLine($"State from Import: {stateFromImport}");
                            // Every ImportFavoritesResult value except success counts as failure.
                            isSuccess = stateFromImport == ImportFavoritesResult.success;
                        }
                        else
                        {
                            BcConsole.WriteLine("Archive does not exist. Please use a valid file name.");
                        }

                        if (isSuccess)
                            BcConsole.WriteLine("Successfully imported all favorites to the local database tables.");
                        else
                        {
                            BcConsole.WriteLine("Failed to import favorites");
                            cmdResult.State = CmdState.Error;
                        }

                        // The database is closed only when it was opened, which is outside test
                        // mode.
                        if (!IsTestMode)
                            SqliteWrapper.Instance.CloseDatabase();
                    }
                    else
                    {
                        BcConsole.WriteLine("Not possible to connect to database " + SqliteWrapper.DatabaseFilePath);
                        cmdResult.State = CmdState.Error;
                    }
                }
                catch (Exception e)
                {
                    BcConsole.WriteLine(e.Message);
                    cmdResult.State = CmdState.Exception;
                }
            }

            return cmdResult;
        }
    }
}
