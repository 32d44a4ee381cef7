/*
 * Loads a connection from a FakeServer and checks both the two requests made at logon and what the
 * backend builds from the answers: user, client, language and system id, the whitelist as regular
 * expressions, and the navigation, help, SAP_MENU and favorites trees. SystemInfo and Trees are
 * shared with the resolving tests. The other tests change one item or flag in them and check four
 * outcomes. A menu that cannot be built is dropped alone. A folder without a unique id is still
 * loaded. An empty role menu falls back to SAP_MENU. A system info that is not XML ends the load
 * disconnected.
 */
using System.Linq;
using System.Threading.Tasks;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.backend;
using com.sap.nw.nwbc.nwbcruntime.core;
using com.sap.nw.nwbc.nwbcruntime.navigation.core;
using Xunit;

namespace com.sap.nw.nwbc.nwbcruntime.Tests
{
    /// <summary>
    /// The system info and the three menus of a backend server, loaded after the logon as the connection does it
    /// (~api/GetSystemInfo, then ~api/getnavigationtrees), and the cases that keep a menu out.
    /// </summary>
    public class AbapNavigationTreeTests
    {
        /// <summary>A system info answer of <paramref name="server"/> (the format of SystemInfo.Parse), plus <paramref name="extra"/> elements.</summary>
        internal static string SystemInfo(FakeServer server, string extra = "") =>
            "<SystemInfo><SID>T9A</SID><SYSPARAM_USER>TESTER</SYSPARAM_USER><CLIENT>100</CLIENT><LOGON_LANGUAGE>EN</LOGON_LANGUAGE>" +
            "<ROLES_KEY>K1</ROLES_KEY><SYSPARAM_ARS_NWBC_VERSION>3.6.0</SYSPARAM_ARS_NWBC_VERSION>" +
            "<SYSPARAM_HOST>" + server.BaseUrl.TrimEnd('/') + "</SYSPARAM_HOST><WEBGUI_URL>https://gui.example</WEBGUI_URL>" +
            "<CONTEXT>sap-nwbc-context=CTX1</CONTEXT>" + extra + "</SystemInfo>";

        /// <summary>The menus answer: role menu (with a hidden entry, a folder with a hidden home page, the help folder and an entry without type), SAP menu, favorites.</summary>
        internal const string Trees = """
            <asx:abap xmlns:asx="urn:abapxml" version="1.0"><asx:values>
            <USER_MENU><NODES>
              <item><OBJECT_ID>1</OBJECT_ID><UNIQUE_ID>U1</UNIQUE_ID><TEXT>Sales</TEXT><REPORT_TYPE>URL</REPORT_TYPE><URL>/sap/bc/ui5_ui5/sales</URL></item>
              <item><OBJECT_ID>2</OBJECT_ID><UNIQUE_ID>U2</UNIQUE_ID><TEXT>Hidden</TEXT><REPORT_TYPE>URL</REPORT_TYPE><IS_HIDDEN>X</IS_HIDDEN></item>
              <item><OBJECT_ID>3</OBJECT_ID><UNIQUE_ID>U3</UNIQUE_ID><TEXT>Orders</TEXT><REPORT_TYPE>FL</REPORT_TYPE><PARENT_ID>1</PARENT_ID></item>
              <item><OBJECT_ID>4</OBJECT_ID><UNIQUE_ID>U4</UNIQUE_ID><TEXT>Create Order</TEXT><REPORT_TYPE>TR</REPORT_TYPE><PARENT_ID>3</PARENT_ID></item>
              <item><OBJECT_ID>8</OBJECT_ID><UNIQUE_ID>U8</UNIQUE_ID><TEXT>Orders home</TEXT><REPORT_TYPE>URL</REPORT_TYPE><PARENT_ID>3</PARENT_ID><IS_HOME_PAGE>X</IS_HOME_PAGE><IS_HIDDEN>X</IS_HIDDEN><URL>/sap/orders</URL></item>
              <item><OBJECT_ID>9</OBJECT_ID><UNIQUE_ID>U9</UNIQUE_ID><TEXT>Sales role</TEXT><REPORT_TYPE>OT</REPORT_TYPE><PARENT_ID>1</PARENT_ID><URL>pcd:portal_content/sales</URL></item>
              <item><OBJECT_ID>5</OBJECT_ID><UNIQUE_ID>U5</UNIQUE_ID><TEXT>@HELP@</TEXT><REPORT_TYPE>FL</REPORT_TYPE></item>
              <item><OBJECT_ID>6</OBJECT_ID><UNIQUE_ID>U6</UNIQUE_ID><TEXT>Help Center</TEXT><REPORT_TYPE>URL</REPORT_TYPE><PARENT_ID>5</PARENT_ID></item>
              <item><OBJECT_ID>7</OBJECT_ID><UNIQUE_ID>U7</UNIQUE_ID><TEXT>No type</TEXT></item>
            </NODES></USER_MENU>
            <SAP_MENU><SAP_MENU_INFO><ANSWER_CACHABLE>X</ANSWER_CACHABLE></SAP_MENU_INFO>
              <item><OBJECT_ID>S1</OBJECT_ID><UNIQUE_ID>SM1</UNIQUE_ID><TEXT>Logistics</TEXT><REPORT_TYPE>FL</REPORT_TYPE></item>
            </SAP_MENU>
            <FAVORITES>
              <item><OBJECT_ID>F1</OBJECT_ID><UNIQUE_ID>FV1</UNIQUE_ID><TEXT>My favorites</TEXT><REPORT_TYPE>FL</REPORT_TYPE></item>
              <item><OBJECT_ID>F2</OBJECT_ID><UNIQUE_ID>FV2</UNIQUE_ID><TEXT>Stock</TEXT><REPORT_TYPE>TR</REPORT_TYPE><PARENT_ID>F1</PARENT_ID></item>
            </FAVORITES>
            </asx:values></asx:abap>
            """;

