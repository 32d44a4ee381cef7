/*
 * Loads a connection against a fake portal server and checks what the backend builds from three
 * canned SOAP answers: system info from the configuration answer, a URL prefix, and a navigation
 * tree. The fake server matches each request body by substring and records every request, so the
 * test can assert both the order and content of the calls and the nodes that result. The tree is
 * then walked through GetTree, GetChildren and GetLinks, whose URLs depend on the prefix and host
 * learned during the load.
 */
using System.Linq;
using System.Threading.Tasks;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.backend;
using com.sap.nw.nwbc.nwbcruntime.core;
using Xunit;

namespace com.sap.nw.nwbc.nwbcruntime.Tests
{
    /// <summary>
    /// A portal server after the logon: its configuration answer (ConfigurationWS getInitialData) gives the system
    /// info, its navigation answers (NavigationWS getNavigationTree, getNavigationURLPrefix) the tree. Requests and
    /// answers are SOAP as RequestHelper writes them.
    /// </summary>
    public class PortalTests
    {
        /// <summary>
        /// The PORTAL entry becomes the system's type and release, and the id is built from it; the
        /// remaining fields end up in UserInfo as roles timestamp, welcome message and language.
        /// </summary>
        private const string Configuration = """
            <soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/"><soap:Body>
            <ns:getInitialDataResponse xmlns:ns="urn:ConfigurationWS">
              <ns:versionData><ns:entries>
                <ns:EnvEntry><ns:key>KERNEL</ns:key><ns:value>7.53</ns:value></ns:EnvEntry>
                <ns:EnvEntry><ns:key>PORTAL</ns:key><ns:value>7.50</ns:value></ns:EnvEntry>
              </ns:entries></ns:versionData>
              <ns:lastCacheCleaned>20240101</ns:lastCacheCleaned><ns:welcomeMsg>Welcome, Tester</ns:welcomeMsg><ns:lang>DE</ns:lang>
            </ns:getInitialDataResponse></soap:Body></soap:Envelope>
            """;

        /// <summary>
        /// One visible root plus a Personalize root marked by its MergeId, which is expected only
        /// in the Perso tree; under Sales, one child is hidden by the Invisible attribute and one
        /// is a transaction, marked by CodeLink, with a targetId instead of a nodeURI.
        /// </summary>
        private const string Tree = """
            <soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/"><soap:Body>
            <ns:getNavigationTreeResponse xmlns:ns="urn:NavigationWS"><ns:version>1.0</ns:version><ns:navigationTree>
              <ns:cacheLifeTime>3600</ns:cacheLifeTime>
              <ns:rootNodes>
                <ns:NavigationNode><ns:id>pcd:portal_content/sales</ns:id><ns:title>Sales</ns:title><ns:nodeURI>/sales</ns:nodeURI>
                  <ns:childNodes>
                    <ns:NavigationNode><ns:id>pcd:portal_content/sales/orders</ns:id><ns:title>Orders</ns:title><ns:nodeURI>/sales/orders</ns:nodeURI>
                      <ns:navigationCollections><ns:CollectionMapEntry><ns:collectionId>com.sap.portal.collection.see_also</ns:collectionId>
                        <ns:collection><ns:title>See also</ns:title><ns:links><ns:NavigationLink><ns:id>l1</ns:id><ns:title>Stock</ns:title><ns:nodeURI>/stock</ns:nodeURI></ns:NavigationLink></ns:links></ns:collection>
                      </ns:CollectionMapEntry></ns:navigationCollections>
                    </ns:NavigationNode>
                    <ns:NavigationNode><ns:id>pcd:portal_content/sales/hidden</ns:id><ns:title>Hidden</ns:title>
                      <ns:additionalAttributes><ns:KeyValueEntry><ns:name>com.sap.portal.navigation.Invisible</ns:name><ns:value>true</ns:value></ns:KeyValueEntry></ns:additionalAttributes>
                    </ns:NavigationNode>
                    <ns:NavigationNode><ns:id>pcd:portal_content/sales/va01</ns:id><ns:title>Create Order</ns:title><ns:targetId>pcd:portal_content/tx/va01</ns:targetId>
                      <ns:additionalAttributes><ns:KeyValueEntry><ns:name>CodeLink</ns:name><ns:value>com.sap.portal.appintegrator.sap.Transaction</ns:value></ns:KeyValueEntry></ns:additionalAttributes>
                    </ns:NavigationNode>
                  </ns:childNodes>
                </ns:NavigationNode>
                <ns:NavigationNode><ns:id>pcd:portal_content/perso</ns:id><ns:title>Personalize</ns:title>
                  <ns:additionalAttributes><ns:KeyValueEntry><ns:name>com.sap.portal.navigation.MergeId</ns:name><ns:value>PORTAL_PERSONALIZATION</ns:value></ns:KeyValueEntry></ns:additionalAttributes>
                </ns:NavigationNode>
              </ns:rootNodes>
            </ns:navigationTree></ns:getNavigationTreeResponse></soap:Body></soap:Envelope>
            """;

