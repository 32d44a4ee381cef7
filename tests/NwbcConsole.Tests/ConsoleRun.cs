using System;
using System.IO;
using System.Threading.Tasks;
using NwbcConsole.BaseConsole;
using NwbcConsole.Commands;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NwbcConsole.Tests
{
    /// <summary>
    /// Runs console lines through the CommandHandler as Program joins it, on fresh user folders made
    /// for this test run (never the real ones), and captures what the commands print.
    /// </summary>
    public static class ConsoleRun
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "nwbc-tests-" + Guid.NewGuid().ToString("N"));

        public static readonly CommandHandler Handler;

        static ConsoleRun()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Directory.CreateDirectory(Root);
            Handler = new CommandHandler();
            BcConsole.Init(">", Handler);
        }

        public static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        public static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        /// <summary>A path below this run's root.</summary>
        public static string TempPath(string name) => Path.Combine(Root, name);

        /// <summary>Executes one console line; returns the result and all that was printed.</summary>
        public static async Task<(CmdHandlerResult Result, string Output)> Run(string line)
        {
            TextWriter previous = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                CmdHandlerResult result = await Handler.ExecuteAsync(line);
                return (result, output.ToString());
            }
            finally
            {
                Console.SetOut(previous);
            }
        }
    }
}
