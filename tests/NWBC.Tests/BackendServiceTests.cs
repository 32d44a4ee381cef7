/*
 * Tests the backend services that a logged-on connection uses besides navigation: a logon ticket
 * for the GUI client, finding a secondary connection's services path, the side-panel applications
 * of an entry, and the theme list. The tests run against the test server shared through the
 * LoggedOn class fixture. Each test awaits the real service call and checks both the result and
 * the requests the server logged.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using com.sap.nw.nwbc.config.ServiceLandscape;
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.core;
using com.sap.nw.nwbc.nwbcruntime.services;
using com.sap.nw.nwbc.sapgui_com.api;
using Xunit;

namespace NWBC.Tests
{
    /// <summary>
    /// The services of the stand-in's backend system that a logged-on connection uses besides navigation: logon
    /// tickets for the GUI client, secondary connections, side-panel applications and themes.
    /// </summary>
    public class BackendServiceTests : IClassFixture<LoggedOn>
    {
        /// <summary>
        /// xUnit creates one LoggedOn for the whole class, so all its tests share one connection.
        /// </summary>
        private readonly LoggedOn _client;

        public BackendServiceTests(LoggedOn client)
        {
            _client = client;
        }

        [Fact]
        public async Task TheGuiClientGetsAReentranceTicketForTheLoggedOnUser()
        {
            var url = new SapguiUrl(_client.Server.Host + "/sap/bc/gui/sap/its/webgui?~transaction=VA01&sap-client=100");

            // Client 100 and system NWB match the URL's sap-client and the logged-on system, and
            // no SNC sign-on is used.
            var ticket = await _client.Connection.GetSapguiLogonTicket(url, "100", "NWB", SncSsoLogonMode.None);

            Assert.Equal(LogonTicketType.ReetranceTicket, ticket.Key);
            // The ticket value is read through NetworkCredential.Password and base64-decoded as
            // UTF-8. It must begin with system, client and user joined by slashes.
            Assert.StartsWith("NWB/100/DEVELOPER/", Encoding.UTF8.GetString(Convert.FromBase64String(new NetworkCredential("", ticket.Value).Password)));
        }

        [Fact]
        public async Task ASecondaryConnectionFindsTheServicesPathAndLoadsTheSystemInfo()
        {
            string host = _client.Server.Host;
            // Only the host root is given, so the connection has to find its services path itself.
            var secondary = new AbapSecondaryConnection(NwbcRuntime.Instance, new LandscapeServiceNwbc { Name = "NWB pages", Url = host + "/" });
            var loaded = new TaskCompletionSource<bool>();
            // The callback completes the TaskCompletionSource, which the next line awaits with a
            // 30-second delay as timeout.
            secondary.ExecuteAfterSystemInfoIsLoaded(() => loaded.SetResult(true));

            Assert.Same(loaded.Task, await Task.WhenAny(loaded.Task, Task.Delay(30000)));
            // The discovered path replaces the root URL given at creation.
            Assert.Equal(host + "/sap/bc/ui2/nwbc/", secondary.Url);
            Assert.Equal("NWB", secondary.Backend.SystemInfo.Configuration.System.id);
            // A URL elsewhere on the same host is mapped to this secondary connection.
            Assert.Same(secondary, _client.Connection.FindSecondaryConnectionByUrl(host + "/sap/bc/webdynpro/sap/customer_overview"));
            // each candidate path is pinged; only the services path answers
            Assert.True(_client.Server.WaitFor("GET /ui2/nwbc/~api/GetSystemInfo -> 404"));
            // A 401 counts as an answer because the path exists and asks for logon, unlike the 404
            // before it.
            Assert.True(_client.Server.WaitFor("GET /sap/bc/ui2/nwbc/~api/GetSystemInfo -> 401"));
        }

        [Fact]
        public async Task TheSidePanelAppsOfAnEntryComeFromTheBackend()
        {
            // The same service is queried once by transaction code and once by the entry's URL
            // with Expand set.
            var byTransaction = new SearchParams { Service = "~api/GetAssociatedApps", Transaction = "VA01", Connection = _client.Connection };
            var described = new SearchParams { Service = "~api/GetAssociatedApps", Url = _client.Server.Host + "/sap/bc/gui/sap/its/webgui?~transaction=VA01",
                Expand = true, Connection = _client.Connection };

            Node app = Assert.Single(await AssociatedWebservice.GetAssociated(byTransaction, CancellationToken.None));
            Node description = Assert.Single(await AssociatedWebservice.GetAssociated(described, CancellationToken.None));

            // The result is the backend's own node object for ORDER_FACTS, not an equal copy.
            Assert.Same(await _client.Connection.Backend.FindNode("ORDER_FACTS"), app);
            Assert.Equal(("Order Facts", _client.Server.Host + "/sap/bc/ui5_ui5/sap/order_facts"), (description.DisplayName, description.Url));
        }

        [Fact]
        public async Task TheThemesOfTheBackendAreListedByName()
        {
            var themes = await ThemesService.GetThemes(_client.Connection);

            Assert.Equal(new[] { "Belize", "Quartz Light" }, themes.Select(t => t.Name));
            // Theme URLs are host-relative and include the client.
            Assert.Equal("/sap/public/bc/themes/~client-100/sap_belize", themes[0].Url);
        }
    }
}
