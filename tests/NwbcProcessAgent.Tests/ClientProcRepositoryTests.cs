/*
 * Checks ClientProcRepository against real child processes started by AgentTestEnv: which ids it
 * accepts, which process is active, window handles per process, and how a startup URL is matched
 * to a client's connection. The last test covers SyncLock, which needs no processes. Each test
 * kills the processes it started before the using blocks dispose them.
 */
using System.Diagnostics;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.processagent.utils;
using com.sap.nw.nwbc.remoting.implementation;
using Xunit;

namespace NwbcProcessAgent.Tests
{
    /// <summary>
    /// The rules of the process registry the agent service rests on.
    /// </summary>
    public class ClientProcRepositoryTests
    {
        [Fact]
        public void OnlyClientProcessesRegisterAndTheNewestIsActive()
        {
            // other is started with sleep instead of the default program, so it is a live process
            // that the repository must refuse.
            using (Process first = AgentTestEnv.StartClient(60))
            using (Process second = AgentTestEnv.StartClient(60))
            using (Process other = AgentTestEnv.StartClient(60, "sleep"))
            {
                var repository = new ClientProcRepository();
                Assert.True(repository.Add(first.Id));
                // Adding an id a second time, the id of another program, or -1 all return false.
                // Only the two client ids count, so ProcessCount ends at 2.
                Assert.False(repository.Add(first.Id));
                Assert.False(repository.Add(other.Id));
                Assert.False(repository.Add(-1));
                Assert.True(repository.Add(second.Id));
                // second was added last, so it is the active process.
                Assert.Equal(second.Id, repository.ActiveProcess);
                Assert.Equal(2, repository.ProcessCount);

                // A window handle can be removed once; removing the same handle again returns
                // false.
                Assert.True(repository.AddWindow(first.Id, (nint)42));
                Assert.True(repository.RemoveWindow(first.Id, (nint)42));
                Assert.False(repository.RemoveWindow(first.Id, (nint)42));

                // Remove returns true for a registered id, and the id is gone afterwards.
                Assert.True(repository.Remove(second.Id));
                Assert.False(repository.ContainsProcess(second.Id));
                first.Kill();
                second.Kill();
                other.Kill();
            }
        }

        [Fact]
        public void StartupCommandsGoToAClientOfTheMatchingConnectionType()
        {
            using (Process client = AgentTestEnv.StartClient(60))
            {
                var repository = new ClientProcRepository();
                repository.Add(client.Id);
                const string abapUrl = "sap-nwbc://https://abap.example:44300/sap/bc/ui2/nwbc/";
                const string portalUrl = "sap-nwbc://https://portal.example/irj/portal";
                const string launchpadUrl = "sap-nwbc://https://fiori.example/sap/bc/ui2/flp";

                // no connection yet
                Assert.False(repository.IsSameConnectionType(client.Id, abapUrl, StartupType.TransactionCode));

                // With a GUI-for-HTML connection, a transaction-code startup matches the ABAP URL,
                // whose address after the scheme prefix equals the connection's Url. The portal
                // URL does not match, and neither does the ExtStartup type or text that is not a
                // URL.
                repository.UpdateConnection(client.Id, new ConnectionData { Type = ConnectionType.Sap_Gui_for_HTML, Url = "https://abap.example:44300" });
                Assert.True(repository.IsSameConnectionType(client.Id, abapUrl, StartupType.TransactionCode));
                Assert.False(repository.IsSameConnectionType(client.Id, portalUrl, StartupType.TransactionCode));
                Assert.False(repository.IsSameConnectionType(client.Id, abapUrl, StartupType.ExtStartup));
                Assert.False(repository.IsSameConnectionType(client.Id, "no url", StartupType.TransactionCode));

                // Both portal connection types match their startup URLs without any Url set on the
                // connection.
                repository.UpdateConnection(client.Id, new ConnectionData { Type = ConnectionType.Portal_Content });
                Assert.True(repository.IsSameConnectionType(client.Id, portalUrl, StartupType.TransactionCode));
                repository.UpdateConnection(client.Id, new ConnectionData { Type = ConnectionType.Portal_Content_At_Runtime });
                Assert.True(repository.IsSameConnectionType(client.Id, launchpadUrl, StartupType.TransactionCode));
                // Sap_Test_At_RunTime accepts any text for ExtStartup but refuses a
                // transaction-code startup, even of the ABAP URL.
                repository.UpdateConnection(client.Id, new ConnectionData { Type = ConnectionType.Sap_Test_At_RunTime });
                Assert.True(repository.IsSameConnectionType(client.Id, "any command", StartupType.ExtStartup));
                Assert.False(repository.IsSameConnectionType(client.Id, abapUrl, StartupType.TransactionCode));
                client.Kill();
            }
        }

        [Fact]
        public void SyncLockStopsTheEchoOfARelayFromAnotherProcess()
        {
            // For one context, service and source, the first call from process 1 returns false and
            // a call from process 2 returns true. A later call from process 1 returns false, and a
            // different service name is not locked.
            object context = new object();
            Assert.False(SyncLock.IsLocked(context, 1, "service", DataSource.Cache));
            Assert.True(SyncLock.IsLocked(context, 2, "service", DataSource.Cache));
            Assert.False(SyncLock.IsLocked(context, 1, "service", DataSource.Cache));
            Assert.False(SyncLock.IsLocked(context, 2, "other service", DataSource.Cache));
        }
    }
}
