/*
 * Runs one console line from start to end and offers auto-completion. ExecuteAsync trims the line
 * and rewrites "cmd --?" or "cmd --help" into a help call. It then parses the line, looks up the
 * command in the shared CommandList, runs it with the parsed attributes, prints a message for
 * failure states, and forces Exit when "--exit" appears. The list sits in a static field that
 * every constructor call replaces, so the static CmdList and all handler instances see the list
 * built last. GetProposalListForCommand reads the same list to suggest command names, attribute
 * names or predefined attribute values, depending on what has been typed.
 */
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using NwbcConsole.BaseConsole;
using NwbcConsole.Commands.Base;
using NwbcConsole.Util;
using static NwbcConsole.Util.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static NwbcConsole.Commands.Base.CommandParser;

namespace NwbcConsole.Commands
{
    public class CommandHandler
    {
        private static CommandList _cmdList;

        /// <summary>
        /// Creating any handler rebuilds the command list for all users of CmdList.
        /// </summary>
        public CommandHandler()
        {
            // (Re)Initialize console commands
            _cmdList = new CommandList();
        }

        public static CommandList CmdList
        {
            get { return _cmdList; }
        }

        public async Task<CmdHandlerResult> ExecuteAsync(string consoleLine)
        {
            CmdHandlerResult cmdResult = new CmdHandlerResult(consoleLine);

            CmdState newState;
            try
            {
                string cmdLine = consoleLine.Trim(' ');

                Log.Verbose("> " + cmdLine);

                if (!cmdLine.IsSet())
                {
                    // A blank line returns early, skipping the blank output line and the state
                    // assignment below.
                    return cmdResult;
                }

                // Help rewriting must happen before parsing, so "x --?" is parsed and run as "help
                // --cmd:x".
                CheckCmdHelp(ref cmdLine);

                // Parse the command line
                List<string> args = ParseCmdLine(cmdLine, out newState);
                // If the quoted parse fails inside the first token, the list is empty. This index
                // then throws, and the catch below reports Error.
                string cmdName = args[0];
                args.RemoveAt(0);

                AbstractCommand cmd = _cmdList.TryGetCommand(cmdName);
                // An unknown command name overrides any parsing state, so NotFound is reported
                // instead of ParsingError.
                newState = cmd != null ? newState : CmdState.NotFound;
                // Only Continue runs the command. Any other state goes straight to HandleResult.
                if (newState == CmdState.Continue)
                {
                    Log.Verbose(string.Format("Found valid command: {0}", cmd));

                    List<CommandAttribute> attributes = ParseAttributes(args);

                    CmdResult res = await cmd.ExecuteAsync(attributes);
                    newState = res.State;
                    // When the command writes no output, the state name is used as the output
                    // text.
                    cmdResult.Out = res.Out.IsSet() ? res.Out : res.State.ToString();
                }

                // This is set even when no command was found, in which case it is null.
                cmdResult.ExecutedCommand = cmd;

                HandleResult(cmdName, newState);

                // This runs after HandleResult, so the message for the real state prints first.
                // Any "--exit" in the line, including one inside a quoted value, then forces Exit.
                CheckExit(cmdLine, ref newState);
            }
            catch (Exception ex)
            {
                // Exceptions from parsing, lookup or execution become Error. HandleResult has no
                // case for Error, so only this message is shown.
                Console.Error.WriteLine(ex.Message);
                newState = CmdState.Error;
            }

            BcConsole.WriteLine();

            cmdResult.State = newState;

            return cmdResult;
        }

