/*
 * Runs the process agent in two ways. First as a separate program, whose trace files are checked.
 * Then as an AgentService object inside the test process, which is sent client registrations and
 * process exits. WaitFor polls a condition every 100 ms up to a limit, and ReadTraces joins the
 * text of all agent trace files, so the tests can check state that the agent writes from other
 * threads or processes. The second test first plants cache files, a trace file and session rows,
 * then kills client processes to drive the service's exit handling.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.processagent;
using com.sap.nw.nwbc.processagent.utils;
using com.sap.nw.nwbc.settings;
using com.sap.nw.nwbc.util.cache;
using com.sap.nw.nwbc.util.sqlite;
using com.sap.nw.nwbc.util.trace;
using Mono.Data.Sqlite;
using Xunit;

namespace NwbcProcessAgent.Tests
{
    /// <summary>
    /// The agent program as it starts, and the service's work when its clients exit.
    /// </summary>
    public class AgentServiceTests
    {
        /// <summary>
        /// Checks ten times a second, so seconds = 10 allows at most 100 checks. The final check
        /// after the loop gives the result, so a condition met during the last sleep still counts.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int seconds)
        {
            for (int i = 0; i < seconds * 10 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        private static string ReadTraces()
        {
            string folder = LogInfrastructure.GetLogFolder();
            // Joins the text of every file whose name starts with NwbcProcessAgent_, in the order
            // GetFiles returns them.
            return string.Concat(Directory.GetFiles(folder, "NwbcProcessAgent_*").Select(f =>
            {
                // ReadWrite and Delete sharing let the open succeed while the agent process still
                // has the file open for writing.
                using (var reader = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                {
                    return reader.ReadToEnd();
                }
            }));
        }

        [Fact]
        public void AgentStartsWithItsLogWindowAndOpensTheServiceHost()
        {
            // Reads AgentTestEnv.Root only for its side effect, before any setting is stored.
            _ = AgentTestEnv.Root;
            // The test later expects this stored level to show up in the traces as "Logging
            // started, level Verbose".
            Settings.StoreExternal("LastSelectedTraceLevel", "NWBC_TRACE_LEVEL_TRACE").Wait();
            string exe = Path.Combine(Path.GetDirectoryName(typeof(AgentService).Assembly.Location), "NwbcProcessAgent.exe");
            var start = new ProcessStartInfo("mono", $"\"{exe}\" ShowProcessAgentHostWindow true") { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process agent = Process.Start(start))
            {
                // Output is redirected and read asynchronously with an empty handler, so the agent
                // never blocks on a full output pipe.
                agent.OutputDataReceived += (s, e) => { };
                agent.BeginOutputReadLine();
                try
                {
                    // Waits up to 30 seconds for the host window line. On a timeout, the traces
                    // read so far become the failure message.
                    Assert.True(WaitFor(() => ReadTraces().Contains("Host window is shown, visible = true"), 30), ReadTraces());
                    string traces = ReadTraces();
                    Assert.Contains("Logging started, level Verbose", traces);
                    // The endpoint address ends in the agent's process id, so the line must come
                    // from this agent instance.
                    Assert.Contains("[HOST] Add new service endpoint on base address: net.pipe://localhost/sapbcprocessagent" + agent.Id, traces);
                    Assert.Contains("[HOST] Communication channel to service endpoint successfully opened", traces);
                }
                finally
                {
                    // Kill sits in finally, so the agent ends even when an assertion fails.
                    agent.Kill();
                }
            }
        }

        [Fact]
        public void LastClientExitEndsItsSessionsRunsTheCleanUpsAndWaitsForNewClients()
        {
            _ = AgentTestEnv.Root;
            // Three files are planted: a page in the ABAP cache, a file in the EDGE cache and a
            // trace file in the log folder. The clean-ups requested later must remove the page and
            // the trace file and keep the EDGE file.
            string cacheFile = Path.Combine(CacheManagerFactory.GetCacheManager(CacheManagerType.ABAP, true).PathToStorage, "page.html");
            File.WriteAllText(cacheFile, "x");
            string edgeFile = Path.Combine(CacheManagerFactory.GetCacheManager(CacheManagerType.EDGE, true).PathToStorage, "keep.bin");
            File.WriteAllText(edgeFile, "x");
            string traceFile = Path.Combine(LogInfrastructure.GetLogFolder(), "NWBC_4711.trc");
            File.WriteAllText(traceFile, "x");

            var service = new AgentService();
            Process first = AgentTestEnv.StartClient(60);
            // this client keeps the agent running, so the agent's own exit (which kills the test run) is never reached
            Process second = AgentTestEnv.StartClient(120);
            SqliteWrapper.Instance.LoadDatabase(true).Wait();
            SqliteWrapper.Instance.CloseDatabase();
            using (var db = new SqliteConnection("Data Source=" + SqliteWrapper.DatabaseFilePath))
            {
                db.Open();
                // Both clients start with a Running session row. The service is expected to set
                // the first to Exited when that process ends.
                new SqliteCommand($"INSERT INTO Sessions (ProcessId, State) VALUES ({first.Id}, 'Running'), ({second.Id}, 'Running')", db).ExecuteNonQuery();
            }
            // Opens a new connection for every read, so each poll reads the session state from the
            // file again.
            Func<int, string> state = pid =>
            {
                using (var db = new SqliteConnection("Data Source=" + SqliteWrapper.DatabaseFilePath))
                {
                    db.Open();
                    return (string)new SqliteCommand($"SELECT State FROM Sessions WHERE ProcessId = {pid}", db).ExecuteScalar();
                }
            };

            // Only the first client is registered before it exits, and Trace and Cache clean-ups
            // are requested for its id.
            service.RegisterProcess(first.Id);
            service.ClearFilesOnExit(first.Id, DataSource.Trace);
            service.ClearFilesOnExit(first.Id, DataSource.Cache);
            first.Kill();
            // Within 10 seconds of the kill, the first session must read Exited, while the second
            // client is still alive and stays Running.
            Assert.True(WaitFor(() => state(first.Id) == "Exited", 10));
            Assert.Equal("Running", state(second.Id));

            // a client that registers while the agent waits keeps it running; the clean-ups run all the same
            service.RegisterProcess(second.Id);
            // The trace file and the ABAP page must be gone within 10 seconds, while the EDGE
            // cache file must stay.
            Assert.True(WaitFor(() => !File.Exists(traceFile) && !File.Exists(cacheFile), 10));
            Assert.True(File.Exists(edgeFile));
            // the agent forgets the client on its own thread, after its check for clients left; then the client ends
            var forgotten = new ManualResetEventSlim();
            // BeginRun queues the removal on ProcAgentUi.Thread behind the agent's own work on
            // that thread. Reflection reaches the private _procRepository field to remove the
            // second client from it.
            ProcAgentUi.Thread.BeginRun((s, a) => { ((ClientProcRepository)typeof(AgentService).GetField("_procRepository",
                BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service)).Remove(second.Id); forgotten.Set(); });
            // Waits up to 10 seconds for the queued removal before killing the second client, so
            // the service no longer has it registered when it exits.
            Assert.True(forgotten.Wait(10000));
            second.Kill();
        }
    }
}
