/*
 * Handles the quit command by returning an already completed task whose result carries the Exit
 * state. It checks no attributes and performs no permission check, so any arguments given with the
 * command are ignored and the caller is left to act on that state.
 */
using System.Threading.Tasks;
using NwbcConsole.Commands.Base;
using static NwbcConsole.Util.Enums;
using System.Collections.Generic;

namespace NwbcConsole.Commands.Implementation
{
    public class CmdExit : AbstractCommand
    {
        public CmdExit()
        {
            Name = "EXIT";
            IsConsoleCmd = true;
            QuickHelp = "Quits the SAP Business Client console.";
            FullHelp = "EXIT";
        }

        /// <summary>
        /// Exit the console
        /// </summary>
        /// <param name="attributes"></param>
        /// <returns></returns>
        public override Task<CmdResult> ExecuteAsync(List<CommandAttribute> attributes)
        {
            return Task.FromResult(new CmdResult(CmdState.Exit));
        }
    }
}