        /// <summary>
        /// Get auto completion proposal list for a possible command identified in the given command arguments.
        /// </summary>
        /// <param name="cmdLine">the current content of the BC console input line</param>
        public ProposalList GetProposalListForCommand(string cmdLine)
        {
            ProposalList proposalList = new ProposalList();

            // No whitespace: determine proposal list for all commands
            if (!cmdLine.Contains(" "))
            {
                proposalList.AddRange(_cmdList.GetCmdProposalList()
                                              .Where(x => x.StartsWith(cmdLine, true, System.Globalization.CultureInfo.InvariantCulture))
                                              .ToList());

                // LeftPart is set to the typed text these proposals were filtered by.
                proposalList.LeftPart = cmdLine;
            }
            // Whitespace and " --": Identify the command to find proposal list for the command attributes
            else if (cmdLine.Contains(" --"))
            {
                string cmdName = GetCmdName(cmdLine);
                if (cmdName.IsSet())
                {
                    // Find the command in the command list
                    AbstractCommand cmd = _cmdList.TryGetCommand(cmdName);
                    // Valid command found
                    if (cmd != null)
                    {
                        // Get the attribute string part from the end of the command line
                        int indexOfLastAttrInd = cmdLine.LastIndexOf(" --");

                        // Only the text after the last " --" counts. For example "help --cmd:de"
                        // gives "cmd:de".
                        string rightAttrStr = cmdLine.Substring(indexOfLastAttrInd + 3);
                        rightAttrStr = rightAttrStr.ToLower();

                        // With no colon or space the attribute name is still being typed. Names
                        // starting with "#", the test flags, are never proposed.
                        if (!rightAttrStr.Contains(":")
                            && !rightAttrStr.Contains(" "))
                        {
                            proposalList.AddRange(cmd.AttributeStrings.Where(x => x.StartsWith(rightAttrStr, true, System.Globalization.CultureInfo.InvariantCulture)
                                                                                  && (!x.StartsWith("#"))).ToList());

                            proposalList.LeftPart = rightAttrStr.ToLower();
                        }
                        else
                        {
                            // Iterate over the possible attributes
                            foreach (string attr in cmd.AttributeStrings)
                            {
                                // An attribute matches on its full name or on its first letter
                                // followed by ":". For example "cmd:de" matches "cmd:", and "c:de"
                                // matches too.
                                string fullAttrStr = (attr + ":").ToLower();
                                string shortAttrStr = (attr.Substring(0, 1) + ":").ToLower();

                                // Assuming command attributes always end by ':'
                                if (rightAttrStr.StartsWith(fullAttrStr) || rightAttrStr.StartsWith(shortAttrStr))
                                {
                                    // Attributes without predefined values are skipped and the
                                    // loop goes on. The first attribute in AttributeStrings order
                                    // that has values wins.
                                    if (cmd.PreDefinedValuesList.ContainsKey(attr))
                                    {
                                        // Get the attribute value from the right attribute string
                                        int cmdInd = rightAttrStr.IndexOf(":");
                                        // Everything up to and including the first colon is
                                        // removed. For example "cmd:de" leaves "de", and the
                                        // predefined values starting with "de" are proposed.
                                        string valueStr = rightAttrStr.Remove(0, cmdInd + 1);

                                        proposalList.AddRange(cmd.PreDefinedValuesList[attr].Where(x => x.StartsWith(valueStr, true, System.Globalization.CultureInfo.InvariantCulture)));

                                        proposalList.LeftPart = valueStr;

                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return proposalList;
        }

        private void HandleResult(string cmdName, CmdState state)
        {
            // Continue, Error and any state not listed print nothing, while Exception and Exit are
            // only logged.
            switch (state)
            {
                case CmdState.NotFound:
                    BcConsole.WriteLine("\"" + cmdName + "\" is not recognized as an internal SAP Business Client console command.");
                    break;
                case CmdState.NotAllowed:
                    BcConsole.WriteLine("You have not the access rights to execute command \"" + cmdName + "\".");
                    break;
                case CmdState.Incomplete:
                    BcConsole.WriteLine("The command \"" + cmdName + "\" is incomplete. Not all mandatory attributes are defined. Check " + cmdName + " --?");
                    break;
                case CmdState.ParsingError:
                    BcConsole.WriteLine("Parsing Error detected in the command line for \"" + cmdName + "\". Could not identify all attributes. Please check for syntax error.");
                    break;
                case CmdState.Exception:
                    Log.Verbose("A code exception occurs during command execution.");
                    break;
                case CmdState.Exit:
                    Log.Verbose("User decision to exit the command prompt");
                    break;
                case CmdState.Cancel:
                    BcConsole.WriteLine("Command \"" + cmdName + "\" is aborted by user.");
                    break;
            }
        }

        private void CheckExit(string cmdLine, ref CmdState state)
        {
            // Parameter --exit runs always to exit the console
            if (cmdLine.Contains("--exit", StringComparison.InvariantCultureIgnoreCase))
            {
                state = CmdState.Exit;
            }
        }

        private void CheckCmdHelp(ref string cmdLine)
        {
            // "--?" must match exactly at the end of the line, while "--help" matches in any case.
            if (cmdLine.EndsWith("--?") ||
                cmdLine.EndsWith("--help", StringComparison.InvariantCultureIgnoreCase))
            {
                // Keys are checked in sorted order, and the first one that prefixes the line wins.
                // If none qualifies, the line is left unchanged and parsed normally.
                foreach (string cmdKey in _cmdList.Keys)
                {
                    if (cmdLine.ToLower().StartsWith(cmdKey.ToLower()))
                    {
                        string rest = cmdLine.Remove(0, cmdKey.Length);
                        // The key must be followed by a space or "--". This stops a key such as
                        // "ab" from capturing a typed command "abc --?".
                        if (rest.StartsWith(" ") ||
                            rest.StartsWith("--"))
                        {
                            cmdLine = "help --cmd:" + cmdKey;
                            break;
                        }
                    }
                }
            }
        }
    }
}
