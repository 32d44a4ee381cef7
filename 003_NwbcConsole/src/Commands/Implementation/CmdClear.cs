/*
 * Implements the CLS command, marked as a console command, which clears the console screen and
 * returns a Continue result without checking any attributes.
 */
using NwbcConsole.BaseConsole;
using NwbcConsole.Commands.Base;
using static NwbcConsole.Util.Enums;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NwbcConsole.Commands.Implementation
{
    public class CmdClear : AbstractCommand
    {
        public CmdClear()
        {
            this.Name = "CLS";
            this.IsConsoleCmd = true;

            this.QuickHelp = "Clears the screen.";
            this.FullHelp = "CLS";
        }

        public override Task<CmdResult> ExecuteAsync(List<CommandAttribute> attributes)
        {
            BcConsole.Clear();

            return Task.FromResult(new CmdResult(CmdState.Continue));
        }
    }
}
