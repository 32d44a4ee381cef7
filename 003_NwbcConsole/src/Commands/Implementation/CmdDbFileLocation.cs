/*
 * Implements the admin-only DBFILELOC command, which shows, changes or resets the database file
 * location stored in ConfigManager. With neither --path nor --reset it prints the stored location
 * with environment variables expanded. When both are given, --path takes precedence. Both changing
 * branches ask for confirmation first. In test mode they only print the call they would make and
 * take TestResult as the outcome.
 */
using com.sap.nw.nwbc.util.config;
using NwbcConsole.BaseConsole;
using NwbcConsole.Commands.Base;
using static NwbcConsole.Util.Enums;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NwbcConsole.Commands.Implementation
{
    public class CmdDbFileLocation : AbstractCommand
    {
        private const string PATH = "path";

        private const string RESET = "reset";

        public CmdDbFileLocation()
        {
            this.Name = "DBFILELOC";
            this.AdminOnly = true;
            this.AttributeStrings.InsertRange(0, new[]
            {
                PATH, RESET, SILENT,
            });

            this.QuickHelp = "Displays or changes the current database file location.";
            this.FullHelp = @"DBFILELOC [--path:<drive: path>] [--silent]

[--p/--path:<drive: path>]
	The new file path where the database file will be persisted.

[--r/--reset]
	Reset the database file location to the default value.

[--s/--silent]
	Optional: Silent mode, do not ask if ok to change the file location.
	
Only allowed for users with administrator privileges.";
        }

        public override Task<CmdResult> ExecuteAsync(List<CommandAttribute> attributes)
        {
            CmdResult cmdResult = new CmdResult();

            if (!CheckPermissibility(cmdResult, attributes))
            {
                return Task.FromResult(cmdResult);
            }

            if (!this.CmdAttributesList.ContainsKey(PATH) && !this.CmdAttributesList.ContainsKey(RESET))
            {
                // Environment variable references in the stored value are expanded for display
                // only; the stored value itself is not changed.
                string value = Environment.ExpandEnvironmentVariables(ConfigManager.Instance.ReadValue<string>(ConfigEntry.DatabaseFileLocation));
                BcConsole.WriteLine(value ?? string.Empty);
            }
            else if (this.CmdAttributesList.ContainsKey(PATH))
            {
                try
                {
                    string path = this.CmdAttributesList[PATH].Value;
                    // Any prompt answer other than Cancel proceeds, whereas CLNDB requires Ok.
                    PromptResult promptResult = this.ShowPrompt("Do you really want to change the database file location to " + path, "[y/n]");

                    if (promptResult != PromptResult.Cancel)
                    {
                        bool isSuccess;

                        if (!this.IsTestMode)
                        {
                            // The new path is set on the setting object and then applied. Outside
                            // test mode, success is assumed whenever these calls return, and a
                            // thrown exception sets the Exception state instead.
                            ConfigSetting stringSetting = ConfigManager.Instance.GetSetting(ConfigEntry.DatabaseFileLocation);
                            stringSetting.SetValue(path);
                            ConfigManager.Instance.ApplyValue(ConfigEntry.DatabaseFileLocation);
                            isSuccess = true;
                        }
                        else
                        {
                            BcConsole.WriteLine("#test: => ConfigManager.Instance.ApplyValue(ConfigEntry.DatabaseFileLocation.Value = " + path + ");");
                            isSuccess = TestResult;
                        }

                        if (isSuccess)
                        {
                            BcConsole.WriteLine("Database file location successfully changed to " + path + ".");
                        }
                        else
                        {
                            BcConsole.WriteLine("An error occured. Database file location could not be changed.");
                            // Reached only in test mode when TestResult is false, since the
                            // non-test branch always reports success.
                            cmdResult.State = CmdState.Error;
                        }
                    }
                }
                catch (Exception e)
                {
                    BcConsole.WriteLine(e.Message);
                    cmdResult.State = CmdState.Exception;
                }
            }
            else if (this.CmdAttributesList.ContainsKey(RESET))
            {
                try
                {
                    PromptResult promptResult = this.ShowPrompt("Do you really want to reset the database file location", "[y/n]");

                    if (promptResult != PromptResult.Cancel)
                    {
                        bool isSuccess;

                        if (!this.IsTestMode)
                        {
                            // The reset removes the stored entry rather than writing any value.
                            ConfigManager.Instance.RemoveValue(ConfigEntry.DatabaseFileLocation);
                            isSuccess = true;
                        }
                        else
                        {
                            BcConsole.WriteLine("#test => ConfigManager.Instance.RemoveValue(ConfigEntry.DatabaseFileLocation);");
                            isSuccess = TestResult;
                        }

                        if (isSuccess)
                        {
                            BcConsole.WriteLine("Database file location successfully recessed.");
                        }
                        else
                        {
                            BcConsole.WriteLine("An error occured. Database file location could not be recessed.");
                            // As with a path change, this is reached only in test mode with
                            // TestResult false.
                            cmdResult.State = CmdState.Error;
                        }
                    }
                }
                catch (Exception e)
                {
                    BcConsole.WriteLine(e.Message);
                    cmdResult.State = CmdState.Exception;
                }
            }

            return Task.FromResult(cmdResult);
        }
    }
}
