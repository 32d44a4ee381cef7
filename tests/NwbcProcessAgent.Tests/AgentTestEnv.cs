using System;
using System.Diagnostics;
using System.IO;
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
            // its own pipes, so that a client outliving the test run holds none of the runner's output open
            return Process.Start(new ProcessStartInfo(name == "NWBC" ? Path.Combine(Root, "NWBC") : name, seconds.ToString())
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
        }
    }
}
