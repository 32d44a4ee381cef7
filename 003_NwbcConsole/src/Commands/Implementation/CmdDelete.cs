/*
 * Implements the console's DEL command, which wipes one kind of locally persisted client data, or
 * all of them, chosen by the --type argument. ExecuteAsync validates the arguments, parses the
 * type name into a DeleteType and sends control to one private Delete* method. Each Delete* method
 * asks for confirmation unless told not to, prints a header, and in test mode returns a canned
 * state without touching anything. Otherwise most of them load the shared SqliteWrapper singleton,
 * report how many records exist, call the owning manager's delete routine and close the database
 * again. DeleteAll runs every one of them in sequence after a single confirmation.
 */
using NwbcConsole.BaseConsole;
using NwbcConsole.Commands.Base;
using static NwbcConsole.Util.Enums;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace NwbcConsole.Commands.Implementation
{
    /// <summary>
    /// Console command that maps a data-type argument onto one deletion routine and turns that
    /// routine's outcome into a CmdState for the caller.
    /// </summary>
    public class CmdDelete : AbstractCommand
    {
        /// <summary>
        /// Attribute key for the required data type; ExecuteAsync looks it up in CmdAttributesList
        /// by this same string.
        /// </summary>
        private const string TYPE = "type";

        /// <summary>
        /// Sets up the command name, the accepted attribute keys and the help texts that the
        /// console shows for DEL.
        /// </summary>
        public CmdDelete() {

            this.Name = "DEL";

            // Puts TYPE and SILENT at positions 0 and 1, ahead of any attribute strings the base
            // class already registered.
            this.AttributeStrings.InsertRange(0, new string[] { TYPE, SILENT });

            this.QuickHelp = "Deletes local data which was persisted by SAP Business Client.";

            this.FullHelp =
            "DEL --type:<data type> [--silent]\r\n\r\n" +
            "--t/--type:<data type>\r\n" +
            "\tSpecifies the type of data which should be deleted.\r\n" +
            "\tAllowed values for data type are:\r\n " +
            "\"SETTINGS\", \"HISTORY\", \"TABS\", \"FAVORITES\", \"OPTIONS\", \"TRACES\", \"DATABASE\", \"ALL\" \r\n\r\n" +
            "[--s/--silent]\r\n" +
            "Optional: Silent mode, do not ask if ok to delete the data.";
        }

        /// <summary>
        /// Returns a result whose State is Incomplete for an unknown or missing type, Exception if
        /// dispatch throws, and otherwise the state of the chosen Delete* method.
        /// </summary>
        public async override Task<CmdResult> ExecuteAsync(List<CommandAttribute> attributes) {

            var cmdResult = new CmdResult();

            // Validate if required arguments set
            if (!CheckPermissibility(cmdResult, attributes, TYPE))
            { 
                // CheckPermissibility has already written its verdict into cmdResult, so it is
                // handed back unchanged.
                return cmdResult;
            }

            try
            {
                // Starts as None so that a missing TYPE attribute falls into the Incomplete case
                // below.
                DeleteType deleteType = DeleteType.None;

                // TYPE
                if (CmdAttributesList.ContainsKey(TYPE))
                {
                    // The parse is case-insensitive, so "history" and "HISTORY" both select
                    // DeleteType.History; text that fails to parse is reset to None.
                    string typeValue = CmdAttributesList[TYPE].Value;

                    // Type
                    if (!System.Enum.TryParse(typeValue, true, out deleteType))
                    {
                        deleteType = DeleteType.None;
                    }
                }

                // A parsed value that matches none of these cases leaves cmdResult as it was
                // constructed above.
                switch (deleteType)
                {
                    case DeleteType.None:
                    {
                        // A fresh CmdResult replaces the one passed through CheckPermissibility,
                        // so only the Incomplete state is reported for an unrecognised type.
                        cmdResult = new CmdResult(CmdState.Incomplete);
                        break;
                    }

                    case DeleteType.Settings:
                    {
                        cmdResult.State = await DeleteSettings();
                        break;
                    }

                    case DeleteType.History:
                    {
                        cmdResult.State = await DeleteHistory();
                        break;
                    }

                    case DeleteType.Tabs:
                    {
                        cmdResult.State = await DeleteTabs();
                        break;
                    }

                    case DeleteType.Favorites:
                    {
                        cmdResult.State = await DeleteFavorites();
                        break;
                    }

                    case DeleteType.Options:
                    {
                        // DeleteOptions and DeleteTraces run synchronously, so their state is
                        // assigned without await.
                        cmdResult.State = DeleteOptions();
                        break;
                    }

                    case DeleteType.Traces:
                    {
                        cmdResult.State = DeleteTraces();
                        break;
                    }

                    case DeleteType.Database:
                    {
                        cmdResult.State = await DeleteDatabase();
                        break;
                    }

                    case DeleteType.All:
                    {
                        cmdResult.State = await DeleteAll();
                        break;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Catches anything the switch lets escape; the Delete* methods catch their own
                // work, so this mainly covers errors raised before or outside their try blocks.
                BcConsole.WriteLine(ex.Message);
                cmdResult.State = CmdState.Exception;
            }

            return cmdResult;
        }

        /// <summary>
        /// Asks once, then calls every Delete* method with noPrompt set to true, so no further
        /// questions follow.
        /// </summary>
        private async Task<CmdState> DeleteAll()
        {
            if (ShowPrompt("Do you really want to clear ALL persisted local data", "[y/n]") == PromptResult.Cancel)
            {
                return CmdState.Cancel;
            }

            // Order of the steps: settings, history, tabs, favorites, options, traces, database.
            // The database-backed steps each open and close the database on their own.
            await DeleteSettings(true);
            await DeleteHistory(true);
            await DeleteTabs(true);
            await DeleteFavorites(true);
            DeleteOptions(true);
            DeleteTraces(true);
            await DeleteDatabase(true);
            // The states the individual steps return are not inspected, so once the user confirms,
            // DEL ALL reports Continue whatever each step printed.
            return CmdState.Continue;
        }

        /// <summary>
        /// Clears every table of the local SQLite database through SqliteWrapper. It returns Cancel
        /// on refusal, Error if the database cannot be loaded or cleared, and Exception if anything
        /// throws.
        /// </summary>
        private async Task<CmdState> DeleteDatabase(bool noPrompt = false)
        {
            // The && means ShowPrompt is never called when noPrompt is true, which is how
            // DeleteAll suppresses the per-step questions.
            if (!noPrompt && ShowPrompt("Do you really want to clear all data in the local database", "[y/n]") == PromptResult.Cancel)
            {
                return CmdState.Cancel;
            }

            var result = CmdState.Continue;
            BcConsole.WriteLine();
            BcConsole.WriteLine("Clear all database tables...");
            BcConsole.WriteUnderLine("");

            // In test mode only the method name is printed, and TestResult alone decides between
            // Continue and Error; the database is never opened.
            if (IsTestMode) {

                BcConsole.WriteLine("DeleteDatabase");
                return TestResult ? CmdState.Continue : CmdState.Error;
            }

            try
            {
                // LoadDatabase returns false rather than throwing when the connection fails; that
                // case is handled after the if block.
                var succeded = await com.sap.nw.nwbc.util.sqlite.SqliteWrapper.Instance.LoadDatabase();
                if (succeded)
                {
                    BcConsole.WriteLine("Successfully connected to the database " + com.sap.nw.nwbc.util.sqlite.SqliteWrapper.DatabaseFilePath);

                    // The table count is only printed for the user and plays no part in what gets
                    // cleared.
                    var tables = com.sap.nw.nwbc.util.sqlite.SqliteWrapper.Instance.Tables;
                    BcConsole.WriteLine(string.Format("Found {0} data tables", tables.Count));

                    bool result2;
                    if (!IsTestMode)
                    {
                        result2 = await com.sap.nw.nwbc.util.sqlite.SqliteWrapper.Instance.ClearAllTables();
                    }
                    else
                    {
                        BcConsole.WriteLine("#test => await SqliteWrapper.Instance.ClearAllTables();");
                        result2 = TestResult;
                    }

                    if (result2)
                    {
                        BcConsole.WriteLine("Successfully cleared all data tables.");
                    }
                    else
                    {
                        BcConsole.WriteLine("Something went wrong. It was not possible to clear all data tables");
                        result = CmdState.Error;
                    }

                    // The database is closed before returning on the success path, so each Delete*
                    // call leaves it closed for the next step in DeleteAll.
                    com.sap.nw.nwbc.util.sqlite.SqliteWrapper.Instance.CloseDatabase();
                    return result;
                }

                // Reached only when LoadDatabase returned false.
                BcConsole.WriteLine("Not possible to connect to database " + com.sap.nw.nwbc.util.sqlite.SqliteWrapper.DatabaseFilePath);
                result = CmdState.Error;
            }
            catch (System.Exception ex)
            {
                // Unlike DeleteFavorites, an exception in this step yields CmdState.Exception.
                BcConsole.WriteLine(ex.Message);
                result = CmdState.Exception;
            }

            return result;
        }

        /// <summary>
        /// Deletes the trace files in the log folder named by LogInfrastructure, with the same
        /// prompt, header and test-mode shortcut as the database steps.
        /// </summary>
        private CmdState DeleteTraces(bool noPrompt = false)
        {
            if (!noPrompt && ShowPrompt("Do you really want to clear all trace files", "[y/n]") == PromptResult.Cancel)
            {
                return CmdState.Cancel;
            }

            var result = CmdState.Continue;
            BcConsole.WriteLine();
            BcConsole.WriteLine("Delete all trace files...");
            BcConsole.WriteUnderLine("");

            if (IsTestMode) {

                BcConsole.WriteLine("DeleteTraces");
                return TestResult ? CmdState.Continue : CmdState.Error;
            }

            try
            {
                var logFolder = com.sap.nw.nwbc.util.trace.LogInfrastructure.GetLogFolder();
                // Directory.GetFiles without a search option lists only files directly in the
                // folder, so the printed count excludes subfolders; it is informational only.
                var filesCount = Directory.GetFiles(logFolder);

                BcConsole.WriteLine(string.Format("Found {0} files in {1}", filesCount.Length, logFolder));

                // DeleteTraces returns an object that carries either an Exception or a bool, so
                // the outcome is told apart by type tests below.
                var delete = com.sap.nw.nwbc.util.trace.LogInfrastructure.DeleteTraces();

                // A returned exception object is reported as the folder being in use and mapped to
                // Error; it is not rethrown.
                if (delete is System.Exception)
                {
                    // An exception was thrown
                    BcConsole.WriteLine("Trace folder is currently in use. Could not delete all trace files");
                    result = CmdState.Error;
                }
                else if (delete is System.Boolean)
                {
                    // true means success and keeps Continue; false maps to Error. A result that is
                    // neither type leaves the state at Continue with no message.
                    if ((bool)delete)
                    {
                        BcConsole.WriteLine("Successfully deleted all trace files.");
                    }
                    else
                    {
                        BcConsole.WriteLine("Something went wrong. It was not possible to delete all trace files");
                        result = CmdState.Error;
                    }
                }
            }
            catch (System.Exception ex)
            {
                BcConsole.WriteLine(ex.Message);
                result = CmdState.Exception;
            }

            return result;
        }

        /// <summary>
        /// Removes the user config file at CfgUtil.UserConfigFilePath; a missing file counts as
        /// Error, not as nothing-to-do.
        /// </summary>
        private CmdState DeleteOptions(bool noPrompt = false)
        {
            if (!noPrompt && ShowPrompt("Do you really want to delete user config file (NwbcOptions.xml)", "[y/n]") == PromptResult.Cancel)
            {
                return CmdState.Cancel;
            }

            var result = CmdState.Continue;
            BcConsole.WriteLine();
            BcConsole.WriteLine("Delete config file...");
            BcConsole.WriteUnderLine("");

            if (IsTestMode) {

                BcConsole.WriteLine("DeleteOptions");
                return TestResult ? CmdState.Continue : CmdState.Error;
            }

            try
            {
                string cfgFileName = com.sap.nw.nwbc.config.CfgUtil.UserConfigFilePath;
                // File.Delete does not throw when the file is absent, so the explicit existence
                // check is what produces the "could not find" message.
                if (System.IO.File.Exists(cfgFileName))
                {
                    System.IO.File.Delete(cfgFileName);

                    // Success is judged by checking again that the file is gone, rather than by
                    // File.Delete returning without an exception.
                    bool deletedSucceeded = System.IO.File.Exists(cfgFileName) == false;
                    if (deletedSucceeded)
                    {
                        BcConsole.WriteLine("Successfully deleted user config file.");
                    }
                    else
                    {
                        BcConsole.WriteLine("Something went wrong. It was not possible to delete the user config file.");
                        result = CmdState.Error;
                    }
                }
                else
                {
                    // Reached when the path does not exist, for example after an earlier DEL
                    // --type:OPTIONS or within a second DEL ALL.
                    BcConsole.WriteLine("Could not find the user config file " + cfgFileName);
                    result = CmdState.Error;
                }
            }
            catch (System.Exception ex)
            {
                BcConsole.WriteLine(ex.Message);
                result = CmdState.Exception;
            }

            return result;
        }

        /// <summary>
        /// Deletes every favorite through FavoritesManager after loading the database and printing
        /// how many favorite records it holds.
        /// </summary>
        private async Task<CmdState> DeleteFavorites(bool noPrompt = false)
        {
            if (!noPrompt && ShowPrompt("Do you really want to delete all favorites", "[y/n]") == PromptResult.Cancel)
            {
                return CmdState.Cancel;
            }

            var result = CmdState.Continue;
            BcConsole.WriteLine();
            BcConsole.WriteLine("Delete all favorites entries...");
            BcConsole.WriteUnderLine("");

            if (IsTestMode) {

                BcConsole.WriteLine("DeleteFavorites");
                return TestResult ? CmdState.Continue : CmdState.Error;
            }

            try
            {
                var succeded = await com.sap.nw.nwbc.util.sqlite.SqliteWrapper.Instance.LoadDatabase();
                if (succeded)
                {
                    BcConsole.WriteLine("Successfully connected to the database " + com.sap.nw.nwbc.util.sqlite.SqliteWrapper.DatabaseFilePath);

                    // The record list is fetched only so its Count can be printed; the deletion
                    // itself is delegated to FavoritesManager.
                    IList<com.sap.nw.nwbc.util.sqlite.DataRecords.IDataRecord> availableFavorites =
                        await com.sap.nw.nwbc.util.sqlite.SqliteWrapper.Instance.Favorites.GetAllRecords();

                    BcConsole.WriteLine(string.Format("Found {0} favorites", availableFavorites.Count));

                    bool deleted;
                    if (!IsTestMode)
                    {
                        // The boolean returned by the manager decides between the success message
                        // and CmdState.Error.
                        deleted = await com.sap.nw.nwbc.runtime.implementation.favorites.FavoritesManager.DeleteAllFavorites(true);
                    }
                    else
                    {
                        BcConsole.WriteLine("#test: => await FavoritesManager.DeleteAllFavorites(true);");
                        deleted = TestResult;
                    }

                    if (deleted)
                    {
                        BcConsole.WriteLine("Successfully deleted all favorites.");
                    }
                    else
                    {
                        BcConsole.WriteLine("Something went wrong. It was not possible to delete all favorites");
                        result = CmdState.Error;
                    }

                    com.sap.nw.nwbc.util.sqlite.SqliteWrapper.Instance.CloseDatabase();
                    return result;
                }

                BcConsole.WriteLine("Not possible to connect to database " + com.sap.nw.nwbc.util.sqlite.SqliteWrapper.DatabaseFilePath);
                result = CmdState.Error;
            }
            catch (System.Exception ex)
            {
                BcConsole.WriteLine(ex.Message);
                // Here an exception is mapped to Error rather than Exception, unlike the other
                // Delete* methods.
                result = CmdState.Error;
            }

            return result;
        }

        /// <summary>
        /// Removes pinned tabs via TabManager, printing the number of pinned tabs found in the
        /// database first.
        /// </summary>
        private async Task<CmdState> DeleteTabs(bool noPrompt = false)
        {
            if (!noPrompt && ShowPrompt("Do you really want to delete all pinned tabs", "[y/n]") == PromptResult.Cancel)
            {
                return CmdState.Cancel;
            }

            var result = CmdState.Continue;
            BcConsole.WriteLine();
            BcConsole.WriteLine("Delete all pinned tabs...");
            BcConsole.WriteUnderLine("");

            if (IsTestMode) {

                BcConsole.WriteLine("DeleteTabs");
                return TestResult ? CmdState.Continue : CmdState.Error;
            }

            try
            {
                var succeded = await com.sap.nw.nwbc.util.sqlite.SqliteWrapper.Instance.LoadDatabase();
                if (succeded)
                {
                    BcConsole.WriteLine("Successfully connected to the database " + com.sap.nw.nwbc.util.sqlite.SqliteWrapper.DatabaseFilePath);

                    // GetAllPinnedTabs gives the count that is printed;
                    // TabManager.RemovePinnedTabs performs the removal.
                    IList<com.sap.nw.nwbc.util.sqlite.DataRecords.TabsRecord> availableTabs =
                        await com.sap.nw.nwbc.util.sqlite.SqliteWrapper.Instance.Tabs.GetAllPinnedTabs();

                    BcConsole.WriteLine(string.Format("Found {0} pinned tabs", availableTabs.Count));

                    bool deleted;
                    if (!IsTestMode)
                    {
                        // A false return maps to Error; the database is still closed below before
                        // returning.
                        deleted = await com.sap.nw.nwbc.runtime.implementation.tabs.TabManager.RemovePinnedTabs();
                    }
                    else
                    {
                        BcConsole.WriteLine("#test: => await TabManager.RemovePinnedTabs();");
                        deleted = TestResult;
                    }

                    if (deleted)
                    {
                        BcConsole.WriteLine("Successfully deleted all pinned tabs.");
                    }
                    else
                    {
                        BcConsole.WriteLine("Something went wrong. It was not possible to delete all pinned tabs");
                        result = CmdState.Error;
                    }

                    com.sap.nw.nwbc.util.sqlite.SqliteWrapper.Instance.CloseDatabase();
                    return result;
                }

                BcConsole.WriteLine("Not possible to connect to database " + com.sap.nw.nwbc.util.sqlite.SqliteWrapper.DatabaseFilePath);
                result = CmdState.Error;
            }
            catch (System.Exception ex)
            {
                BcConsole.WriteLine(ex.Message);
                result = CmdState.Exception;
            }

            return result;
        }

        /// <summary>
        /// Deletes persisted history through HistoryManager, after printing how many visit records
        /// the database holds.
        /// </summary>
        private async Task<CmdState> DeleteHistory(bool noPrompt = false)
        {
            if (!noPrompt && ShowPrompt("Do you really want to delete all persisted history entries", "[y/n]") == PromptResult.Cancel)
            {
                return CmdState.Cancel;
            }

            var result = CmdState.Continue;
            BcConsole.WriteLine();
            BcConsole.WriteLine("Delete all history entries...");
            BcConsole.WriteUnderLine("");

            if (IsTestMode) {

                BcConsole.WriteLine("DeleteHistory");
                return TestResult ? CmdState.Continue : CmdState.Error;
            }

            try
            {
                var succeded = await com.sap.nw.nwbc.util.sqlite.SqliteWrapper.Instance.LoadDatabase();
                if (succeded)
                {
                    BcConsole.WriteLine("Successfully connected to the database " + com.sap.nw.nwbc.util.sqlite.SqliteWrapper.DatabaseFilePath);

                    // History entries are counted from the Visits table; the count is shown to the
                    // user and not otherwise used.
                    IList<com.sap.nw.nwbc.util.sqlite.DataRecords.IDataRecord> availableHistRecords =
                        await com.sap.nw.nwbc.util.sqlite.SqliteWrapper.Instance.Visits.GetAllRecords();

                    BcConsole.WriteLine(string.Format("Found {0} history records", availableHistRecords.Count));

                    bool deleted;
                    if (!IsTestMode)
                    {
                        // The manager's boolean result is the only success signal; exceptions fall
                        // through to the catch and yield Exception.
                        deleted = await com.sap.nw.nwbc.runtime.implementation.history.HistoryManager.DeleteHistory(false, true);
                    }
                    else
                    {
                        BcConsole.WriteLine("#test: => await HistoryManager.DeleteHistory(false, true);");
                        deleted = TestResult;
                    }

                    if (deleted)
                    {
                        BcConsole.WriteLine("Successfully deleted all history entries from database and possible local recents files.");
                    }
                    else
                    {
                        BcConsole.WriteLine("Something went wrong. It was not possible to delete all history entries");
                        result = CmdState.Error;
                    }

                    com.sap.nw.nwbc.util.sqlite.SqliteWrapper.Instance.CloseDatabase();
                    return result;
                }

                BcConsole.WriteLine("Not possible to connect to database " + com.sap.nw.nwbc.util.sqlite.SqliteWrapper.DatabaseFilePath);
                result = CmdState.Error;
            }
            catch (System.Exception ex)
            {
                BcConsole.WriteLine(ex.Message);
                result = CmdState.Exception;
            }

            return result;
        }

        /// <summary>
        /// Deletes persisted window settings through Settings.DeleteAllSettings, after printing how
        /// many settings records exist.
        /// </summary>
        private async Task<CmdState> DeleteSettings(bool noPrompt = false)
        {
            if (!noPrompt && ShowPrompt("Do you really want to delete all persisted windows settings", "[y/n]") == PromptResult.Cancel)
            {
                return CmdState.Cancel;
            }

            var result = CmdState.Continue;
            BcConsole.WriteLine();
            BcConsole.WriteLine("Delete all local windows settings...");
            BcConsole.WriteUnderLine("");

            if (IsTestMode) {

                BcConsole.WriteLine("DeleteSettings");
                return TestResult ? CmdState.Continue : CmdState.Error;
            }

            try
            {
                var succeded = await com.sap.nw.nwbc.util.sqlite.SqliteWrapper.Instance.LoadDatabase();
                if (succeded)
                {
                    BcConsole.WriteLine("Successfully connected to the database " + com.sap.nw.nwbc.util.sqlite.SqliteWrapper.DatabaseFilePath);

                    IList<com.sap.nw.nwbc.util.sqlite.DataRecords.IDataRecord> availableSettings =
                        await com.sap.nw.nwbc.util.sqlite.SqliteWrapper.Instance.Settings.GetAllRecords();

                    BcConsole.WriteLine(string.Format("Found {0} settings records", availableSettings.Count));

                    bool deleted;
                    if (!IsTestMode)
                    {
                        // The returned boolean decides between the success message and Error; an
                        // exception yields Exception.
                        deleted = await com.sap.nw.nwbc.settings.Settings.DeleteAllSettings(true, "");
                    }
                    else
                    {
                        BcConsole.WriteLine("#test: => await Settings.DeleteAllSettings(true);");
                        deleted = TestResult;
                    }

                    if (deleted)
                    {
                        BcConsole.WriteLine("Successfully deleted all settings records and all local files (*.settings.dll)");
                    }
                    else
                    {
                        BcConsole.WriteLine("Something went wrong. It was not possible to delete all settings records and local files");
                        result = CmdState.Error;
                    }

                    // As in the other database steps, the database is closed before returning,
                    // leaving SqliteWrapper closed for whichever step runs next.
                    com.sap.nw.nwbc.util.sqlite.SqliteWrapper.Instance.CloseDatabase();
                    return result;
                }

                BcConsole.WriteLine("Not possible to connect to database " + com.sap.nw.nwbc.util.sqlite.SqliteWrapper.DatabaseFilePath);
                result = CmdState.Error;
            }
            catch (System.Exception ex)
            {
                BcConsole.WriteLine(ex.Message);
                result = CmdState.Exception;
            }

            return result;
        }
    }
}
