/*
 * Logs on to a FakeServer with the shared answers of AbapNavigationTreeTests, then registers more
 * answers and resolves three kinds of target through the backend: a sap-nwbc URL, a tree node
 * whose URL is a portal target, and a business object. Each test checks the query the backend
 * sends and how the answer's relative URL, type, window mode and post body become the result. It
 * also checks that empty, non-XML or not-found answers end in an exception, or in false plus one
 * dialog.
 */
using System.Linq;
using System.Threading.Tasks;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.backend;
using com.sap.nw.nwbc.nwbcruntime.core;
using com.sap.nw.nwbc.nwbcruntime.navigation.core;
using com.sap.nw.nwbc.nwbcruntime.session;
using com.sap.nw.nwbc.util;
using Xunit;

namespace com.sap.nw.nwbc.nwbcruntime.Tests
{
    /// <summary>
    /// The resolving answers of a backend server: ~api/RESOLVE_NAVIGATION (a sap-nwbc URL),
    /// ~api/EPCM_DO_NAVIGATE (a target of the tree) and ~api/EPCM_DO_OBJECT_BASED_NAVIGATE (a business object).
    /// </summary>
    public class AbapResolvingTests
    {
        /// <summary>A fake backend server and a connection to it after the logon load.</summary>
        private static async Task<(FakeServer Server, AbstractBackend Backend)> LoggedOn()
        {
            // The server is returned undisposed; each caller disposes it with a using block.
            var server = new FakeServer();
            server.Answer("GetSystemInfo", AbapNavigationTreeTests.SystemInfo(server)).Answer("getnavigationtrees", AbapNavigationTreeTests.Trees);
            NwbcConnection connection = await RuntimeTestEnv.ConnectAndLoad(server.BaseUrl + "sap/bc/ui2/nwbc/");
            return (server, (AbstractBackend)connection.Backend);
        }

        [Fact]
        public async Task ASapNwbcUrlResolvesToUrlTypeModeAndNode()
        {
            var (server, backend) = await LoggedOn();
            using (server)
            {
                // The ERRORPAGE answer is an empty body, and the BROKEN answer has an unclosed URL
                // element, so it is not XML.
                server.Answer("ERRORPAGE", "")
                    .Answer("BROKEN", "<asx:abap xmlns:asx=\"urn:abapxml\"><URL>/x</asx:abap>")
                    .Answer("RESOLVE_NAVIGATION", "<asx:abap xmlns:asx=\"urn:abapxml\"><asx:values><RESULT><URL>/sap/bc/gui/sap/its/webgui</URL>" +
                        "<QUERY_PARMS>~transaction=VA01</QUERY_PARMS><OBJECT_ID>4</OBJECT_ID><CANVAS__TYPE>TR</CANVAS__TYPE>" +
                        "<CANVAS__WINDOW>app</CANVAS__WINDOW><ANSWER_CACHEABLE>X</ANSWER_CACHEABLE></RESULT></asx:values></asx:abap>");

                // The sap-nwbc URL wraps the server's own address, which the backend turns into a
                // RESOLVE_NAVIGATION request to that server.
                ResolvingResult result = await backend.ResolveNwbcUrl("sap-nwbc://" + server.BaseUrl + "sap/bc/ui2/nwbc/~transaction=VA01");

                Assert.Contains(server.Requests, r => r.StartsWith("GET /sap/bc/ui2/nwbc/~api/RESOLVE_NAVIGATION?append_query_parms_to_url=X&source=sap-nwbc"));
                // The resolved URL is relative to the server's base URL, not to the web GUI host,
                // and QUERY_PARMS is appended after "?".
                Assert.Equal(server.BaseUrl + "sap/bc/gui/sap/its/webgui?~transaction=VA01", result.Url);
                // CANVAS__TYPE TR becomes GUI, CANVAS__WINDOW app becomes Sub, and OBJECT_ID
                // becomes the NodeId.
                Assert.Equal((CanvasAppType.GUI, LsapiNavMode.Sub, "4"), (result.NodeType, result.Mode, result.NodeId));
                // The node is the tree entry with OBJECT_ID 4, which is U4.
                Assert.Equal("U4", result.Node.Id);

                // an empty answer and one that is no XML
                await Assert.ThrowsAsync<NwbcException>(() => backend.ResolveNwbcUrl("sap-nwbc://ERRORPAGE"));
                await Assert.ThrowsAsync<NwbcException>(() => backend.ResolveNwbcUrl("sap-nwbc://BROKEN"));
            }
        }

