/*
 * Runs the client executables against the test server and checks their console output, exit code
 * and the server's log. The tests cover logon, tree printing, logoff, a refused logon, a failing
 * logon and the support report. Input goes to standard input: the password first, then an empty
 * line that logs off.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace NWBC.Tests
{
    /// <summary>
    /// The client's start against the backend stand-in: the connection of the shipped landscape, logged on with
    /// the password of its user in stubs/backend/system.xml.
    /// </summary>
    public class ClientStartTests : IClassFixture<StandInServer>
    {
        private readonly StandInServer _server;
        /// <summary>
        /// The field is static because xUnit creates a new instance per test. The three tests of
        /// the successful start therefore share one run, which the property below starts on first
        /// use and then reuses.
        /// </summary>
        private static (int ExitCode, string Output)? _loggedOn;

        public ClientStartTests(StandInServer server)
        {
            _server = server;
        }

        /// <summary>One start that logs on with the right password and logs off at once.</summary>
        private (int ExitCode, string Output) LoggedOn =>
            _loggedOn ?? (_loggedOn = Programs.Run("NWBC.exe", "/connectionname=NWB", Programs.NewHome(_server.Port), "secret\n\n")).Value;

        [Fact]
        public void LogsOnAndPrintsTheSystem()
        {
            // After logon the client prints one line with system, client, user and release.
            Assert.Contains("System NWB, client 100, user DEVELOPER, release 3.6.0", LoggedOn.Output);
            Assert.True(_server.WaitFor("(logon of DEVELOPER in client 100)"));
        }

        [Fact]
        public void PrintsTheNavigationTreeIndented()
        {
            // Carriage returns are trimmed so the exact line matches work on CRLF output. Each
            // tree level is indented by two more spaces.
            string[] lines = LoggedOn.Output.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
            Assert.Contains("  Sales", lines);
            Assert.Contains("    Sales Orders", lines);
            Assert.Contains("      Create Sales Order", lines);
            Assert.Contains("  Reports", lines);
            Assert.Contains("    Sales Analysis", lines);
        }

        [Fact]
        public void LogsOffOnAnEmptyLine()
        {
            Assert.Equal(0, LoggedOn.ExitCode);
            Assert.True(_server.WaitFor("(session of DEVELOPER in client 100 ended)"));
        }

        [Fact]
        public void RefusesAWrongPasswordWithTheServersReason()
        {
            // This is a new run rather than the shared one, and the empty line still ends the
            // input.
            var (exitCode, output) = Programs.Run("NWBC.exe", "/connectionname=NWB", Programs.NewHome(_server.Port), "wrong\n\n");
            Assert.Equal(1, exitCode);
            Assert.Contains("on NWB: name or password is incorrect", output);
            Assert.DoesNotContain("System NWB", output);
            Assert.True(_server.WaitFor("(logon refused: name or password is incorrect)"));
        }

        [Fact]
        public void AFailingLogonEndsWithItsReason()
        {
            // /automation= takes the connection's values from the command line: without /url= and /type= the logon fails
            var (exitCode, output) = Programs.Run("NWBC.exe", "/connectionname=NWB /automation=1", Programs.NewHome(_server.Port), "DEVELOPER\nsecret\n\n");
            Assert.Equal(1, exitCode);
            // Only the prefix is fixed; the reason after it comes from the failing logon.
            Assert.Matches("on NWB: .+", output);
        }

        [Fact]
        public void SupportReportArchivesTheTraceOfTheStartedClient()
        {
            string home = Programs.NewHome(_server.Port);
            // The escaped quotes pass the whole client argument string as one --args value.
            var (_, output) = Programs.Run("NwbcConsole.exe", "crsuprep --silent --sync \"--args:\\\"/connectionname=NWB /optionaltrace=http\\\"\"", home, "secret\n\n");
            // The report starts the client with the given arguments plus full trace level and
            // synchronous tracing.
            Assert.Contains("NWBC.exe /connectionname=NWB /optionaltrace=http /trace=NWBC_TRACE_LEVEL_TRACE /synctrace", output);
            string zip = Directory.GetFiles(Path.Combine(home, "data", "SAP", "NWBC"), "cSupportReport*.zip").Single();
            // Exactly one archive entry must match Traces/NWBC_<digits>.trc, otherwise Single
            // throws.
            using (ZipArchive archive = ZipFile.OpenRead(zip))
            using (StreamReader trace = new StreamReader(archive.Entries.Single(e => Regex.IsMatch(e.FullName, @"^Traces/NWBC_\d+\.trc$")).Open()))
            {
                // the HTTP trace holds each request with its answer, e.g. the system info
                string text = trace.ReadToEnd();
                Assert.Contains("HTTP trace of GET " + _server.Host + "/sap/bc/ui2/nwbc/~api/GetSystemInfo", text);
                Assert.Contains("---Response Body---\n<SystemInfo>", text);
            }
            // HTTP tracing stays off in the saved options afterwards, so /optionaltrace=http
            // applies to that run only.
            Assert.Contains("<HTTP_TRACE_ENABLED>false</HTTP_TRACE_ENABLED>", File.ReadAllText(Path.Combine(home, "config", "SAP", "NWBC", "NwbcOptions.xml")));
        }
    }
}
