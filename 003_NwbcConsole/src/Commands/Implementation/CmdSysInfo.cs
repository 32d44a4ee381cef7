/*
 * Prints the first seven system information tables as plain text. Each table's Dump callback
 * appends one line per call to a shared StringBuilder, and the whole text is written to the
 * console at once.
 */
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using com.sap.nw.nwbc.util.info;
using NwbcConsole.Commands.Base;
using static NwbcConsole.Util.Enums;

namespace NwbcConsole.Commands.Implementation
{
    public class CmdSysInfo : AbstractCommand
    {
        public CmdSysInfo()
        {
            Name = "SYSINFO";
            QuickHelp = "Displays system informations which are also part of the log file.";
            FullHelp = "SYSINFO";
        }

        /// <summary>
        /// Prints all important system informations which are also part of the system trace
        /// </summary>
        /// <param name="attributes"></param>
        /// <returns></returns>
        public override Task<CmdResult> ExecuteAsync(List<CommandAttribute> attributes)
        {
            var cmdResult = new CmdResult();
            if (!CheckPermissibility(cmdResult, attributes))
                return Task.FromResult(cmdResult);

            // A fixed-size copy: GetAllSystemInfos must return a List with at least seven tables.
            // Otherwise the cast or CopyTo throws, and any tables after the seventh are left out.
            var tables = new BasicSystemInformation.Table[7];
            ((List<BasicSystemInformation.Table>)BasicSystemInformation.GetAllSystemInfos()).CopyTo(0, tables, 0, 7);
            var sysInfo = new StringBuilder();

            foreach (var table in tables)
            {
                // For each call the callback joins every argument with no separator and ends the
                // line.
                table.Dump(delegate(object[] args)
                {
                    // The typed foreach casts every element to string, so the arguments must be
                    // strings.
                    foreach (string arg in args)
                    {
                        sysInfo.Append(arg);
                    }

                    sysInfo.AppendLine();
                });
            }

            BaseConsole.BcConsole.WriteLine(sysInfo.ToString());

            return Task.FromResult(cmdResult);
        }
    }
}
