using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NwbcProcessAgent.Tests
{
    /// <summary>
    /// Fresh user folders for this test run (never the real ones), and client processes for the agent to watch:
    /// a copy of /bin/sleep named NWBC, since the agent registers only processes of that name.
    /// </summary>
    public static class AgentTestEnv
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "nwbc-agent-tests-" + Guid.NewGuid().ToString("N"));

        static AgentTestEnv()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Directory.CreateDirectory(Root);
            File.Copy("/bin/sleep", Path.Combine(Root, "NWBC"));
            Process.Start("chmod", "+x " + Path.Combine(Root, "NWBC")).WaitForExit();
        }

        /// <summary>Starts a client process that ends by itself after <paramref name="seconds"/>.</summary>
        public static Process StartClient(int seconds, string name = "NWBC")
        {
            // its own pipes, so that a client holds none of the runner's output open
            Process client = Process.Start(new ProcessStartInfo(name == "NWBC" ? Path.Combine(Root, "NWBC") : name, seconds.ToString())
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            // Mono returns before the program runs, and the agent knows a client by its name
            while (File.ReadAllText($"/proc/{client.Id}/comm").Trim() != name)
                Thread.Sleep(10);
            return client;
        }
    }
}
