#pragma warning disable IDE0005
using com.sap.nw.nwbc.settings;
using com.sap.nw.nwbc.util.trace;
using System;
using System.Diagnostics;
using com.sap.nw.nwbc.util;
using NwbcConsole.BaseConsole;
using NwbcConsole.Commands;
using NwbcConsole.Util;
using System.Threading.Tasks;

#pragma warning restore IDE0005

namespace NwbcConsole
{
    /// <summary>
    /// Entry point: runs one command given as start arguments and exits, or otherwise loops reading
    /// and executing commands until a command returns the Exit state.
    /// </summary>
    class Program
    {
        /// <summary>
        /// The prompt character.
        /// </summary>
        static char Prompt = '>';

        /// <summary>
        /// The main method.
        /// </summary>
        /// <param name="args">Arguments to handle.</param>
        static async Task<int> Main(string[] args)
        {
            // restore the "Trace" log level via user settings
            com.sap.nw.nwbc.util.trace.LogInfrastructure.TraceLevel = await Settings.FetchExternal("LastSelectedTraceLevel", System.Diagnostics.TraceLevel.Off, "");
            // Logging starts only after the trace level is restored, so the first entries already
            // follow the user's chosen level.
            Log.StartLogging();
            try
            {
                CommandHandler cmdHandler = new CommandHandler();
                // Init must run before HandleArgs, because it creates the history stack and stores
                // the handler used for tab completion and output.
                BcConsole.Init(Prompt.ToString(), cmdHandler);
                CmdHandlerResult result = await HandleArgs(cmdHandler, args);
                while (result.State != Enums.CmdState.Exit)
                {
                    string cmdLine = BcConsole.ReadLine();
                    // A line may begin with pasted prompt characters; stripping them keeps the
                    // command name intact for the handler.
                    cmdLine = cmdLine.TrimStart(Prompt);

                    result = await cmdHandler.ExecuteAsync(cmdLine);
                    Log.Verbose($"ExecuteAsync returns with result: {result.State}");
                }
                Log.Verbose("Command loop ended. Exit program.");
            }
            catch (Exception ex)
            {
                BcConsole.WriteLine(ex.Message);
                // Under a debugger the window would close at once, hiding the exception message,
                // so the program waits for input first.
                if (Debugger.IsAttached)
                {
                    BcConsole.WriteLine("[In Debugger]Press a key to exit...");
                    BcConsole.ReadLine();
                }
            }

            // The exit code is always 0, even after an exception or a failed command.
            return 0;
        }

        /// <summary>
        /// Handle command line arguments.
        /// </summary>
        /// <param name="cmdHandler">The command handler.</param>
        /// <param name="args">The command line arguments.</param>
        /// <returns>A task with the CmdHandlerResult.</returns>
        static async Task<CmdHandlerResult> HandleArgs(CommandHandler cmdHandler, string[] args)
        {
            using (new Footprint("HandleArgs(args=" + string.Join(" ", args) + ")"))
            {
                CmdHandlerResult result = new CmdHandlerResult("")
                {
                    State = Enums.CmdState.Continue,
                };
                if (args.Length > 0)
                {
                    string consoleLine = string.Join(" ", args);
                    Log.Verbose($"Console started via batch, execute command {consoleLine} and exit.");
                    result.In = consoleLine;
                    // Needed to identify the command line executed outside of console, anyway we get the console output
                    BcConsole.WriteLine(Prompt + consoleLine);
                    // All arguments are joined with single spaces, so quoting from the caller's
                    // shell is not preserved inside one argument.
                    result = await cmdHandler.ExecuteAsync(consoleLine);
                    Log.Verbose($"ExecuteAsync returns with result: {result.State}");
                    // Whatever state the command returned, a batch run always ends the program
                    // after this single command.
                    result.State = Enums.CmdState.Exit; // Exit console after executing commands from batch file
                    Log.Verbose($"Result set to Exit to close console window after batch command"); // Log here for a full trace to close console window after batch command
                }
                return result;
            }
        }
    }
}
