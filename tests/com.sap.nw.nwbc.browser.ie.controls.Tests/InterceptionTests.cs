/*
 * Calls the sink methods of the process-wide HttpInterceptor singleton directly, as the native
 * interceptor would. Each test checks that the callback reaches the live StandInBrowser's control
 * and that cancel flags and answers come back through the ref parameters. The interceptor and its
 * EmulationModeInjectionEnabled switch are shared by the whole process, so the test that turns the
 * switch on resets it in finally.
 */
using System.Linq;
using com.sap.nw.nwbc.browser_com.implementation.cookies;
using Xunit;

namespace com.sap.nw.nwbc.browser.ie.controls.Tests
{
    /// <summary>
    /// The process-wide HTTP interceptor's callbacks, as the native interceptor makes them on its
    /// event sink, delivered to the last active control.
    /// </summary>
    public class InterceptionTests
    {
        /// <summary>
        /// The singleton is seen through its event interface so that the tests can invoke the
        /// callbacks the native side normally makes.
        /// </summary>
        private static BrowserUtil._IHttpInterceptorEvents Interceptor => HttpInterceptor.Instance;

        [Fact]
        public void RequestGoesToTheActiveControlAndItsCancelBackToTheInterceptor()
        {
            using (var b = new StandInBrowser())
            {
                object sender = null;
                IResourceDownloadEventArgs request = null;
                b.Ctrl.ResourceDownloadStarting += (s, e) =>
                {
                    sender = s;
                    request = e;
                    e.Cancel = true;
                };
                bool cancel = false;

                Interceptor.OnRequest("http://host/data.json", "Accept: */*", ref cancel);

                Assert.True(cancel);
                // The event's sender is the interceptor itself, not the control.
                Assert.Same(HttpInterceptor.Instance, sender);
                Assert.Equal(("http://host/data.json", "Accept: */*"), (request.Url, request.Headers));
            }
        }

        [Fact]
        public void DisposedControlGetsNoMoreInterceptedTraffic()
        {
            var b = new StandInBrowser();
            int requests = 0;
            b.Ctrl.ResourceDownloadStarting += (s, e) => requests++;
            // The control is disposed before the request arrives.
            b.Dispose();
            bool cancel = false;

            Interceptor.OnRequest("http://host/late", "", ref cancel);

            Assert.Equal(0, requests);
        }

        [Fact]
        public void MissingEmulationModeIsTheDefaultOnlyForTheMainDocument()
        {
            using (var b = new StandInBrowser())
            {
                b.Ctrl.SetDefaultEmulationMode("IE=8");
                b.BeforeNavigate("http://host/app#start");
                // The switch is turned on inside the try, so the finally always restores it.
                HttpInterceptor.Instance.EmulationModeInjectionEnabled = true;
                try
                {
                    string main = null, other = null, frame = null;
                    Interceptor.OnEmulationModeMissing("http://host/app", ref main);
                    // Any other URL gets "none".
                    Interceptor.OnEmulationModeMissing("http://host/other", ref other);
                    // Once a frame has navigated to the same URL, a request for it gets "none"
                    // too, so the default covers only the top-level document.
                    b.BeforeNavigate("http://host/app", new FrameStandIn());
                    Interceptor.OnEmulationModeMissing("http://host/app", ref frame);

                    Assert.Equal(new[] { "IE=8", "none", "none" }, new[] { main, other, frame });
                }
                finally
                {
                    HttpInterceptor.Instance.EmulationModeInjectionEnabled = false;
                }
            }
        }

        [Fact]
        public void CancelledCertificateIssueLeavesABlankPageOrCancelsTheRequest()
        {
            using (var b = new StandInBrowser())
            {
                b.Ctrl.CertificateIssue += (s, e) => e.Cancel = true;
                bool cancel = false;

                // While the engine has no location, a cancelled issue does not cancel the request.
                // The control stops the engine and loads about:blank, and the flag stays false.
                Interceptor.OnSecurityIssue("https://bad/", "", ref cancel);
                Assert.False(cancel);
                Assert.Equal(1, b.Native.Stops);
                Assert.Equal("about:blank", b.Native.Navigations.Single().Url);

                b.Native.LocationURL = "https://good/page";
                // Once the engine shows another page, a cancelled issue for a resource cancels
                // just that request, through the cancel flag still false from above.
                Interceptor.OnSecurityIssue("https://bad/image.png", "", ref cancel);
                Assert.True(cancel);
            }
        }
    }
}
