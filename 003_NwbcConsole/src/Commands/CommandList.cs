/*
 * Registry of console commands, kept as a sorted dictionary keyed by each command's lowercased
 * Name. Lookups lowercase the requested name, which makes them case-insensitive.
 */
using NwbcConsole.Commands.Base;
using NwbcConsole.Commands.Implementation;
using System.Collections.Generic;
using System.Linq;
using com.sap.nw.nwbc.util;

namespace NwbcConsole.Commands
{
    public class CommandList : SortedDictionary<string, AbstractCommand>
    {
        /// <summary>
        /// Each AddCmd throws on a duplicate lowercased name. The help command's "cmd" values are
        /// taken after all commands are registered, so they list every key, and a command named
        /// "help" must exist.
        /// </summary>
        public CommandList() : base()
        {
            AddCmd(new CmdExit());
            AddCmd(new CmdHelp());
            AddCmd(new CmdClear());
            AddCmd(new CmdChangeUser());
            AddCmd(new CmdClearCache());
            AddCmd(new CmdDelete());
            AddCmd(new CmdDisplayData());
            AddCmd(new CmdVersion());
            AddCmd(new CmdDbFileLocation());
            AddCmd(new CmdImportFavorites());
            AddCmd(new CmdExportFavorites());
            AddCmd(new CmdPaths());
            AddCmd(new CmdSysInfo());
            AddCmd(new CmdCheckInstallation());
            AddCmd(new CmdArchiveFiles());
            AddCmd(new CmdCleanUpDb());
            AddCmd(new CmdLandscapeValidation());
            AddCmd(new CmdCreateSupportReport());
            AddCmd(new CmdBackupUserData());

            // Support CMD parameter for help command
            this["help"].PreDefinedValuesList.Add("cmd", GetCmdProposalList());
        }

        public AbstractCommand TryGetCommand(string cmd)
        {
            AbstractCommand command = null;

            if (cmd.IsSet())
            {
                // Returns null when the name is unset or unknown.
                TryGetValue(cmd.ToLower(), out command);
            }

            return command;
        }

        public List<string> GetCmdProposalList()
        {
            // Returns a new list of the keys in sorted order.
            return Keys.ToList();
        }

        private void AddCmd(AbstractCommand cmd)
        {
            this.Add(cmd.Name.ToLower(), cmd);
        }
    }
}
