/*
 * Prints help for the console commands in one of three forms, chosen by attributes. With cmd it
 * shows the quick and full help of that one command. With full it shows the complete help of every
 * registered command. Otherwise it prints a tab-aligned one-line summary per command followed by a
 * usage hint. All command data comes from CommandHandler.CmdList, and both return paths hand back
 * a completed task.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using NwbcConsole.Commands.Base;
using static NwbcConsole.Util.Enums;
using NwbcConsole.BaseConsole;

namespace NwbcConsole.Commands.Implementation
{
    public class CmdHelp : AbstractCommand
    {
        private const string CMD = "cmd";
        private const string FULL = "full";

        public CmdHelp()
        {
            Name = "HELP";
            IsConsoleCmd = true;
            AttributeStrings.InsertRange(0, new[] { CMD, FULL });
            QuickHelp = "Provides information about SAP Business Client console commands.";
            FullHelp = "HELP [--cmd:<command name>]\r\n\r\n[--c/--cmd:<command name>]\r\n\tOptional: Displays extended help information on that specific command.\r\n\r\n[--f/--full]\r\n\tOptional: Displays the full help information for all commands.";
        }

        /// <summary>
        /// The execution routine, print all commands and its description 
        /// </summary>
        /// <param name="attributes"></param>
        /// <returns></returns>
        public override Task<CmdResult> ExecuteAsync(List<CommandAttribute> attributes)
        {
            var cmdResult = new CmdResult();
            if (!CheckPermissibility(cmdResult, attributes))
                return Task.FromResult(cmdResult);

            // cmd wins when both attributes are given. A cmd without a value falls through to the
            // full check, or to the summary.
            if (CmdAttributesList.ContainsKey(CMD) && CmdAttributesList[CMD].HasValue)
            {
                var cmdName = CmdAttributesList[CMD].Value;
                // An unknown name yields null. The user is then pointed to the command's own "--?"
                // switch.
                var abstructCmd = CommandHandler.CmdList.TryGetCommand(cmdName);
                if (abstructCmd != null)
                {
                    BcConsole.WriteLine(abstructCmd.QuickHelp ?? "");
                    BcConsole.WriteLine("\r\n" + abstructCmd.FullHelp);
                }
                else
                {
                    BcConsole.WriteLine("This command is not supported by the help utility. Try \"" + cmdName + " --?\".");
                }

            }
            else if (CmdAttributesList.ContainsKey(FULL))
            {
                // Each command gets a blank line, its upper-cased name with an underline, then its
                // quick help and full help.
                foreach (var abstractCommand in CommandHandler.CmdList.Values)
                {
                    BcConsole.WriteLine();
                    BcConsole.WriteLine((abstractCommand.Name.ToUpper()) ?? "");
                    BcConsole.WriteUnderLine("");
                    BcConsole.WriteLine(abstractCommand.QuickHelp);
                    BcConsole.WriteLine();
                    BcConsole.WriteLine(abstractCommand.FullHelp);
                }
            }
            else
            {
                BcConsole.WriteLine();
                foreach (var abstractCommand in CommandHandler.CmdList.Values)
                {
                    var format = "\t";
                    // With eight-column tab stops, a name of up to seven characters needs two tabs
                    // to reach column 16. For example, EXIT and EXPFAVS get two tabs, while a name
                    // of eight to fifteen characters gets one.
                    if (abstractCommand.Name.Length <= 7)
                        format = "\t\t";

                    // Continuation lines of a multi-line quick help get the same tabs, so they
                    // line up under the first line's text.
                    var text = abstractCommand.QuickHelp.Replace("\r\n", "\r\n" + format);
                    BcConsole.WriteLine((abstractCommand.Name.ToUpper()) + format + text);
                }

                BcConsole.WriteLine();
                BcConsole.WriteLine("For more detailed help on a specific command, please use \"HELP --c:<command>\" or \"<Command> --?\".");
            }

            return Task.FromResult(cmdResult);
        }
    }
}