        private const string Prefix = """
            <soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/"><soap:Body>
            <ns:getNavigationURLPrefixResponse xmlns:ns="urn:NavigationWS"><ns:navigationPrefixMode0>/irj/portal?NavigationTarget=navurl://</ns:navigationPrefixMode0></ns:getNavigationURLPrefixResponse>
            </soap:Body></soap:Envelope>
            """;

        [Fact]
        public async Task ConfigurationAndNavigationAnswersGiveSystemInfoAndTree()
        {
            using (var server = new FakeServer())
            {
                // the configuration is answered only when asked without the portal alias
                server.Answer("<ns:getInitialData></ns:getInitialData>", Configuration)
                    .Answer("getNavigationURLPrefix", Prefix).Answer("getNavigationTree", Tree);
                // The four requests are all made during the load, so the request log can be
                // checked right after it and before any tree call.
                NwbcConnection connection = await RuntimeTestEnv.ConnectAndLoad(server.BaseUrl + "irj/portal");
                var backend = (AbstractBackend)connection.Backend;

                // Expected log: two ConfigurationWS calls, the first carrying aliasPath portal,
                // then two NavigationWS calls with the tree request third.
                string[] requests = server.Requests.ToArray();
                Assert.Equal(4, requests.Length);
                Assert.All(requests.Take(2), r => Assert.StartsWith("GET /ConfigurationWS/ConfigurationWSConfig?wsdl&style=document&mode=standard\n", r));
                Assert.Contains("<ns:aliasPath>portal</ns:aliasPath>", requests[0]);
                Assert.All(requests.Skip(2), r => Assert.StartsWith("GET /NavigationWS/NavigationWSConfig?wsdl=binding&style=document\n", r));
                Assert.Contains("<ns:getNavigationTree>", requests[2]);
                SystemInfo info = backend.SystemInfo;
                // The id is EP_ followed by the PORTAL entry's value, so 7.50 gives EP_7.50.
                Assert.Equal(("EP_7.50", "PORTAL", "7.50"), (info.Configuration.System.id, info.Configuration.System.type, info.Configuration.System.release));
                Assert.Equal(("20240101", "Welcome, Tester", "DE"), (info.UserInfo.RolesTimeStamp, info.UserInfo.WelcomeMessage, info.UserInfo.Language));
                // FullHost is the server base without its trailing slash, while FullBaseUrl keeps
                // the irj/portal path the connection was opened with.
                Assert.Equal((server.BaseUrl.TrimEnd('/'), server.BaseUrl + "irj/portal"), (info.Configuration.FullHost, info.Configuration.FullBaseUrl));
                Assert.Equal("/irj/portal?NavigationTarget=navurl://", info.URLPrefix);

                // Only Sales is a navigation root; Personalize, marked by its MergeId, goes to the
                // Perso tree instead.
                var roots = await backend.GetTree(BackendTreeType.Navigation);
                var sales = Assert.Single(roots);
                Assert.Equal("Sales", sales.DisplayName);
                var children = await sales.GetChildren();
                // Hidden is left out of the children because of its Invisible attribute, yet
                // FindNode still reaches it by id at the end.
                Assert.Equal(new[] { "Orders", "Create Order" }, children.Select(n => n.DisplayName));
                Assert.Equal(server.BaseUrl + "irj/portal?NavigationTarget=navurl:///sales/orders", children[0].Url);
                Assert.Equal(CanvasAppType.NATIVE_TRANSACTION, children[1].CanvAppType);
                // The transaction node gets a servlet URL built from its targetId, with ':'
                // written as !3a and '/' as !2f; StartsWith leaves room for further parameters.
                Assert.StartsWith(server.BaseUrl + "irj/servlet/prt/portal/prtroot/pcd!3aportal_content!2ftx!2fva01", children[1].Url);

                // The see_also collection becomes one link group whose single child resolves
                // through the same prefix as the tree nodes.
                var links = await children[0].GetLinks();
                var stock = Assert.Single(Assert.Single(links).Children);
                Assert.Equal(("Stock", server.BaseUrl + "irj/portal?NavigationTarget=navurl:///stock"), (stock.DisplayName, stock.Url));

                Assert.Equal(new[] { "Personalize" }, (await backend.GetTree(BackendTreeType.Perso)).Select(n => n.DisplayName));
                Assert.NotNull(await backend.FindNode("pcd:portal_content/sales/hidden"));
            }
        }
    }
}
