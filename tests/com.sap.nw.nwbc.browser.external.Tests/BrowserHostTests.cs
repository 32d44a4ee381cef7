/*
 * Each test creates a RemoteBrowser that loads ControlStandIn by its assembly-qualified name, so
 * ControlStandIn.Last is the control that host made. The tests drive that control and a
 * ClientStandIn subscriber and check what passes between them. Subscribe attaches the client
 * through the host's connection point for IRemoteBrowserEvents and returns the cookie that
 * Unadvise later takes back. Hosts are disposed in finally, so each one ends even when an
 * assertion fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using NwbcBrowserHost;
using Xunit;

namespace com.sap.nw.nwbc.browser.external.Tests
{
    /// <summary>
    /// The host process NwbcBrowserHost.exe as the client drives it: its start handshake, the
    /// control's events passed to the subscriber, the UI watch, and reuse and end. Binding the host
    /// by moniker needs COM, which Mono lacks, so the tests call the host's object directly, with a
    /// stand-in control.
    /// </summary>
    public class BrowserHostTests
    {
        private static RemoteBrowser StartHost(int uiTimeout = 10)
        {
            return new RemoteBrowser(typeof(ControlStandIn).AssemblyQualifiedName, "", uiTimeout);
        }

        private static int Subscribe(RemoteBrowser host, IRemoteBrowserEvents client)
        {
            Guid iid = typeof(IRemoteBrowserEvents).GUID;
            ((IConnectionPointContainer)host).FindConnectionPoint(ref iid, out IConnectionPoint point);
            point.Advise(client, out int cookie);
            return cookie;
        }

        /// <summary>
        /// Polls up to 100 times with 100 ms sleeps, about ten seconds, and returns without
        /// failing. The caller's assertions report any timeout.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
        }

        [Fact]
        public void StartWritesTheExceptionOnThePipeWhenTheControlCannotBeCreated()
        {
            using (var pipe = new AnonymousPipeServerStream(PipeDirection.In))
            using (var reader = new StreamReader(pipe))
            {
                // The arguments go to the program's entry point as they would on a command line.
                // The control type names an assembly that does not exist, so creating the control
                // fails.
                string[] args = { pipe.GetClientHandleAsString(), Process.GetCurrentProcess().Id.ToString(), "No.Such.Ctrl, NoSuchAssembly", "", "10" };
                typeof(RemoteBrowser).Assembly.EntryPoint.Invoke(null, new object[] { args });

                // The start handshake writes one line to the pipe. On failure it begins with
                // Exception: and names the missing assembly.
                string line = reader.ReadLine();
                Assert.StartsWith("Exception:", line);
                Assert.Contains("NoSuchAssembly", line);
            }
        }

        [Fact]
        public void ControlEventsReachTheSubscriberAndItsAnswersGoBack()
        {
            var host = StartHost();
            try
            {
                var client = new ClientStandIn { CancelNavigations = true };
                int cookie = Subscribe(host, client);
                // The client sets Cancel, and the test checks that the flag reached these original
                // args. The page's leave answer of false reaches the client as TryLeaveComplete
                // False.
                var starting = new NavigationStartingEventArgs(new NavigateData { Url = "http://host/a" }, true);
                ControlStandIn.Last.RaiseNavigationStarting(starting);
                ControlStandIn.Last.LeaveAnswer = false;
                host.TryLeavePage();

                ((IConnectionPoint)host).Unadvise(cookie);
                // After Unadvise, this navigation must not reach the client, so Calls holds
                // exactly two entries.
                ControlStandIn.Last.RaiseNavigationStarting(new NavigationStartingEventArgs(new NavigateData { Url = "http://host/b" }, true));

                Assert.True(starting.Cancel);
                Assert.Equal(new[] { "NavigationStarting http://host/a", "TryLeaveComplete False" }, client.Calls);
            }
            finally
            {
                host.Dispose();
            }
        }

        [Fact]
        public void DebugToolsTypeAndReadyStateCrossAsTheClientReadsThem()
        {
            var host = StartHost();
            try
            {
                ControlStandIn.Last.ReadyState = WebBrowserReadyState.Interactive;

                // DebugToolsType arrives as an assembly name and a type name separated by a bar,
                // and loading them gives DebugToolsStandIn. ReadyState arrives as the enum's name.
                string[] debugToolsType = host.DebugToolsType.Split('|');
                Assert.Equal(typeof(DebugToolsStandIn), Assembly.Load(debugToolsType[0]).GetType(debugToolsType[1]));
                Assert.Equal(WebBrowserReadyState.Interactive, Enum.Parse(typeof(WebBrowserReadyState), host.ReadyState));
            }
            finally
            {
                host.Dispose();
            }
        }

        [Fact]
        public async Task AUiThreadThatDoesNotAnswerWithinTheTimeoutIsReportedAsBlockedAndAgainWhenItAnswers()
        {
            // With a timeout of 1 and a navigation that sleeps 4 seconds, the host reports
            // UiBlocked and IsAlive is false while it waits. After the navigation returns, the
            // host reports UiUnblocked and IsAlive is true again.
            var host = StartHost(uiTimeout: 1);
            try
            {
                var client = new ClientStandIn();
                Subscribe(host, client);
                ControlStandIn.Last.OnNavigate = url => Thread.Sleep(4000);

                // Navigate runs on a pool thread, so the test thread can watch for the callbacks
                // while the call is held up by the sleep.
                Task navigation = Task.Run(() => host.Navigate("http://host/slow"));
                WaitFor(() => client.Calls.Contains("UiBlocked"));
                bool aliveWhileBlocked = host.IsAlive;
                await navigation;
                WaitFor(() => client.Calls.Contains("UiUnblocked"));

                Assert.False(aliveWhileBlocked);
                Assert.True(host.IsAlive);
                Assert.Equal(new[] { "UiBlocked", "UiUnblocked" }, client.Calls);
            }
            finally
            {
                host.Dispose();
            }
        }

        [Fact]
        public void ResetReplacesTheControlAndDisposeEndsTheHost()
        {
            var host = StartHost();
            var first = ControlStandIn.Last;

            // Reset disposes the first control and creates a new one, which becomes Last. Dispose
            // then ends the host, signals Closed within 10 seconds and disposes the second
            // control.
            host.Reset();
            var second = ControlStandIn.Last;
            host.Dispose();

            Assert.True(first.Disposed);
            Assert.NotSame(first, second);
            Assert.True(host.Closed.WaitOne(10000));
            Assert.True(second.Disposed);
        }
    }
}