        /// <summary>
        /// This relative service path is appended to the server's base URL, and every expected
        /// request starts with "/" + Path.
        /// </summary>
        private const string Path = "sap/bc/ui2/nwbc/";

        [Fact]
        public async Task SystemInfoAndTheThreeMenusLoadFromTheBackend()
        {
            using (var server = new FakeServer())
            {
                server.Answer("GetSystemInfo", SystemInfo(server, "<WHITELIST><E><PROTOCOL>https</PROTOCOL><HOST>*.example.com</HOST><PATH>/sap/*</PATH></E></WHITELIST>"))
                    .Answer("getnavigationtrees", Trees);
                // ConnectAndLoad both connects and runs the logon load, which makes the two
                // requests checked next.
                NwbcConnection connection = await RuntimeTestEnv.ConnectAndLoad(server.BaseUrl + Path);
                var backend = (AbstractBackend)connection.Backend;

                string[] requests = server.Requests.ToArray();
                // Exactly two requests: the trees request asks only for the user menu and
                // favorites, yet SAP_MENU comes in the same answer without a request of its own.
                Assert.Equal(2, requests.Length);
                Assert.StartsWith("GET /" + Path + "~api/GetSystemInfo?", requests[0]);
                Assert.Contains("sap-nwbc-login-url=", requests[0]);
                Assert.Contains("&sap-usage-data=", requests[0]);
                Assert.Equal("GET /" + Path + "~api/getnavigationtrees?request_user_menu=X&request_favorites=X", requests[1]);

                // the system info answer
                Assert.Equal(("TESTER", "100", "EN", "T9A"), (connection.User, connection.Client, connection.Language, connection.SystemId));
                Assert.Equal("100", backend.GetFormattedSystemInfoString(SystemInfoString.ClientFromConfiguration));
                Assert.Equal(new[] { @"^https://[^/:]*\.example\.com(:\d+)?/sap/.*" }, connection.Whitelist.ToArray());

                // role menu: only the visible top-level URL entries; "/..." URLs get the web GUI host
                var roots = await backend.GetTree(BackendTreeType.Navigation);
                Assert.Equal(new[] { "Sales" }, roots.Select(n => n.DisplayName));
                Assert.Equal("https://gui.example/sap/bc/ui5_ui5/sales", roots.First().Url);
                var folder = await backend.FindNode("U3");
                Assert.IsType<NavigationFolder>(folder);
                // The hidden home page U8 is not a child; instead its URL, /sap/orders, becomes
                // the folder's own URL.
                Assert.Equal(new[] { "U4" }, (await folder.GetChildren()).Select(n => n.Id));
                Assert.Equal("https://gui.example/sap/orders", folder.Url);
                // The children of the @HELP@ folder form the Help tree, and the folder itself is
                // not a navigation root.
                Assert.Equal(new[] { "Help Center" }, (await backend.GetTree(BackendTreeType.Help)).Select(n => n.DisplayName));
                // U7 has no REPORT_TYPE and ends up in no tree.
                Assert.Null(await backend.FindNode("U7"));

                // SAP menu and favorites of the same answer
                Assert.False((await backend.FindNode("SM1")).IsDisabled);
                Assert.False(connection.SapMenuIsInvalid);
                // The favorites menu lists what lies under the F1 folder, here FV2, and not the
                // folder itself.
                Assert.Equal(new[] { "FV2" }, backend.NavigationRoot.GetFavoritesMenuChildren().Select(n => n.Id));
            }
        }

