/*
 * Sets the control's process-wide options through EdgeRun.SetOptions and checks what they produce:
 * the settings script put into pages, the Preferences JSON of a named profile under EBWebView, the
 * tracking prevention level, and whether a download is opened by extension. UpdateEdgeSettings is
 * called without a control, with a user data folder. It writes only the keys it owns and keeps the
 * rest of an existing file. Options set by one call stay in force, so each test sets what it needs
 * before reading.
 */
using System.IO;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace com.sap.nw.nwbc.browser.edge.Tests
{
    /// <summary>
    /// The process-wide options of the Edge control: the script put into every page, the
    /// engine's preferences file, the tracking prevention and the opening of downloads.
    /// </summary>
    public class EnvironmentOptionsTests
    {
        [Fact]
        public void OptionsReachThePageScriptAndThePreferencesOfTheProfile()
        {
            // preventTextDrop and restoreFontsize each add one line to the settings script. The
            // mini menu and PDF options go to the Preferences file instead.
            EdgeRun.SetOptions(profile: "p1", showMiniMenuOnTextSelection: false, alwaysOpenPdfsExternally: true, preventTextDrop: true, restoreFontsize: true);
            string userData = EdgeRun.NewFolder();
            using (EdgeBrowserCtrl ctrl = EdgeRun.NewCtrl())
            {
                Assert.Equal("var preventTextDrop = true;\nnwbcObserveFontsizeChanges = true;\n", EdgeRun.Get(ctrl, "SettingsScript"));
            }

            EdgeRun.Call(null, "UpdateEdgeSettings", userData);

            // With no file present, one is created under WV2Profile_ followed by the profile name,
            // holding only the two keys the options set.
            Assert.Equal("{\"plugins\":{\"always_open_pdf_externally\":true},\"edge_quick_search\":{\"show_mini_menu\":false}}",
                File.ReadAllText(Path.Combine(userData, "EBWebView", "WV2Profile_p1", "Preferences")));
        }

        /// <summary>
        /// In every case edge_quick_search ends up as the first key. plugins keeps its place, with
        /// always_open_pdf_externally set and its other entries kept. Unknown keys such as a and x
        /// stay.
        /// </summary>
        [Theory]
        [InlineData("{\"a\":1,\"edge_quick_search\":{\"show_mini_menu\":true},\"plugins\":{\"always_open_pdf_externally\":false,\"x\":1}}",
            "{\"edge_quick_search\":{\"show_mini_menu\":false},\"a\":1,\"plugins\":{\"always_open_pdf_externally\":true,\"x\":1}}")]
        [InlineData("{\"plugins\":{\"x\":1}}",
            "{\"edge_quick_search\":{\"show_mini_menu\":false},\"plugins\":{\"always_open_pdf_externally\":true,\"x\":1}}")]
        [InlineData("{\"plugins\":{\"always_open_pdf_externally\":false},\"x\":1}",
            "{\"edge_quick_search\":{\"show_mini_menu\":false},\"plugins\":{\"always_open_pdf_externally\":true},\"x\":1}")]
        public void PreferencesKeepTheirOtherSettings(string before, string after)
        {
            EdgeRun.SetOptions(profile: "p2", showMiniMenuOnTextSelection: false, alwaysOpenPdfsExternally: true);
            string userData = EdgeRun.NewFolder();
            string preferences = Path.Combine(userData, "EBWebView", "WV2Profile_p2", "Preferences");
            Directory.CreateDirectory(Path.GetDirectoryName(preferences));
            File.WriteAllText(preferences, before);

            EdgeRun.Call(null, "UpdateEdgeSettings", userData);

            Assert.Equal(after, File.ReadAllText(preferences));
        }

        [Fact]
        public void TrackingPreventionIsChosenByNameAndFallsBackToBalanced()
        {
            // The name is trimmed and matched without regard to case, so " strict " gives Strict.
            // An unknown name such as paranoid falls back to Balanced.
            EdgeRun.SetOptions(trackingPreventionLevel: " strict ");
            Assert.Equal(CoreWebView2TrackingPreventionLevel.Strict, EdgeRun.Get(null, "__trackingPreventionLevel"));

            EdgeRun.SetOptions(trackingPreventionLevel: "paranoid");
            Assert.Equal(CoreWebView2TrackingPreventionLevel.Balanced, EdgeRun.Get(null, "__trackingPreventionLevel"));
        }

        [Fact]
        public void DownloadsOpenByExtensionListUnlessTheUserIsAsked()
        {
            using (EdgeBrowserCtrl ctrl = EdgeRun.NewCtrl())
            {
                EdgeRun.SetOptions(enableAutoExtensionExecution: true, autoExecutionExtensions: new[] { " .PDF ", ".txt" });
                // Listed extensions are trimmed and compared without regard to case, so " .PDF "
                // enables report.pdf. .exe is not listed, so it stays off.
                Assert.Equal(true, EdgeRun.Call(ctrl, "IsAutoExecutionEnabled", "/dl/report.pdf"));
                Assert.Equal(false, EdgeRun.Call(ctrl, "IsAutoExecutionEnabled", "/dl/report.exe"));

                // askWhatToDoBeforeDownload turns auto execution off even for a listed extension,
                // and so does enableAutoExtensionExecution set to false.
                EdgeRun.SetOptions(enableAutoExtensionExecution: true, autoExecutionExtensions: new[] { ".pdf" }, askWhatToDoBeforeDownload: true);
                Assert.Equal(false, EdgeRun.Call(ctrl, "IsAutoExecutionEnabled", "/dl/report.pdf"));

                EdgeRun.SetOptions(enableAutoExtensionExecution: false, autoExecutionExtensions: new[] { ".pdf" });
                Assert.Equal(false, EdgeRun.Call(ctrl, "IsAutoExecutionEnabled", "/dl/report.pdf"));
            }
        }
    }
}
