using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using com.sap.nw.nwbc.browser;
using Xunit;

namespace com.sap.nw.nwbc.browser.edge.Tests
{
    /// <summary>
    /// The control's host object nwbc_window_services of its top document, as the page script uses
    /// it. Without the WebView2 runtime the engine never publishes it, so the tests take it from
    /// the control.
    /// </summary>
    public class WindowServicesTests
    {
        private static EdgeWindowServices Services(EdgeBrowserCtrl ctrl)
        {
            return (EdgeWindowServices)typeof(EdgeBrowserCtrl).GetField("_windowServices", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ctrl);
        }

        [Fact]
        public void ProxiesOfTheDocumentTakeWhatItsScriptHandsOverAndCloseWithTheControl()
        {
            IWindowProxy proxy;
            using (EdgeBrowserCtrl ctrl = EdgeRun.NewCtrl())
            {
                proxy = ctrl.CreateWindowProxy();
                Services(ctrl).Update("https://host.example/page", "executor", "invoker", "getter", "dispatcher");

                Assert.Equal("https://host.example/page", proxy.Location.href);
                Assert.Equal("executor", proxy.ScriptExecutor);
                Assert.Equal("dispatcher", proxy.MessageDispatcher);
                Assert.Same(proxy, ctrl.CopyWindowProxy(proxy));
            }
            Assert.DoesNotContain(proxy, WindowProxy.OpenWindowProxies);
        }

        [Fact]
        public void UserInteractionReportedByTheScriptReachesTheHost()
        {
            using (EdgeBrowserCtrl ctrl = EdgeRun.NewCtrl())
            {
                int reported = 0;
                ctrl.UserInteraction += (s, e) => reported++;

                Services(ctrl).OnUserInteraction("none");
                Services(ctrl).OnUserInteraction("mouse");

                Assert.Equal(1, reported);
            }
        }

        [Fact]
        public void WithoutTheEngineAScriptCallIsAnsweredWrongContext()
        {
            using (EdgeBrowserCtrl ctrl = EdgeRun.NewCtrl())
            {
                var call = (Task<IJavascriptResponse>)EdgeRun.Call(ctrl, "InvokeJsObjectMethodAsync", new object(), "get_title", null, new List<EdgeWindowServices> { Services(ctrl) });

                // not awaited: the control's WinForms host installed a synchronization context that no loop runs
                Assert.True(call.Wait(5000));
                Assert.False(call.Result.Success);
                Assert.Equal("WRONG_CONTEXT", call.Result.Result);
            }
        }
    }
}
