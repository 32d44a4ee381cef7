/*
 * Checks UrlFilter.ResolveUrlShortcuts. A local .url file with a URL line in its InternetShortcut
 * section is replaced by that address. Every other target comes back with its original string
 * unchanged.
 */
using System;
using System.IO;
using Xunit;

namespace com.sap.nw.nwbc.browser.edge.Tests
{
    /// <summary>
    /// The rewriting of navigation targets before they go to the engine.
    /// </summary>
    public class UrlFilterTests
    {
        [Fact]
        public void InternetShortcutFilesGiveTheirAddress()
        {
            string shortcut = Path.Combine(EdgeRun.NewFolder(), "Portal.url");
            File.WriteAllText(shortcut, "[InternetShortcut]\r\nURL=https://host.example/portal?x=1\r\nIconIndex=0\r\n");

            Assert.Equal("https://host.example/portal?x=1", UrlFilter.ResolveUrlShortcuts(new Uri(shortcut)).OriginalString);
        }

        [Fact]
        public void OtherAddressesStayAsTheyAre()
        {
            string folder = EdgeRun.NewFolder();
            string noAddress = Path.Combine(folder, "Empty.url");
            File.WriteAllText(noAddress, "[InternetShortcut]\r\n");
            string page = Path.Combine(folder, "page.html");
            File.WriteAllText(page, "URL=https://host.example/\r\n");

            // Targets that must pass through unchanged: an http address ending in .url, an about
            // page, a shortcut with no URL line, a non-.url file that contains a URL line, and a
            // .url file that does not exist.
            foreach (string target in new[] { "https://host.example/a.url", "about:blank", new Uri(noAddress).AbsoluteUri, new Uri(page).AbsoluteUri, new Uri(Path.Combine(folder, "Missing.url")).AbsoluteUri })
                Assert.Equal(target, UrlFilter.ResolveUrlShortcuts(new Uri(target)).OriginalString);
        }
    }
}
