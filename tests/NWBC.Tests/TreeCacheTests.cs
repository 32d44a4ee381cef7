using System;
using System.IO;
using Xunit;

namespace NWBC.Tests
{
    /// <summary>
    /// The client's cache of navigation trees across starts with one home: an entry serves only the scope it was
    /// stored for (the user of a backend's user menu, the time stamp of a portal's tree) and a portal's tree is
    /// kept per portal server.
    /// </summary>
    public class TreeCacheTests
    {
        [Fact]
        public void ASecondUserOfTheSameSystemAndClientGetsHisOwnTree()
        {
            string data = Programs.DataCopy("navigation.xml", d => d);
            string home = Programs.NewHome();
            using (var server = new StandInServer(data))
            {
                string Start(string user, string password) => Programs.Run("NWBC.exe",
                    $"/url={server.Host}/sap/bc/ui2/nwbc/ /user={user} /client=100", home, password + "\n\n").Output;
                Assert.Contains("    Sales Analysis", Start("DEVELOPER", "secret"));
                // the server's tree changes, so the second user's tree shows whether it came from the server
                string navigation = Path.Combine(data, "navigation.xml");
                File.WriteAllText(navigation, File.ReadAllText(navigation).Replace("Sales Analysis", "Sales Forecast"));
                string output = Start("ANALYST", "analyst");
                Assert.Contains("System NWB, client 100, user ANALYST", output);
                Assert.Contains("    Sales Forecast", output);
            }
        }

        [Fact]
        public void APortalTreeIsKeptPerServerAndFetchedAgainOnANewTimeStamp()
        {
            string first = Programs.DataCopy("portal.xml", d => d);
            string second = Programs.DataCopy("portal.xml", d => d.Replace("\"Reports\"", "\"Purchasing\""));
            string portal = Path.Combine(second, "portal.xml");
            DateTime stamp = File.GetLastWriteTimeUtc(Path.Combine(first, "portal.xml"));
            File.SetLastWriteTimeUtc(portal, stamp);
            string home = Programs.NewHome();
            using (var server1 = new StandInServer(first))
            using (var server2 = new StandInServer(second))
            {
                string Start(StandInServer server) => Programs.Run("NWBC.exe",
                    $"/url={server.Host}/irj/portal /type=portal /user=DEVELOPER", home, "secret\n\n").Output;
                Assert.Contains("  Reports", Start(server1));
                Assert.Contains("  Purchasing", Start(server2));
                File.WriteAllText(portal, File.ReadAllText(portal).Replace("Purchasing", "Marketing"));
                File.SetLastWriteTimeUtc(portal, stamp.AddSeconds(1));
                Assert.Contains("  Marketing", Start(server2));
            }
        }
    }
}
