using System.Threading.Tasks;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.backend;
using Xunit;

namespace NWBC.Tests
{
    /// <summary>
    /// Object-based navigation on the stand-in's portal server: when the navigation service cannot name the
    /// target entry, the object-based navigation service names it and the navigation service is asked again.
    /// </summary>
    public class PortalNavigationTests : IClassFixture<LoggedOnPortal>
    {
        private readonly LoggedOnPortal _client;

        public PortalNavigationTests(LoggedOnPortal client)
        {
            _client = client;
        }

        [Fact]
        public async Task ABusinessObjectOpensTheEntryTheObjectServiceNames()
        {
            var backend = (AbstractBackend)_client.Connection.Backend;
            Session session = _client.Connection.CreateSession(await backend.FindNode("pcd:portal_content/sales/orders"));

            Assert.True(await backend.ResolveAndNavigate(new OBNResolvingRequest("EP", "SalesOrder", "id=4711", "display", null, null, LsapiNavMode.Default, session)));

            NavigationContext opened = Assert.Single(InProcessClient.Ui.Navigations);
            Assert.Equal("Display Sales Order", opened.Node.DisplayName);
            Assert.StartsWith(_client.Server.Host + "/irj/portal?NavigationTarget=navurl:///sales/display_order", opened.Node.Url);
            Assert.True(_client.Server.WaitFor("(getDefaultTFO)"));
        }
    }
}
