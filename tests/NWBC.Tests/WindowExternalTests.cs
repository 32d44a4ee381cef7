/*
 * Calls the script-facing members of the window.external objects of sessions on the shared
 * LoggedOn connection, as a page's script would, and checks what the runtime does in return. A
 * Page installs its ScriptExecutor and ScriptHandler on a session. Every callback the runtime runs
 * is queued in order. Page.Run drains that queue until the asked-for callback appears, so earlier
 * entries of other callbacks are dropped. Navigations the runtime opens are read from
 * InProcessClient.Ui by NextNavigation. That record is cleared in the constructor, which xUnit
 * runs once per test. The static WindowExternalAbstract.Unusable flag reaches every window
 * external, so its test resets it in a finally block.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using com.sap.nw.nwbc.extension_api.datacontext;
using com.sap.nw.nwbc.model.api.datacontext;
using com.sap.nw.nwbc.model.api.windowexternal;
using com.sap.nw.nwbc.model.api.windowexternal.implementation;
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.session;
using com.sap.nw.nwbc.nwbcruntime.windowexternal;
using Xunit;

namespace NWBC.Tests
{
    /// <summary>
    /// The window.external objects that the pages of a connection logged on to the stand-in call: of a page of the
    /// main window (SapSession), of a side panel (SidePanelSession) and of the assistant window (JouleSession).
    /// The tests call their script-facing members as a page would; the page's script engine records the callbacks
    /// the runtime runs in it.
    /// </summary>
    public class WindowExternalTests : IClassFixture<LoggedOn>
    {
        private readonly LoggedOn _client;

        public WindowExternalTests(LoggedOn client)
        {
            _client = client;
            // Without this, a navigation or dialog left queued by an earlier test would be taken
            // as this test's result.
            InProcessClient.Ui.Clear();
        }

        /// <summary>
        /// The script engine of a page: records each callback run with the object it is run on and its arguments;
        /// running the callback <see cref="Failing"/> fails, an <see cref="Action"/> runs, a <see cref="Func{TResult}"/>
        /// gives its value. Its script values are the expressions that make them, and its arrays <see cref="ScriptArray"/>s.
        /// </summary>
        private sealed class Page
        {
            /// <summary>
            /// A sentinel compared by reference: the executor throws for it before recording the
            /// call, so Run never finds it and only the page's error callback sees the failure.
            /// </summary>
            public static readonly object Failing = new object();

            /// <summary>
            /// Unbounded and thread-safe: the runtime may run callbacks on any thread while the
            /// test blocks in Run.
            /// </summary>
            private readonly BlockingCollection<(object Callback, object Self, object[] Args)> _calls = new BlockingCollection<(object, object, object[])>();

            public Page()
            {
                Executor = new ScriptExecutor((callback, self, args, context) =>
                {
                    // The throw comes before the Add, so a failing callback is never recorded.
                    if (callback == Failing)
                        throw new InvalidOperationException("The page's callback failed");
                    (callback as Action)?.Invoke();
                    // An Action has already run when its call is recorded, so when Run returns for
                    // it, the Action's side effects are visible to the test.
                    _calls.Add((callback, self, args));
                    // A Func's value becomes the completed task's result, which the runtime hands
                    // back to the raiser; any other callback gives null.
                    return Task.FromResult((callback as Func<object>)?.Invoke());
                });
            }

            public ScriptExecutor Executor { get; }

            /// <summary>Shows the page in <paramref name="session"/>: the session runs its script here.</summary>
            public void Show(Session session)
            {
                session.ScriptExecutor = Executor;
                // "[]" becomes a ScriptArray, which is why the session manager's array comes back
                // as one; any other expression stays its own text, so a script value such as an
                // error object arrives as a string.
                session.ScriptHandler = new ScriptHandler(expression => expression == "[]" ? new ScriptArray() : (object)expression);
            }

            /// <summary>The object and the arguments of the next run of <paramref name="callback"/>.</summary>
            public (object Self, object[] Args) Run(object callback)
            {
                // Each TryTake waits up to 10 seconds for the next entry, and entries of other
                // callbacks are discarded. A test that expects the same callback twice must
                // therefore ask in the order of the runs.
                while (_calls.TryTake(out var call, 10000))
                {
                    if (call.Callback == callback)
                        return (call.Self, call.Args);
                }
                throw new TimeoutException("The callback was not run");
            }
        }

        private sealed class ScriptArray : List<object>
        {
            /// <summary>
            /// Lower-case push mirrors the script array method and appends to the list.
            /// </summary>
            public void push(object item) => Add(item);
        }

        /// <summary>The data context of a page as the host keeps it.</summary>
        private sealed class DataContext : IDataContextInternal, IDataContext
        {
            /// <summary>
            /// Set when the session asks for the facade; the tests compare its Kind and Node with
            /// the session's.
            /// </summary>
            public Author Author;

            public IDataContext GetComFacade(Author author, CallbackExecutor callbackExecutor)
            {
                Author = author;
                // Returning itself makes external.DataContext this very object, which Assert.Same
                // checks.
                return this;
            }

            public void Dispose()
            {
            }
        }

        private async Task<(SapSession Session, NwbcRuntimeWindowExternal External, Page Page)> MainWindowPage()
        {
            // A session for entry VA01 of the backend; the casts hold for main-window sessions of
            // this connection.
            var session = (SapSession)_client.Connection.CreateSession(await _client.Connection.Backend.FindNode("VA01"));
            var page = new Page();
            page.Show(session);
            return (session, (NwbcRuntimeWindowExternal)session.WindowExternal, page);
        }

        /// <summary>
        /// Polls up to 100 times, 100 ms apart, about 10 seconds in all. A dequeued null is
        /// returned as it is, which is what an intent the backend cannot resolve produces.
        /// </summary>
        private static NavigationContext NextNavigation()
        {
            for (int i = 0; i < 100; i++)
            {
                if (InProcessClient.Ui.Navigations.TryDequeue(out NavigationContext context))
                    return context;
                Thread.Sleep(100);
            }
            throw new TimeoutException("Nothing was opened");
        }

        [Fact]
        public async Task APageOfTheMainWindowUsesEveryApiOfItsWindowExternal()
        {
            var (session, external, page) = await MainWindowPage();
            var data = new DataContext();
            // Setting the data context makes the session ask it for its facade, passing the Author
            // that identifies the session.
            session.SetDataContext(data, new CallbackExecutor());

            Assert.Same(data, external.DataContext);
            Assert.Equal((Author.Kinds.Canvas, session.Node), (data.Author.Kind, data.Author.Node));
            Assert.IsType<JsConsole>(external.console);
            Assert.Equal("1.1", external.lsapi.getVersion());
            external.lsapi.setDirty();
            Assert.True(await session.IsDirty());
            Assert.Contains("user:'DEVELOPER' ,surname:'Developer' ,fullName:'Dana Developer'", external.Intapi.getUserInfo());

            external.lsapi.navigate("ls-ibn://SalesOrder-analyze");
            Assert.Equal(_client.Server.Host + "/sap/bc/webdynpro/sap/sales_analysis", NextNavigation().Node.Url);
            // one level up from the page's entry is its folder
            external.lsapi.doRelativeNavigateEPCM("VA01", 1);
            Assert.Equal("SALES_ORDERS", NextNavigation().Node.Id);

            IShellApi shell = external.getShellApiOnce();
            object success = new object();
            // The node arrives through the success callback, not as a return value, so Run waits
            // for that callback to run.
            shell.getNodeById("VA03", success);
            Assert.Equal("Display Sales Order", ((JsNode)page.Run(success).Args[0]).getDisplayName());
            // the shell API is handed out once and then replaces the other APIs
            Assert.Null(external.getShellApiOnce());
            Assert.Null(external.lsapi);
            Assert.Null(external.Intapi);
            Assert.Null(external.DataContext);
        }

        [Theory]
        [InlineData(Author.Kinds.Sidepanel)]
        [InlineData(Author.Kinds.Joule)]
        public async Task SidePanelAndAssistantPagesHaveEventingNavigationAndDataContext(Author.Kinds kind)
        {
            Node app = await _client.Connection.Backend.FindNode("ORDER_FACTS");
            // The LShapeApi and the session type follow the kind, so one test covers the side
            // panel and the assistant.
            LShapeApi lsapi = kind == Author.Kinds.Sidepanel ? new SidepanelLShapeApi() : (LShapeApi)new JouleLShapeApi();
            var page = new Page();
            // The EpcmApi gets the page's executor directly because these sessions are built by
            // hand; event handlers therefore run on this page.
            var epcm = new MainEpcmApi(lsapi, EpcmApi.Features.Full, page.Executor);
            Session session = kind == Author.Kinds.Sidepanel ? new SidePanelSession(app, epcm, lsapi) : (Session)new JouleSession(app, epcm, lsapi);
            page.Show(session);
            // Each session type exposes its own WindowExternal, so the cast is chosen by the kind.
            var external = (WindowExternalAbstract)(kind == Author.Kinds.Sidepanel ? ((SidePanelSession)session).WindowExternal : ((JouleSession)session).WindowExternal);
            var data = new DataContext();
            session.SetDataContext(data, new CallbackExecutor());

            Assert.Same(data, external.DataContext);
            Assert.Equal((kind, app), (data.Author.Kind, data.Author.Node));
            object handler = new object();
            // Subscribing on epcm and raising on external.epcm reach the same handler list, as the
            // page receiving the event shows.
            epcm.subscribeEvent("urn:sales", "selected", handler);
            object result = null;
            ((EpcmApi)external.epcm).raiseEvent("urn:sales", "selected", "VA01", null, null, ref result);
            Assert.Equal("VA01", ((EpcmApi.EpcmEvent)page.Run(handler).Args[0]).dataObject);
            external.lsapi.navigate("ls-ibn://Customer-display");
            Assert.Equal(_client.Server.Host + "/sap/bc/webdynpro/sap/customer_overview", NextNavigation().Node.Url);
            // these pages get neither the internal API nor the shell API
            Assert.Null(external.Intapi);
            Assert.Null(external.getShellApiOnce());
        }

        [Fact]
        public async Task EventsReachTheHandlersOfAPageLoadedAfterItsWindowExternalWithOneEventObject()
        {
            var session = (SapSession)_client.Connection.CreateSession(await _client.Connection.Backend.FindNode("VA01"));
            // The EpcmApi is fetched before any page is shown; subscriptions made afterwards still
            // reach the page's executor.
            var epcm = (EpcmApi)((WindowExternalAbstract)session.WindowExternal).epcm;
            var page = new Page();
            page.Show(session);
            object function = new object(), method = new object(), late = new object();
            // A listener subscribed with a method name has that member looked up by name and run
            // with the listener as its this object.
            var listener = new Dictionary<string, object> { ["onChanged"] = method };

            epcm.subscribeEvent("urn:sales", "changed", function);
            epcm.subscribeEvent("urn:sales", "changed", listener, "onChanged");
            object result = null;
            // The data object "4711" and the source id "VA01" are carried in the event object.
            epcm.raiseEvent("urn:sales", "changed", "4711", "VA01", null, ref result);

            // Single proves that a handler gets exactly one argument, the event.
            var ev = (EpcmApi.EpcmEvent)Assert.Single(page.Run(function).Args);
            Assert.Equal(("urn:sales", "changed", "4711", "VA01"), (ev.eventNamespace, ev.eventName, ev.dataObject, ev.sourceId));
            var call = page.Run(method);
            Assert.Same(listener, call.Self);
            // Both handlers receive the same event object, not a copy per handler.
            Assert.Same(ev, Assert.Single(call.Args));
            // a reliable subscription also gets the event raised before it
            epcm.subscribeEventReliable("urn:sales", "changed", late);
            // The event raised before this subscription is delivered to it as well.
            Assert.Equal("4711", ((EpcmApi.EpcmEvent)page.Run(late).Args[0]).dataObject);
            // the raiser gets the handler's answer
            epcm.subscribeEvent("urn:sales", "count", new Func<object>(() => 3));
            object count = null;
            // With true as the fifth argument, the value returned by the Func handler is written
            // into count.
            epcm.raiseEvent("urn:sales", "count", null, null, true, ref count);
            Assert.Equal(3, count);
        }

        [Fact]
        public async Task APageAnswersTheWorkProtectInquiryWithItsDirtyStateWhichTheRuntimeSees()
        {
            var (session, external, _) = await MainWindowPage();
            var epcm = (EpcmApi)external.epcm;
            // a page that took its shell API keeps its dirty state for the runtime
            Assert.NotNull(external.getShellApiOnce());
            bool inquiry = false;
            // The Action runs inside the executor while the event is being raised, so it reads the
            // inquiry flag at that moment and answers by marking the page dirty.
            epcm.subscribeEvent("urn:com.sapportals.portal:workprotect", "inquiryProtection", new Action(() =>
            {
                inquiry = epcm.isWorkProtectDirtyInquiry();
                epcm.setDirty(true);
            }));

            object result = null;
            epcm.raiseEvent("urn:com.sapportals.portal:workprotect", "inquiryProtection", null, null, null, ref result);

            // The flag is true only during the inquiry's dispatch and is false again once
            // raiseEvent returns.
            Assert.True(inquiry && !epcm.isWorkProtectDirtyInquiry());
            Assert.True(await session.IsDirty());
            Assert.True(epcm.getDirty());
            // Clearing the flag through epcm clears the session's dirty state too, so both views
            // stay in step.
            epcm.setDirty(false);
            Assert.False(await session.IsDirty());
            Assert.False(epcm.getDirty());
        }

        [Fact]
        public async Task ClientDataIsKeptByNamespaceAndNameWhileThePageLives()
        {
            var (session, external, _) = await MainWindowPage();
            var epcm = (EpcmApi)external.epcm;

            epcm.storeClientData("urn:sales", "order", "4711");
            epcm.storeClientData("urn:sales", "customer", "C1");
            // Deleting one name leaves the other entry of the same namespace.
            epcm.deleteClientData("urn:sales", "customer");

            Assert.Equal("4711", epcm.loadClientData("urn:sales", "order"));
            Assert.Null(epcm.loadClientData("urn:sales", "customer"));
            // Dropping the data context drops the stored client data with it.
            session.SetDataContext(null, null);
            Assert.Null(epcm.loadClientData("urn:sales", "order"));
        }

        [Fact]
        public async Task TheSessionManagerKeepsTheSessionsItIsGiven()
        {
            var (_, external, _) = await MainWindowPage();
            EpcmApi dsm = ((EpcmApi)external.epcm).dsm;
            var second = new Dictionary<string, object> { ["GUSID"] = "S2" };

            // Three sessions are handed over in three ways; S1 and S3 are then removed by GUSID,
            // so only the dictionary given to processSession is left.
            dsm.registerSession(new Dictionary<string, object> { ["GUSID"] = "S1" });
            dsm.processSession(second, null);
            dsm.notifyMonitor(new Dictionary<string, object> { ["GUSID"] = "S3" });
            dsm.removeSessionByGUSID("S1");
            dsm.terminateByGUSID("S3");

            // The array is made through the page's ScriptHandler, hence a ScriptArray holding the
            // remaining session.
            Assert.Equal(new object[] { second }, Assert.IsType<ScriptArray>(dsm.getAllToArray()));
            dsm.terminateAll();
            Assert.Equal(0, dsm.getSize());
        }

        [Fact]
        public async Task APageSetsTheSizeOfItsPopupWindow()
        {
            var (_, external, _) = await MainWindowPage();
            IPopupResizeEventArgs resize = null;
            external.PopupResize += (sender, e) => resize = e;

            ((EpcmApi)external.epcm).nwbcSetPopupSize(640, 480.0);

            Assert.Equal((640, 480), (resize.Width, resize.Height));
        }

        [Fact]
        public async Task CallsTheClientDoesNotSupportThrow()
        {
            var (_, external, _) = await MainWindowPage();

            var unsupported = Assert.Throws<RuntimeTodoException>(() => external.lsapi.refreshSession());
            Assert.Equal(_client.Server.Host + "/sap/bc/gui/sap/its/webgui?~transaction=VA01", unsupported.CurrentUrl);
            Assert.Throws<RuntimeTodoException>(() => external.AddFavorite("http://example.org/"));
            Assert.Throws<NotSupportedException>(() => external.Intapi.getServiceMap("1"));
        }

        [Fact]
        public async Task AnUnusableWindowExternalRefusesItsApis()
        {
            var (_, external, _) = await MainWindowPage();
            // A static flag, seen by every window external of the process; the finally block
            // resets it even when an assertion fails.
            WindowExternalAbstract.Unusable = true;
            try
            {
                Assert.Throws<InvalidOperationException>(() => external.lsapi.callHelpCenter("help"));
                Assert.Throws<InvalidOperationException>(() => external.Intapi.getUserInfo());
                object result = null;
                Assert.Throws<InvalidOperationException>(() => ((EpcmApi)external.epcm).raiseEvent("urn:sales", "changed", null, null, null, ref result));
                // a navigation fails quietly
                external.lsapi.navigate("ls-ibn://SalesOrder-analyze");
                // A navigation is opened asynchronously, so the test waits before checking that
                // none was queued.
                Thread.Sleep(500);
                Assert.Empty(InProcessClient.Ui.Navigations);
            }
            finally
            {
                WindowExternalAbstract.Unusable = false;
            }
        }

        [Fact]
        public async Task AFailedCallbackReachesThePagesErrorCallback()
        {
            var (_, external, page) = await MainWindowPage();
            object error = new object();

            // Failing as the success callback makes the executor throw, and the runtime reports
            // that to the error callback.
            external.getShellApiOnce().getNavigationTree(Page.Failing, error);

            // the page makes the error object
            Assert.Equal("(function () { var e = new Error('The page\\u0027s callback failed'); e.name = 'InvalidOperationException'; return e; })()",
                page.Run(error).Args[0]);
        }

        [Fact]
        public async Task ANavigationTheBackendCannotResolveShowsAnError()
        {
            var (_, external, _) = await MainWindowPage();

            external.lsapi.navigate("ls-ibn://Invoice-display");

            // The null queued for an intent the backend cannot resolve is taken first, before the
            // dialog is checked.
            Assert.Null(NextNavigation());
            // Settle is called before Dialogs is read, so the error dialog raised for the
            // navigation is there to check.
            InProcessClient.Ui.Settle();
            Assert.Contains("ls-ibn://Invoice-display", Assert.Single(InProcessClient.Ui.Dialogs));
            Assert.True(_client.Server.WaitFor("(nothing opens target ls-ibn://Invoice-display)"));
        }
    }
}
