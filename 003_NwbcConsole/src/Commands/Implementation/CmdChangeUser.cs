/*
 * Renames a user's record in the local SQLite database, for an administrator-only command with
 * mandatory --old and --new values. ExecuteAsync loads the database, looks up the record by the
 * old name and asks for confirmation. It then sets the new name and saves the record. Outside test
 * mode it closes the database on every path after a successful load. In test mode loading and
 * closing are skipped, but the lookup and update still go through SqliteWrapper.Instance.Users.
 */
using NwbcConsole.BaseConsole;
using NwbcConsole.Commands.Base;
using static NwbcConsole.Util.Enums;
using com.sap.nw.nwbc.util.sqlite;
using com.sap.nw.nwbc.util.sqlite.DataRecords;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NwbcConsole.Commands.Implementation
{
    /// <summary>This command allows the change the user name for locally persisted data</summary>
    public class CmdChangeUser : AbstractCommand
    {
        private const string OLD = "old";
        private const string NEW = "new";

        /// <summary>Constructor</summary>
        public CmdChangeUser()
        {
            Name = "CHGUSR";
            // Marks the command as administrator-only.
            AdminOnly = true;

            AttributeStrings.InsertRange(0, new[] { OLD, NEW, SILENT });

            QuickHelp = "Changes the user name for locally persisted data related to a specific backend user.\r\nTypically this is needed, when the text representation of a backend user was changed.";
            FullHelp =
                "CHGUSR --old:<user name> --new:<user name> [--silent]\r\n\r\n--o/--old:<user name>\r\n\tThe old user name for which the local data was persisted before.\r\n\r\n" +
                "--n/--new:<user name>\r\n\tThe new name of the user which should now be used.\r\n\r\n" +
                "[--s/--silent]\r\n\tOptional: Silent mode, do not ask if ok to change the user.\r\n\r\n" +
                "Only allowed for users with administrator privileges.";
        }

        /// <summary>
        /// Executes command --CHGUSR
        /// </summary>
        /// <param name="attributes">The list of attributes</param>
        public async override Task<CmdResult> ExecuteAsync(List<CommandAttribute> attributes)
        {
            CmdResult cmdResult = new CmdResult();

            // Both OLD and NEW are mandatory. A failed check returns the result it filled in.
            if (!CheckPermissibility(cmdResult, attributes, new string[] { OLD, NEW }))
            {
                return cmdResult;
            }

            // If either attribute is present without a value, the command reports Incomplete and
            // touches no database.
            if (CmdAttributesList[OLD].HasValue && CmdAttributesList[NEW].HasValue)
            {
                // The || short-circuits, so in test mode LoadDatabase is never called and the flag
                // is true.
                bool activestring = IsTestMode || await SqliteWrapper.Instance.LoadDatabase(false);
                if (activestring)
                {
                    BcConsole.WriteLine("Successfully connected to the database " + SqliteWrapper.DatabaseFilePath);

                    var oldUser = CmdAttributesList[OLD].Value;
                    // The cast yields null when no record is found or the record is not a
                    // UsersRecord. Both cases take the "no record" branch.
                    var record = await SqliteWrapper.Instance.Users.GetRecordForUserName(oldUser) as UsersRecord;
                    if (record != null)
                    {
                        BcConsole.WriteLine("Found database record for user " + oldUser);
                        var result = ShowPrompt("Do you really want to overwrite the existing user name", "[y/n]");
                        // Only Cancel aborts, and it sets state Cancel. Any other answer goes
                        // ahead with the rename.
                        if (result != PromptResult.Cancel)
                        {
                            var newUser = CmdAttributesList[NEW].Value;
                            record.Name = newUser;
                            // The outcome comes from Update's return value. False sets state
                            // Error, but the in-memory record keeps the new name.
                            bool success = await SqliteWrapper.Instance.Users.Update(record, true);
                            if (success)
                            {
                                BcConsole.WriteLine("Successfully changed the user name from " + oldUser + " to " + newUser);
                            }
                            else
                            {
                                BcConsole.WriteLine("Something went wrong. It was not possible to change the user name from " + oldUser + " to " + newUser);
                                cmdResult.State = CmdState.Error;
                            }
                        }
                        else
                        {
                            cmdResult.State = CmdState.Cancel;
                        }
                    }
                    else
                    {
                        BcConsole.WriteLine("No database record found for given user " + oldUser);
                        cmdResult.State = CmdState.Error;
                    }

                    // Reached after the found, not-found and cancelled cases alike, so the
                    // database loaded above is closed on each of them.
                    if (!IsTestMode)
                    {
                        SqliteWrapper.Instance.CloseDatabase();
                    }
                }
                else
                {
                    // A failed load sets Error, and there is no database to close.
                    BcConsole.WriteLine("Not possible to connect to database " + SqliteWrapper.DatabaseFilePath);
                    cmdResult.State = CmdState.Error;
                }
            }
            else
            {
                cmdResult.State = CmdState.Incomplete;
            }

            return cmdResult;
        }
    }
}
