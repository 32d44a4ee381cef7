/*
 * Tests two NwbcRuntimeUtil rules: whether a menus answer counts as an empty role menu, checked
 * once as a string and once as a UTF-8 stream, and which request type a navigation target string
 * becomes.
 */
using System.IO;
using System.Text;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.util;
using Xunit;

namespace com.sap.nw.nwbc.nwbcruntime.Tests
{
    /// <summary>
    /// The rules of NwbcRuntimeUtil the loading and navigation rest on: the menu check of a menus answer and the
    /// request made from a navigation target.
    /// </summary>
    public class NwbcRuntimeUtilTests
    {
        public NwbcRuntimeUtilTests()
        {
            // xUnit creates this class anew for every test, so the environment setup runs before
            // each test body.
            RuntimeTestEnv.Ensure();
        }

        /// <summary>
        /// Rows: no USER_MENU at all is empty; MENU_EMPTY or USER_MENU_EMPTY set to X marks it
        /// empty; lowercase x with an item present is not empty; a truncated document gives false
        /// and sets the invalid flag.
        /// </summary>
        [Theory]
        [InlineData("<R><SAP_MENU/></R>", true, false)]
        [InlineData("<R><USER_MENU><USER_MENU_INFO><MENU_EMPTY>X</MENU_EMPTY></USER_MENU_INFO></USER_MENU></R>", true, false)]
        [InlineData("<R><USER_MENU><USER_MENU_INFO><USER_MENU_EMPTY>X</USER_MENU_EMPTY></USER_MENU_INFO></USER_MENU></R>", true, false)]
        [InlineData("<R><USER_MENU><USER_MENU_INFO><MENU_EMPTY>x</MENU_EMPTY></USER_MENU_INFO><item/></USER_MENU></R>", false, false)]
        [InlineData("<R><USER_MENU>", false, true)]
        public void TheRoleMenuIsEmptyWithoutUserMenuOrWhenMarkedSo(string answer, bool empty, bool noXml)
        {
            // The flag is passed by ref and reset before the second overload, so each pair of
            // assertions sees only what its own call reported.
            bool invalid = false;
            Assert.Equal(empty, NwbcRuntimeUtil.IsUserMenuEmpty(answer, ref invalid));
            Assert.Equal(noXml, invalid);
            invalid = false;
            Assert.Equal(empty, NwbcRuntimeUtil.IsUserMenuEmpty(new MemoryStream(Encoding.UTF8.GetBytes(answer)), ref invalid));
            Assert.Equal(noXml, invalid);
        }

        [Fact]
        public void ATargetBecomesAnObjectOrATargetRequest()
        {
            // The target is split at a=, b= and c= into object, system alias and method, and the
            // escaped %3D comes back as '=' in UnescapedParameters; the default open mode gives
            // NAV_BROWSER.
            var obn = Assert.IsType<OBNResolvingRequest>(NwbcRuntimeUtil.CreateNavRequestData(null,
                "OBN://a=SalesOrder/b=ALIAS/c=display?id%3D4711", null, EpcmNavMode.EPCM_OPEN_DEFAULT, null, null, null, null, null, null));
            Assert.Equal(("ALIAS", "SalesOrder", "display", "id=4711"), (obn.SystemAlias, obn.ObjectName, obn.MethodName, obn.UnescapedParameters));
            Assert.Equal(LsapiNavMode.NAV_BROWSER, obn.Mode);

            // an object target with parts missing gives no request
            Assert.Null(NwbcRuntimeUtil.CreateNavRequestData(null, "OBN://a=SalesOrder/c=display", null, EpcmNavMode.EPCM_OPEN_DEFAULT, null, null, null, null, null, null));

            var target = Assert.IsType<NavTargetResolvingRequest>(NwbcRuntimeUtil.CreateNavRequestData("win1",
                "pcd:portal_content/sales", "a=1", EpcmNavMode.EPCM_OPEN_IN_NEW_WINDOW, null, false, "Sales", null, null, null));
            Assert.Equal(("pcd:portal_content/sales", LsapiNavMode.LSAPI_NAV_NEW_WINDOW, "a=1"), (target.NavigationTarget, target.Mode, target.PostBody.AsStringQuery));
        }
    }
}
