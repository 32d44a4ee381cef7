/*
 * Tests the client's start with /type=portal: logon to a portal server, printing its system line
 * and navigation tree, and treating portal data without a version as version NONE.
 */
using System.Linq;
using Xunit;

namespace NWBC.Tests
{
    /// <summary>
    /// The client's start with /type=portal: it logs on to the stand-in's portal server and prints the system of
    /// its configuration service and the tree of its navigation service.
    /// </summary>
    public class PortalStartTests : IClassFixture<StandInServer>
    {
        private readonly StandInServer _server;

        public PortalStartTests(StandInServer server)
        {
            _server = server;
        }

        [Fact]
        public void TypePortalLogsOnToThePortalAndPrintsItsTree()
        {
            var (exitCode, output) = Programs.Run("NWBC.exe", $"/url={_server.Host}/irj/portal /type=portal /user=DEVELOPER", Programs.NewHome(), "secret\n\n");

            Assert.Equal(0, exitCode);
            Assert.Contains("System EP_7.50, client NCA, user DEVELOPER, release 7.50", output);
            string[] lines = output.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
            Assert.Contains("  Sales", lines);
            Assert.Contains("    Display Sales Order", lines);
            Assert.Contains("    Sales Analysis", lines);
            // The logon is a POST to the ticket issuer, and the tree comes from getNavigationTree.
            Assert.True(_server.WaitFor("POST /ticketissuer/ -> 200 (logon of DEVELOPER"));
            Assert.True(_server.WaitFor("(getNavigationTree)"));
        }

        [Fact]
        public void APortalWithoutVersionDataIsTakenAsVersionNone()
        {
            // Uses a separate server on a copy of portal.xml with the version attribute removed;
            // the using block disposes it after the test.
            using (var server = new StandInServer(Programs.DataCopy("portal.xml", data => data.Replace(" version=\"7.50\"", ""))))
            {
                var (exitCode, output) = Programs.Run("NWBC.exe", $"/url={server.Host}/irj/portal /type=portal /user=DEVELOPER", Programs.NewHome(), "secret\n\n");

                Assert.Equal(0, exitCode);
                // Carriage returns are removed so that the empty release is matched just before
                // the line end, as in "release \n".
                Assert.Contains("System EP_NONE, client NCA, user DEVELOPER, release \n", output.Replace("\r", ""));
            }
        }
    }
}
