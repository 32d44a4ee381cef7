/*
 * Implements the CLNDB command, which removes expired records from the local database through the
 * shared SqliteWrapper instance. After connecting (skipped in test mode) it prints the record and
 * table counts and applies an optional retention in days. Unless --silent is present, it then
 * estimates the expired records and asks for confirmation. The clean-up runs with the same
 * retention, its text output is printed, and outside test mode the database is closed again.
 */
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.util.config;
using com.sap.nw.nwbc.util.sqlite;
using NwbcConsole.BaseConsole;
using NwbcConsole.Commands.Base;
using static NwbcConsole.Util.Enums;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace NwbcConsole.Commands.Implementation
{
    public class CmdCleanUpDb : AbstractCommand
    {
        private const string RETENTION = "retention";

        /// <summary>
        /// Defaults to 180 days. Because this is an instance field, a value parsed from --retention
        /// stays in effect for later runs of the same command object that give no retention.
        /// </summary>
        private int retentionDays = 180;

        public CmdCleanUpDb()
        {
            this.Name = "CLNDB";
            this.AttributeStrings.InsertRange(0, new[]
            {
                RETENTION, SILENT
            });

            this.QuickHelp = "Cleans up the local database storage by deleting all unused records including referenced tables.";
            this.FullHelp = @"CLNDB [--retention:<days>] [--silent]

[--r/--retention:<days>]
	Optional: Define a retention time in days from where on a data record is defined as expired.
	
[--s/--silent]
	Optional: Silent mode, do not calculate and ask the user before cleaning up the database.
	
If the retention time is not specified the clean-up algorithm uses 180 days as default. All older data records are defined as expired and can possibly be deleted.";
        }

        public override async Task<CmdResult> ExecuteAsync(List<CommandAttribute> attributes)
        {
            CmdResult cmdResult = new CmdResult();

            if (!CheckPermissibility(cmdResult, attributes))
            {
                return cmdResult;
            }

            try
            {
                bool isConnected = this.IsTestMode ? true : await SqliteWrapper.Instance.LoadDatabase(false);

                // If the database cannot be loaded, nothing is printed and the initial result is
                // returned.
                if (isConnected)
                {
                    BcConsole.WriteLine("Successfully connected to the database " + SqliteWrapper.DatabaseFilePath);
                    int countRecordsBefore = await SqliteWrapper.Instance.GetCountOfAllRecords();
                    int countTables = SqliteWrapper.Instance.Tables.Count;
                    BcConsole.WriteLine($"{countRecordsBefore} data records found in {countTables} database tables.");
                    BcConsole.WriteLine();

                    if (this.CmdAttributesList.ContainsKey(RETENTION) && this.CmdAttributesList[RETENTION].HasValue)
                    {
                        string value = this.CmdAttributesList[RETENTION].Value;

                        // A value that does not parse as an integer is ignored and the current
                        // retention is kept. Zero and negative values are taken as parsed.
                        if (int.TryParse(value, out int i))
                        {
                            this.retentionDays = i;
                        }
                    }

                    // Query user
                    bool doCleanUp = true;

                    // The mere presence of --silent skips both the estimate and the prompt.
                    // Otherwise only an Ok answer lets the clean-up run.
                    if (!this.CmdAttributesList.ContainsKey(SILENT))
                    {
                        BcConsole.Write("Calculating deletable data records....");
                        int expiredEntries = await SqliteWrapper.Instance.CalculatePossibleCleanUpRecords(this.retentionDays);
                        BcConsole.Overwrite($"Found {expiredEntries} expired entries based on a retention time of {this.retentionDays} days.\n\r");
                        BcConsole.WriteLine();

                        PromptResult promptResult = this.ShowPrompt("Do you really want to clean-up the database", "[y/n]");
                        doCleanUp = promptResult == PromptResult.Ok;
                    }

                    if (doCleanUp)
                    {
                        BcConsole.WriteLine();

                        int countRecordsAfter = 0;
                        var builder = new System.Text.StringBuilder();
                        // The returned count is what the summary line reports as removed. The
                        // builder collects the text the wrapper writes during the clean-up.
                        countRecordsAfter = await SqliteWrapper.Instance.CleanUpRecords(this.retentionDays, builder);

                        BcConsole.WriteLine(builder.ToString());
                        BcConsole.WriteLine();
                        BcConsole.WriteLine($"Clean-up successfully finished. Remove overall {countRecordsAfter} data records.");
                    }

                    if (!this.IsTestMode)
                    {
                        SqliteWrapper.Instance.CloseDatabase();
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are only printed here, so the result keeps its initial state.
                BcConsole.WriteLine(e.Message);
            }

            return cmdResult;
        }
    }
}
