/*
 * Checks UrlTools and GetAppTypeForUrl: how PimpSapUrl rewrites a URL for each canvas app type
 * using the logged-on connection's session id, client, language and context, how the removal
 * helpers take these parts off again together with their separators, and how URLs are classified
 * by path. Only PimpSapUrl needs a loaded connection; the removal and classification checks work
 * on plain strings, and GetAppTypeForUrl gets a connection that was never loaded.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.core;
using com.sap.nw.nwbc.nwbcruntime.util;
using Xunit;

namespace com.sap.nw.nwbc.nwbcruntime.Tests
{
    /// <summary>
    /// The URL rules for pages of a backend server: the session parameters, context and mangling that
    /// PimpSapUrl adds for each kind of page, the removal rules that take them off again, and the kind of page a
    /// URL names.
    /// </summary>
    public class UrlToolsTests
    {
        [Fact]
        public async Task PimpSapUrlShapesEachKindOfPage()
        {
            using (var server = new FakeServer())
            {
                server.Answer("GetSystemInfo", AbapNavigationTreeTests.SystemInfo(server)).Answer("getnavigationtrees", AbapNavigationTreeTests.Trees);
                NwbcConnection connection = await RuntimeTestEnv.ConnectAndLoad(server.BaseUrl + "sap/bc/ui2/nwbc/");
                // Host without its trailing slash, so each appended path starts with a single
                // slash.
                string host = server.BaseUrl.TrimEnd('/');

                // a Web Dynpro page: server session id and timestamps before the query, version and context after it
                string url = host + "/sap/bc/webdynpro/sap/app?x=1";
                // sap-ext-sid goes into the path after a semicolon, both timestamps carry the same
                // 17-digit value (the \1 backreference), and version and context follow the
                // original x=1.
                UrlTools.PimpSapUrl(ref url, CanvasAppType.WDA, connection);
                Assert.True(Regex.IsMatch(url, "^" + host + @"/sap/bc/webdynpro/sap/app;sap-ext-sid=[0-9a-f-]{48}\?sap-ep-tstamp=(\d{17})&sap-wd-tstamp=\1&x=1&sap-ep-version=7&sap-nwbc-context=CTX1$"), url);
                // The 48-character session id begins with the first 24 characters of the
                // connection's Esid.
                Assert.StartsWith(connection.Esid.Substring(0, 24), url.Substring(url.IndexOf("sap-ext-sid=") + 12));
                Assert.True(UrlTools.ContainsSessionParams(url));
                string withoutSession = url;
                // Session removal drops the session id and both timestamps but keeps the context;
                // RemoveDynamicParams below also drops version and context, giving back the
                // original URL.
                UrlTools.RemoveSessionParams(ref withoutSession);
                Assert.Equal(host + "/sap/bc/webdynpro/sap/app?x=1&sap-nwbc-context=CTX1", withoutSession);
                UrlTools.RemoveDynamicParams(ref url);
                Assert.Equal(host + "/sap/bc/webdynpro/sap/app?x=1", url);

                // a web GUI page: client, language and session id in the path
                url = host + "/sap/bc/gui/sap/its/webgui?~transaction=VA01";
                UrlTools.PimpSapUrl(ref url, CanvasAppType.WEBGUI, connection);
                // The parameters sit base64-encoded in parentheses after /sap in the path; decoded
                // they read c=100&l=EN&e=<session id>&w=nwbc.
                var mangled = Regex.Match(url, "^" + host + @"/sap\(([^)]+)\)/bc/gui/sap/its/webgui\?~transaction=VA01$");
                Assert.True(mangled.Success, url);
                Assert.Matches("^c=100&l=EN&e=[0-9a-f-]{48}&w=nwbc$", Encoding.UTF8.GetString(Convert.FromBase64String(mangled.Groups[1].Value)));

                // an FPM page is asked to come without header, any other page stays as it is
                url = host + "/sap/bc/ui5_ui5/fpm?a=1";
                UrlTools.PimpSapUrl(ref url, CanvasAppType.FPM, connection);
                // appState=headerless is joined with & because the URL already has a query.
                Assert.Equal(host + "/sap/bc/ui5_ui5/fpm?a=1&appState=headerless", url);
                url = host + "/sap/bc/ui5_ui5/app?a=1";
                UrlTools.PimpSapUrl(ref url, CanvasAppType.URL, connection);
                Assert.Equal(host + "/sap/bc/ui5_ui5/app?a=1", url);
            }
        }

        public UrlToolsTests()
        {
            // Runs before each test, since xUnit creates the class anew for every test.
            RuntimeTestEnv.Ensure();
        }

        [Fact]
        public void ParametersAndContextAreRemovedWithTheirSeparator()
        {
            string url = "https://h.example/p?sap-theme=x&a=1&sap-theme=y&b=2#frag";
            // Every occurrence is removed with its own separator, and the fragment stays in place.
            UrlTools.RemoveURLParamater(ref url, "sap-theme");
            Assert.Equal("https://h.example/p?a=1&b=2#frag", url);
            // When the removed parameter is the only one, its '?' goes as well, leaving the
            // fragment directly after the path.
            url = "https://h.example/p?sap-theme=x#frag";
            UrlTools.RemoveURLParamater(ref url, "sap-theme");
            Assert.Equal("https://h.example/p#frag", url);
            url = "https://h.example/p?a=1&sap-language=DE";
            UrlTools.RemoveURLParamater(ref url, "sap-language");
            Assert.Equal("https://h.example/p?a=1", url);

            url = "https://h.example/p?a=1&sap-nwbc-context=CTX%20Z";
            // The context value is returned still percent-encoded and taken out of the URL.
            Assert.Equal("CTX%20Z", UrlTools.RemoveNwbcContext(ref url));
            Assert.Equal("https://h.example/p?a=1", url);

            url = "https://h.example/p";
            // Values are form-encoded (':' as %3A, '/' as %2F, space as +); an empty value adds
            // nothing, and the first parameter gets '?' and later ones '&'.
            UrlTools.AppendToUrl("target=", "pcd:a/b c", ref url);
            UrlTools.AppendToUrl("empty=", "", ref url);
            UrlTools.AppendToUrl("mode=", "0", ref url);
            Assert.Equal("https://h.example/p?target=pcd%3Aa%2Fb+c&mode=0", url);
        }

        [Fact]
        public void UrlsAreClassifiedByTheirPaths()
        {
            // Classification goes by path: the WDA check ignores case, and the WEBDYNPRO type
            // alone is enough whatever the URL.
            Assert.True(UrlTools.IsSapGuiUrl(null, "https://h.example/sap/bc/gui/sap/its/webgui?~transaction=VA01"));
            Assert.False(UrlTools.IsSapGuiUrl(null, "https://h.example/sap/bc/ui5_ui5/app"));
            Assert.True(UrlTools.IsWebDynproUrl(CanvasAppType.URL, "https://h.example/SAP/BC/WebDynpro/sap/app"));
            Assert.True(UrlTools.IsWebDynproUrl(CanvasAppType.WEBDYNPRO, "https://h.example/x"));
            Assert.False(UrlTools.IsWebDynproUrl(CanvasAppType.URL, "https://h.example/x"));
            Assert.True(UrlTools.IsPortalUrl("https://p.example/irj/portal"));
            Assert.False(UrlTools.IsPortalUrl("https://p.example/sap/bc/ui2/flp"));
            Assert.False(UrlTools.IsPortalUrl(null));

            using (var server = new FakeServer())
            {
                NwbcConnection connection = RuntimeTestEnv.Connect(server.BaseUrl + "sap/bc/ui2/nwbc/");
                // A slash or semicolon right after webgui gives WEBGUI_BIZARRE_CONTAINER, while a
                // query directly after webgui gives WEBGUI_CLASSIC.
                Assert.Equal(AppType.WEBGUI_BIZARRE_CONTAINER, NwbcRuntimeUtil.GetAppTypeForUrl("https://h.example/sap/bc/gui/sap/its/webgui/?~transaction=VA01", connection));
                Assert.Equal(AppType.WEBGUI_BIZARRE_CONTAINER, NwbcRuntimeUtil.GetAppTypeForUrl("https://h.example/sap/bc/gui/sap/its/webgui;~sysid=T9A", connection));
                Assert.Equal(AppType.WEBGUI_CLASSIC, NwbcRuntimeUtil.GetAppTypeForUrl("https://h.example/sap/bc/gui/sap/its/webgui?~transaction=VA01", connection));
            }
        }
    }
}
