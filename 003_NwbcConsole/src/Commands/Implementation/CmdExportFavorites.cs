/*
 * Exports the local favourites into one zip archive whose path comes from the destination
 * attribute. The constructor registers that attribute with a quoted default path under the user's
 * documents folder. ExecuteAsync then checks the attributes, opens the SQLite database unless
 * running in test mode, and creates the target directory when it is missing. It delegates the
 * export itself to FavoritesTransferUtil and closes the database again. Outcomes are reported as
 * console messages and in the CmdResult state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using com.sap.nw.nwbc.runtime.implementation.favorites;
using com.sap.nw.nwbc.util.sqlite;
using NwbcConsole.BaseConsole;
using NwbcConsole.Commands.Base;
using static NwbcConsole.Util.Enums;

namespace NwbcConsole.Commands.Implementation
{
    public class CmdExportFavorites : AbstractCommand
    {
        private const string DESTINATION = "destination";

        public CmdExportFavorites()
        {
            Name = "EXPFAVS";
            // Inserting at index 0 puts destination ahead of any attribute names the base class
            // already placed in the list.
            AttributeStrings.InsertRange(0, new[] { DESTINATION });

            string defaultExportPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "NwbcConsole\\expfavs.zip");
            // The default is stored inside double quotes, for example
            // "C:\Users\<name>\Documents\NwbcConsole\expfavs.zip", because Personal resolves to
            // the documents folder.
            PreDefinedValuesList.Add(DESTINATION, new List<string> { "\"" + defaultExportPath + "\"" });
            QuickHelp = "Export all favourites for this windows user into one ZIP archive.";
            FullHelp = "EXPFAVS --destination:<drive: path filename>\r\n\r\n--d/--destination:<drive: path filename>\r\n\tSpecifies the location and name of the (zip-)archive file where the exported data will be saved to.";
        }

        /// <summary>
        /// Export all favourites for a specific user into an archive
        /// </summary>
        /// <param name="attributes"></param>
        /// <returns></returns>
        public override async Task<CmdResult> ExecuteAsync(List<CommandAttribute> attributes)
        {
            var cmdResult = new CmdResult();

            // If CheckPermissibility rejects the attributes, cmdResult is returned as that call
            // left it. Otherwise CmdAttributesList is indexed by DESTINATION directly below.
            if (!CheckPermissibility(cmdResult, attributes, new[] { DESTINATION }))
                return cmdResult;

            // A destination given without a value ends the command as Incomplete, before the
            // database is touched.
            if (!CmdAttributesList[DESTINATION].HasValue)
            {
                cmdResult.State = CmdState.Incomplete;
            }
            else
            {
                try
                {
                    // Test mode skips loading the database. Otherwise a false result from
                    // LoadDatabase leads to the error branch further down.
                    if ((IsTestMode || await SqliteWrapper.Instance.LoadDatabase(false)))
                    {
                        BcConsole.WriteLine("Successfully connected to the database " + SqliteWrapper.DatabaseFilePath);
                        var fileName = CmdAttributesList[DESTINATION].Value;

                        var eventFile = new FileInfo(fileName);
                        // CreateDirectory builds every missing level of the path, so a nested new
                        // folder is created in one call before the export writes the file.
                        if (!eventFile.Directory.Exists)
                        {
                            Directory.CreateDirectory(eventFile.Directory.FullName);
                            BcConsole.WriteLine("New Directory " + eventFile.Directory.FullName + " created.");
                        }

                        BcConsole.WriteLine("Export of favourites from database with all needed dependencies started...");
                        // A false return only sets the Error state. Execution still continues, so
                        // the database is closed below.
                        var stateFromExport = await FavoritesTransferUtil.ExportFavorites(fileName);
                        if (stateFromExport)
                            BcConsole.WriteLine("Successfully exported all favorites to zip archive " + fileName);
                        else
                        {
                            BcConsole.WriteLine("Failed to export favorites");
                            cmdResult.State = CmdState.Error;
                        }

                        // The database is closed only in the mode where it was opened.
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
