/*
 * Tests that a connection's backend resolves three kinds of navigation target to URLs: a client
 * URL, an intent, and an operation on a business object. The last case also opens the target in
 * the in-process UI and records the session that asked for it.
 */
using System.Threading.Tasks;
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.backend;
using Xunit;

namespace NWBC.Tests
{
    /// <summary>
    /// Navigation targets of a connection logged on to the stand-in's backend system, resolved by its services:
    /// a client URL (RESOLVE_NAVIGATION), an application's intent (EPCM_DO_NAVIGATE) and an operation of a
    /// business object (EPCM_DO_OBJECT_BASED_NAVIGATE).
    /// </summary>
    public class NavigationTests : IClassFixture<LoggedOn>
    {
        private readonly LoggedOn _client;

        public NavigationTests(LoggedOn client)
        {
            _client = client;
        }

        [Fact]
        public async Task ClientUrlsIntentsAndBusinessObjectsResolveToTheirUrls()
        {
            var backend = (AbstractBackend)_client.Connection.Backend;
            string host = _client.Server.Host;

            // The client URL names transaction VA03 in its window path. It resolves to the GUI URL
            // for VA03, opened as a sub-navigation.
            ResolvingResult link = await backend.ResolveNwbcUrl("sap-nwbc://" + host + "/sap/bc/ui2/nwbc/~canvas;window=app/transaction/VA03");
            Assert.Equal(host + "/sap/bc/gui/sap/its/webgui?~transaction=VA03", link.Url);
            Assert.Equal((CanvasAppType.GUI, LsapiNavMode.Sub), (link.NodeType, link.Mode));
            Assert.Equal("Display Sales Order", link.Node.DisplayName);

            var intent = new MutableNode(_client.Connection, "Customer Overview", null, "ls-ibn://Customer-display", CanvasAppType.WdneCanvas);
            // Resolve returns a context whose node carries the concrete URL in place of the ls-ibn
            // intent.
            NavigationContext resolved = await backend.Resolve(new NavigationContext(intent) { CallingSessionId = new SessionId() });
            Assert.Equal(host + "/sap/bc/webdynpro/sap/customer_overview", resolved.Node.Url);

            Session session = _client.Connection.CreateSession(await backend.FindNode("VA01"));
            // The object's parameter id=4711 is appended to the resolved GUI URL, and the
            // navigation keeps the id of the calling session.
            Assert.True(await backend.ResolveAndNavigate(new OBNResolvingRequest("NWB", "SalesOrder", "id=4711", "display", null, null, LsapiNavMode.Default, session)));
            NavigationContext opened = Assert.Single(InProcessClient.Ui.Navigations);
            Assert.Equal(("Display Sales Order", host + "/sap/bc/gui/sap/its/webgui?~transaction=VA03&id=4711"), (opened.Node.DisplayName, opened.Node.Url));
            Assert.Equal(session.Id, opened.CallingSessionId);
        }
    }
}