        [Fact]
        public async Task ATreeTargetResolvesThroughDoNavigateOnceThenFromTheCache()
        {
            var (server, backend) = await LoggedOn();
            using (server)
            {
                server.Answer("EPCM_DO_NAVIGATE", "<asx:abap xmlns:asx=\"urn:abapxml\"><asx:values><EPCM_DO_NAVIGATE><TARGET_URL>/sap/bc/webdynpro/sap/sales_app</TARGET_URL>" +
                    "<REPORT_TYPE>WDA</REPORT_TYPE><ANSWER_CACHEABLE>X</ANSWER_CACHEABLE>" +
                    "<POST_BODY><IHTTPNVP><NAME>order</NAME><VALUE>4711 A</VALUE></IHTTPNVP><IHTTPNVP><NAME>mode</NAME><VALUE>edit</VALUE></IHTTPNVP></POST_BODY>" +
                    "</EPCM_DO_NAVIGATE></asx:values></asx:abap>");
                // The start URL carries sap-nwbc-context=CTX1, the same value as the CONTEXT of
                // the system info.
                RuntimeTestEnv.Ui.StartUrl = server.BaseUrl + "sap/bc/ui5_ui5/sales?sap-nwbc-context=CTX1";
                // U9 is the OT entry whose URL is the portal target pcd:portal_content/sales.
                var node = await backend.FindNode("U9");

                // The resolve runs twice to show that the second pass gives the same result.
                for (int i = 0; i < 2; i++)
                {
                    NavigationContext context = await backend.Resolve(new NavigationContext(node) { CallingSessionId = new SessionId() });

                    Assert.True(context.IsResolved);
                    Assert.Equal(server.BaseUrl + "sap/bc/webdynpro/sap/sales_app", context.Node.Url);
                    Assert.Equal(CanvasAppType.WDA, context.Node.CanvAppType);
                    // The POST_BODY pairs are form-encoded: the space in "4711 A" becomes "+", and
                    // the pairs are joined with "&".
                    Assert.Equal("order=4711+A&mode=edit", context.Postbody.AsStringQuery);
                }
                // A single request for both passes: with ANSWER_CACHEABLE set, the second resolve
                // is served from the cache.
                string request = Assert.Single(server.Requests, r => r.Contains("EPCM_DO_NAVIGATE"));
                // The target is URL-encoded, with ":" becoming %3A and "/" becoming %2F.
                Assert.StartsWith("GET /sap/bc/ui2/nwbc/~api/EPCM_DO_NAVIGATE?nwbc_context=CTX1&sap-nwbc-context=CTX1&target=pcd%3Aportal_content%2Fsales", request);
            }
        }

        [Fact]
        public async Task ABusinessObjectOpensTheAnsweredEntryOrShowsAnError()
        {
            var (server, backend) = await LoggedOn();
            using (server)
            {
                // A request naming the business object Unknown gets a NOT_FOUND answer.
                server.Answer("business_object_name=Unknown", "<asx:abap xmlns:asx=\"urn:abapxml\"><asx:values><NOT_FOUND/></asx:values></asx:abap>")
                    .Answer("EPCM_DO_OBJECT_BASED_NAVIGATE", "<asx:abap xmlns:asx=\"urn:abapxml\"><asx:values><EPCM_DO_OBJECT_BASED_NAVIGATE>" +
                        "<TARGET_URL>/sap/bc/gui/sap/its/webgui?~transaction=VA03</TARGET_URL><MODE>EPCM_OPEN_IN_NEW_WINDOW</MODE>" +
                        "<NAVIGATION_ENTRY><UNIQUE_ID>U4</UNIQUE_ID><OBJECT_ID>4</OBJECT_ID><TEXT>Display Order</TEXT><REPORT_TYPE>TR</REPORT_TYPE></NAVIGATION_ENTRY>" +
                        "</EPCM_DO_OBJECT_BASED_NAVIGATE></asx:values></asx:abap>");
                // The session is opened on U1, and its id must come back as the calling session of
                // the navigation.
                var session = new SapSession(await backend.FindNode("U1"));

                Assert.True(await backend.ResolveAndNavigate(new OBNResolvingRequest("ALIAS", "SalesOrder", "id=4711", "display", null, null, LsapiNavMode.Default, session)));

                // The object value "id=4711" is sent encoded as id%3D4711.
                Assert.Contains(server.Requests, r => r.Contains("~api/EPCM_DO_OBJECT_BASED_NAVIGATE?system_alias=ALIAS&business_object_name=SalesOrder&operation=display&object_value=id%3D4711"));
                NavigationContext context = Assert.Single(RuntimeTestEnv.Ui.Navigations);
                Assert.IsType<ObnNode>(context.Node);
                Assert.Equal("Display Order", context.Node.DisplayName);
                Assert.Equal(server.BaseUrl + "sap/bc/gui/sap/its/webgui?~transaction=VA03", context.Node.Url);
                Assert.Equal(CanvasAppType.GUI, context.Node.CanvAppType);
                // MODE EPCM_OPEN_IN_NEW_WINDOW becomes LSAPI_NAV_NEW_WINDOW, and such a navigation
                // is not put into the history.
                Assert.Equal(LsapiNavMode.LSAPI_NAV_NEW_WINDOW, context.NavigationMode);
                Assert.False(context.PutToHistory);
                Assert.Equal(session.Id, context.CallingSessionId);

                // an answer that does not come from the service
                Assert.False(await backend.ResolveAndNavigate(new OBNResolvingRequest("ALIAS", "Unknown", null, "display", null, null, LsapiNavMode.Default, session)));
                Assert.Single(RuntimeTestEnv.Ui.Navigations);
                Assert.Single(RuntimeTestEnv.DialogsShown());
            }
        }
    }
}