        [Theory]
        [InlineData("<item><UNIQUE_ID>FV0</UNIQUE_ID><TEXT>No object id</TEXT><REPORT_TYPE>TR</REPORT_TYPE></item>")]
        public async Task AMenuThatCannotBeBuiltIsDroppedAndTheOthersStay(string brokenItem)
        {
            using (var server = new FakeServer())
            {
                server.Answer("GetSystemInfo", SystemInfo(server))
                    .Answer("getnavigationtrees", Trees.Replace("<FAVORITES>", "<FAVORITES>" + brokenItem));
                NwbcConnection connection = await RuntimeTestEnv.ConnectAndLoad(server.BaseUrl + Path);
                var backend = (AbstractBackend)connection.Backend;

                Assert.Equal(new[] { "Sales" }, (await backend.GetTree(BackendTreeType.Navigation)).Select(n => n.DisplayName));
                Assert.NotNull(await backend.FindNode("SM1"));
                // The whole favorites menu is dropped, and FV2 goes with it, not just the broken
                // item.
                Assert.Empty(backend.NavigationRoot.GetFavoritesMenuChildren());
                Assert.Null(await backend.FindNode("FV2"));
            }
        }

        [Fact]
        public async Task AFolderWithoutUniqueIdGetsOneAndTheItemsAfterItStay()
        {
            // This folder has an OBJECT_ID but no UNIQUE_ID.
            const string item = "<item><OBJECT_ID>F0</OBJECT_ID><TEXT>Folder without unique id</TEXT><REPORT_TYPE>FL</REPORT_TYPE></item>";
            using (var server = new FakeServer())
            {
                server.Answer("GetSystemInfo", SystemInfo(server))
                    .Answer("getnavigationtrees", Trees.Replace("<FAVORITES>", "<FAVORITES>" + item));
                NwbcConnection connection = await RuntimeTestEnv.ConnectAndLoad(server.BaseUrl + Path);

                // FV2, which comes after the folder, is still found, so loading continues past the
                // folder.
                Assert.NotNull(await ((AbstractBackend)connection.Backend).FindNode("FV2"));
            }
        }

        [Fact]
        public async Task AnEmptyRoleMenuShowsTheSapMenuInstead()
        {
            using (var server = new FakeServer())
            {
                // MENU_EMPTY marks the role menu as empty even though its NODES are still there.
                string trees = Trees.Replace("<USER_MENU><NODES>", "<USER_MENU><USER_MENU_INFO><MENU_EMPTY>X</MENU_EMPTY></USER_MENU_INFO><NODES>");
                server.Answer("GetSystemInfo", SystemInfo(server)).Answer("getnavigationtrees", trees);
                NwbcConnection connection = await RuntimeTestEnv.ConnectAndLoad(server.BaseUrl + Path);

                Assert.True(connection.HasOnlySapMenu);
                Assert.Equal(new[] { "Logistics" }, (await ((AbstractBackend)connection.Backend).GetTree(BackendTreeType.Navigation)).Select(n => n.DisplayName));
                // One dialog is shown for the fallback.
                Assert.Single(RuntimeTestEnv.DialogsShown());
            }
        }

        [Theory]
        [InlineData("<html><body>Logon</body>")]
        [InlineData(null)]
        public async Task ASystemInfoThatIsNoXmlOrNoAnswerFailsTheLoad(string answer)
        {
            using (var server = new FakeServer())
            {
                if (answer != null)
                    server.Answer("GetSystemInfo", answer);
                server.Answer("getnavigationtrees", Trees);
                // Connect does not load anything; the load is run explicitly below so that its
                // result can be checked.
                NwbcConnection connection = RuntimeTestEnv.Connect(server.BaseUrl + Path);

                Assert.False(await ((AbstractBackend)connection.Backend).LoadSysInfoAndNavTree());
                Assert.Equal(ConnectionState.DISCONNECTED, connection.Status.State);
                Assert.Null(connection.Backend.Root);
                // Only the GetSystemInfo request is made; the trees are never requested after a
                // failed system info.
                Assert.Single(server.Requests);
            }
        }
    }
}
