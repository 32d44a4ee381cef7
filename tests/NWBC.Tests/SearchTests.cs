using System.Linq;
using Xunit;

namespace NWBC.Tests
{
    /// <summary>
    /// The typed lines of the client's start: each is searched for transactions and applications on the backend
    /// system, and each match prints with the URL its navigation resolves to.
    /// </summary>
    public class SearchTests : IClassFixture<StandInServer>
    {
        private readonly StandInServer _server;

        public SearchTests(StandInServer server)
        {
            _server = server;
        }

        /// <summary>The lines printed for the matches of the typed texts.</summary>
        private static string[] Matches(string output)
        {
            return output.Split('\n').Select(l => l.TrimEnd('\r')).SkipWhile(l => !l.StartsWith("Type a text")).Where(l => l.StartsWith("  ")).ToArray();
        }

        [Fact]
        public void ATypedTextPrintsTheRankedMatchesWithTheirResolvedUrls()
        {
            var (_, output) = Programs.Run("NWBC.exe", "/connectionname=NWB", Programs.NewHome(_server.Port), "secret\nsales\n\n");

            string gui = _server.Host + "/sap/bc/gui/sap/its/webgui?~transaction=";
            Assert.Equal(new[]
            {
                "  Sales Analysis (SALES_ANALYSIS): " + _server.Host + "/sap/bc/webdynpro/sap/sales_analysis",
                "  Create Sales Order (VA01): " + gui + "VA01",
                "  Change Sales Order (VA02): " + gui + "VA02",
                "  Display Sales Order (VA03): " + gui + "VA03",
            }, Matches(output));
            // the application's intent is resolved by the backend
            Assert.True(_server.WaitFor("GET /sap/bc/ui2/nwbc/~api/EPCM_DO_NAVIGATE?target=ls-ibn%3A%2F%2FSalesOrder-analyze"));
        }

        [Fact]
        public void AnOlderSystemsListsAreMergedAndSortedByName()
        {
            using (var server = new StandInServer(Programs.DataCopy("system.xml", data => data.Replace("patchLevel=\"94\"", "patchLevel=\"93\""))))
            {
                var (_, output) = Programs.Run("NWBC.exe", "/connectionname=NWB", Programs.NewHome(server.Port), "secret\nsales\n\n");

                string gui = server.Host + "/sap/bc/gui/sap/its/webgui?~transaction=";
                Assert.Equal(new[]
                {
                    "  Change Sales Order (VA02): " + gui + "VA02",
                    "  Create Sales Order (VA01): " + gui + "VA01",
                    "  Display Sales Order (VA03): " + gui + "VA03",
                    "  Sales Analysis (SALES_ANALYSIS): " + server.Host + "/sap/bc/webdynpro/sap/sales_analysis",
                }, Matches(output));
                Assert.True(server.WaitFor("(4 hits, lists)"));
            }
        }
    }
}
