/*
 * Turns a raw console line into tokens and then into CommandAttribute objects. ParseCmdLine splits
 * the line on spaces, treats double-quoted sections as part of one token, and reports problems
 * through a CmdState out parameter. CommandHandler takes the first token as the command name and
 * passes the rest to ParseAttributes. GetCmdName is a lighter split used for auto-completion.
 */
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using static NwbcConsole.Util.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NwbcConsole.Commands.Base
{
    public class CommandParser
    {
        /// <summary>
        /// Converts a command line to the corresponding first argument (command name)
        /// </summary>
        public static string GetCmdName(string cmdLine)
        {
            if (!cmdLine.IsSet())
            {
                return null;
            }

            // Returns the text before the first space. For example "help --cmd:x" gives "help".
            List<string> argList = cmdLine.Split(' ').ToList();
            if (argList.Count > 0)
            {
                return argList[0];
            }

            return null;
        }

        public static List<string> ParseCmdLine(string cmdLine, out CmdState result)
        {
            List<string> cmdArgs = new List<string>();
            result = CmdState.Continue;

            if (!cmdLine.IsSet())
            {
                result = CmdState.NotFound;
                return cmdArgs;
            }

            // Without quotes this is a plain split. Repeated spaces leave empty tokens here, which
            // ParseAttributes skips because they lack "--".
            if (!cmdLine.Contains('"'))
            {
                cmdArgs = cmdLine.Split(' ').ToList();
            }
            else
            {
                // Walks the line one character at a time with a None/Open/Closed quote state. For
                // example, import --file:"C:\a b.xml" gives "import" and --file:"C:\a b.xml",
                // keeping the inner space and the quotes.
                int max = cmdLine.Length;
                string arg = "";
                int i = 0;
                DoubleQuoteState ds = DoubleQuoteState.None;
                for (; i < max; i++)
                {
                    //Break the command line string into whitespace separated values.
                    if (cmdLine[i] == ' ' && ds != DoubleQuoteState.Open)
                    {
                        // A space outside quotes ends the token and resets the state, so each
                        // token can hold its own quoted section. An unclosed quote keeps the rest
                        // of the line in one token, and no error is set.
                        AddArg(arg, cmdArgs);
                        arg = "";
                        ds = DoubleQuoteState.None; //Reset the double quote state
                    }
                    //Toggle "in double quote" to allow excess whitespace until the close double quote is found.
                    if (cmdLine[i] == '"')
                    {
                        if (ds == DoubleQuoteState.None)
                        {
                            ds = DoubleQuoteState.Open;
                        }
                        else if (ds == DoubleQuoteState.Open)
                        {
                            ds = DoubleQuoteState.Closed;
                        }
                    }
                    //Error: Argument is a quoted string, but ad data after the quote. 
                    if (ds == DoubleQuoteState.Closed && i + 1 < max && cmdLine[i + 1] != ' ')
                    {
                        // A closing quote followed directly by a non-space, as in --a:"x"y, stops
                        // parsing. The partial token is dropped, but tokens collected earlier are
                        // kept.
                        arg = "";
                        result = CmdState.ParsingError;
                        break;
                    }

                    //Printable character or space in double quoted sequence
                    arg += cmdLine[i].ToString();
                }
                AddArg(arg, cmdArgs);
            }
            return cmdArgs;
        }

        private static void AddArg(string arg, List<string> cmdArgs)
        {
            // Trimming and dropping empty results means repeated spaces in the quoted path produce
            // no empty tokens.
            arg = arg.Trim();
            if (arg.IsSet())
            {
                cmdArgs.Add(arg);
            }
        }

        public static List<CommandAttribute> ParseAttributes(List<string> args)
        {
            var cmdAttributes = new List<CommandAttribute>();

            foreach (string a in args)
            {
                string value = "";

                if (a.StartsWith("--"))
                {
                    // TrimStart removes every leading dash, so "---x" reads the same as "--x".
                    // Tokens that do not start with "--" are ignored.
                    var arg = a.TrimStart('-');
                    string attr;

                    if (arg.Contains(":"))
                    {
                        // The split happens at the first colon only, so values may contain colons.
                        // For example "file:C:\x" gives name "file" and value "C:\x".
                        int splitInd = arg.IndexOf(':');
                        attr = arg.Substring(0, splitInd);
                        value = arg.Substring(splitInd + 1);
                    }
                    else
                    {
                        attr = arg.Trim(' ');
                    }

                    if (attr.IsSet())
                    {
                        CommandAttribute cmdAttribute = new CommandAttribute();

                        // A one-letter name becomes ShortName and a longer name becomes FullName,
                        // both lowercased. AbstractCommand.SyncAttributes later matches FullName
                        // exactly and ShortName as a prefix of the supported attribute strings.
                        cmdAttribute.ShortName = attr.Length == 1 ? attr.ToLower() : "";
                        cmdAttribute.FullName = attr.Length > 1 ? attr.ToLower() : "";
                        // The value keeps its case, and only the surrounding double quotes left by
                        // ParseCmdLine are removed.
                        cmdAttribute.Value = value.Trim('"');

                        cmdAttributes.Add(cmdAttribute);

                        Log.Verbose(cmdAttribute.ToString());
                    }
                }
            }

            return cmdAttributes;
        }
    }
}
