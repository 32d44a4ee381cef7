/*
 * Runs the transaction search against a fake backend after a logon load; the patch level in the
 * system info chooses the request and answer format. Below patch level 94 the plain wildcard query
 * is sent and the list answer is read section by section, each entry filling its section's URL
 * template with its name or its own URL_TOKEN. From 94 on the raw query and connection type are
 * added and a ranked answer whose entries fill the fields T1 and T2 is expected. The first test
 * also relies on the search reusing its previous result for a longer query.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using com.sap.nw.nwbc.nwbcruntime.core;
using com.sap.nw.nwbc.nwbcruntime.search;
using Xunit;

namespace com.sap.nw.nwbc.nwbcruntime.Tests
{
    /// <summary>
    /// The search for transactions and apps of a backend server (~api/GetQueriedApplications) in both answer
    /// formats: the list of the older servers (patch level below 94) and the ranked list with URL templates.
    /// </summary>
    public class TransactionSearchTests
    {
        private const string ListAnswer = """
            <asx:abap xmlns:asx="urn:abapxml"><asx:values><R>
              <TRANSACTIONS><URL>/sap/bc/gui/sap/its/webgui?~transaction=@URL_TOKEN@</URL><APPLICATIONS>
                <A><NAME>VA01</NAME><DESCRIPTION>Create Sales Order</DESCRIPTION></A>
                <A><NAME>VA02</NAME></A>
              </APPLICATIONS></TRANSACTIONS>
              <WEB_DYNPRO_ABAPS><URL>/sap/bc/webdynpro/sap/@URL_TOKEN@</URL><APPLICATIONS>
                <A><NAME>VA_APP</NAME><DESCRIPTION>Sales App</DESCRIPTION><URL_TOKEN>va_app_wd</URL_TOKEN></A>
              </APPLICATIONS></WEB_DYNPRO_ABAPS>
            </R></asx:values></asx:abap>
            """;

        private const string RankedAnswer = """
            <asx:abap xmlns:asx="urn:abapxml"><asx:values><R>
              <TRA><URL>/sap/bc/gui/sap/its/webgui?~transaction=@T1@</URL></TRA>
              <WDA><IBN_URI>ls-ibn://@T1@-display?app=@T2@</IBN_URI></WDA>
              <RESULT_LIST>
                <I><DESCR>Sales App</DESCR><APPTYPE>WDA</APPTYPE><T1>SalesOrder</T1><T2>va_app</T2></I>
                <I><DESCR>Create Sales Order</DESCR><APPTYPE>TRA</APPTYPE><T1>VA01</T1></I>
              </RESULT_LIST>
            </R></asx:values></asx:abap>
            """;

        /// <summary>A fake backend server and a connection to it after the logon load; <paramref name="patchLevel"/> goes into the system info.</summary>
        private static async Task<(FakeServer Server, NwbcConnection Connection)> LoggedOn(string patchLevel)
        {
            // The server is returned undisposed; each caller disposes it with a using block.
            var server = new FakeServer();
            server.Answer("GetSystemInfo", AbapNavigationTreeTests.SystemInfo(server, patchLevel))
                .Answer("getnavigationtrees", AbapNavigationTreeTests.Trees);
            NwbcConnection connection = await RuntimeTestEnv.ConnectAndLoad(server.BaseUrl + "sap/bc/ui2/nwbc/");
            return (server, connection);
        }

        /// <summary>
        /// Renders every node as "title -&gt; url" so a whole result can be compared in one
        /// assertion.
        /// </summary>
        private static string[] Titles(AbapNodes nodes) => nodes.Select(n => n.DisplayName + " -> " + n.Url).ToArray();

        [Fact]
        public async Task TheListAnswerGivesTransactionsAndAppsAndIsReusedForLongerQueries()
        {
            var (server, connection) = await LoggedOn("");
            using (server)
            {
                // Registered before the general rule, so the zz query gets the copy marked
                // POSSIBLY_MORE_HITS while any other query gets the plain list.
                server.Answer("query=%2Azz%2A", ListAnswer.Replace("</R>", "<POSSIBLY_MORE_HITS>X</POSSIBLY_MORE_HITS></R>"))
                    .Answer("GetQueriedApplications", ListAnswer);
                string host = server.BaseUrl.TrimEnd('/');

                // The query is wrapped in wildcards, so va is sent as %2Ava%2A, that is *va*,
                // followed by the language of the session.
                AbapNodes nodes = await TransactionWebservice.MatchAbapTransactions("va", connection, CancellationToken.None);

                Assert.Equal("GET /sap/bc/ui2/nwbc/~api/GetQueriedApplications?query=%2Ava%2A&sap-language=EN", server.Requests.Last());
                Assert.Equal(new[]
                {
                    "Create Sales Order (VA01) -> " + host + "/sap/bc/gui/sap/its/webgui?~transaction=VA01",
                    "VA02 -> " + host + "/sap/bc/gui/sap/its/webgui?~transaction=VA02",
                    "Sales App (VA_APP) -> " + host + "/sap/bc/webdynpro/sap/va_app_wd",
                }, Titles(nodes));
                Assert.Equal("VA01", ((AbapTransactionNode)nodes[0]).TransactionCode);
                Assert.False(nodes.HasMoreItems);

                // a longer query that a transaction still matches is answered from the last result
                Assert.Same(nodes, await TransactionWebservice.MatchAbapTransactions("va0", connection, CancellationToken.None));
                // Only one search request reached the server, so va0 was answered without a
                // request.
                Assert.Single(server.Requests, r => r.Contains("GetQueriedApplications"));

                // a truncated answer drops its last entry
                nodes = await TransactionWebservice.MatchAbapTransactions("zz", connection, CancellationToken.None);
                // zz is not answered from the earlier result and is fetched; the dropped entry is
                // the app, leaving the two transactions.
                Assert.True(nodes.HasMoreItems);
                Assert.Equal(new[] { "VA01", "VA02" }, nodes.OfType<AbapTransactionNode>().Select(n => n.TransactionCode));
                Assert.Equal(2, nodes.Count);
            }
        }

        [Fact]
        public async Task TheRankedAnswerFillsTheTemplatesAndFallsBackToTheList()
        {
            // Patch level 94 in the system info switches to the ranked request and answer.
            var (server, connection) = await LoggedOn("<PATCH_LEVEL>94</PATCH_LEVEL>");
            using (server)
            {
                server.Answer("query=%2Ava%2A", RankedAnswer).Answer("query=%2Avb%2A", ListAnswer);
                string host = server.BaseUrl.TrimEnd('/');

                AbapNodes nodes = await TransactionWebservice.MatchAbapTransactions("va", connection, CancellationToken.None);

                // The ranked request adds query_raw with the unwrapped query and the connection
                // type.
                Assert.Equal("GET /sap/bc/ui2/nwbc/~api/GetQueriedApplications?query=%2Ava%2A&query_raw=va&sap-nwbc-connection-type=Abap&sap-language=EN", server.Requests.Last());
                Assert.True(nodes.FuzzySearchResulst);
                // Results keep the server's ranking order rather than the section order, and the
                // title shows T1 in parentheses.
                Assert.Equal(new[]
                {
                    "Sales App (SalesOrder) -> ls-ibn://SalesOrder-display?app=va_app",
                    "Create Sales Order (VA01) -> " + host + "/sap/bc/gui/sap/its/webgui?~transaction=VA01",
                }, Titles(nodes));

                // an answer without templates is read as the list
                nodes = await TransactionWebservice.MatchAbapTransactions("vb", connection, CancellationToken.None);
                // Without templates the flag is false, and all three list entries are kept because
                // POSSIBLY_MORE_HITS is absent.
                Assert.False(nodes.FuzzySearchResulst);
                Assert.Equal(3, nodes.Count);
            }
        }
    }
}
