/*
 * Drives the control through a StandInBrowser: its BeforeNavigate, NavigateComplete and
 * DocumentComplete helpers and its Events sink raise engine events, and its Native object records
 * what the control asks of the engine, such as navigations, stops, commands and zoom. Each test
 * subscribes to the control's events first. It then plays engine events in load order and checks
 * the event arguments and the recorded requests. Most tests begin with a top-level BeforeNavigate
 * so the control has a current page. Every StandInBrowser is disposed at the end of its test.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using BrowserUtil;
using com.sap.nw.nwbc.browser.ie.util;
using com.sap.nw.nwbc.model.api.windowexternal;
using Xunit;

namespace com.sap.nw.nwbc.browser.ie.controls.Tests
{
    /// <summary>
    /// The Internet Explorer control with the stand-in engine: what it makes of the engine's
    /// events, and what it asks the engine to do.
    /// </summary>
    public class IeBrowserCtrlTests
    {
        [Fact]
        public void EngineNavigationEventsBecomeTheControlsEvents()
        {
            using (var b = new StandInBrowser())
            {
                var seen = new List<string>();
                // A top-level navigation has a null FrameId, which the string concatenation turns
                // into nothing; that is why the first expected entry ends in a space.
                b.Ctrl.NavigationStarting += (s, e) => seen.Add("starting " + e.NavigationData.Url + " " + e.TopLevel + " " + e.FrameId);
                b.Ctrl.NavigationCompleted += (s, e) => seen.Add("completed " + e.Url + " " + e.TopLevel);
                b.Ctrl.DomContentLoaded += (s, e) => seen.Add("loaded " + e.Url + " " + e.DocumentHeight + "x" + e.DocumentWidth);

                // BeforeNavigate returns the cancel flag as the control leaves it, so false means
                // the navigation goes on.
                Assert.False(b.BeforeNavigate("http://host/page"));
                // The location is set on the engine before NavigateComplete, and the control's
                // LocationUrl checked at the end follows it.
                b.Native.LocationURL = "http://host/page";
                b.NavigateComplete("http://host/page");
                // HtmlDocumentStandIn(600, 800) gives DocumentHeight 600 and DocumentWidth 800, as
                // the expected "600x800" shows.
                b.Native.document = new HtmlDocumentStandIn(600, 800);
                b.DocumentComplete("http://host/page");
                // A document object that is not an HTML document, as for the PDF here, still
                // raises DomContentLoaded, but with a size of 0x0.
                b.Native.document = new object();
                b.DocumentComplete("http://host/report.pdf");

                // NavigationStarting appears only once, for the single BeforeNavigate; the
                // completes that follow add no second start.
                Assert.Equal(new[] { "starting http://host/page True ", "completed http://host/page True", "loaded http://host/page 600x800", "loaded http://host/report.pdf 0x0" }, seen);
                Assert.Equal("http://host/page", b.Ctrl.LocationUrl);
            }
        }

        [Fact]
        public void FramesGetOneIdPerDispatchObjectAndIdsAreNotReused()
        {
            using (var b = new StandInBrowser())
            {
                var ids = new List<string>();
                b.Ctrl.NavigationStarting += (s, e) => ids.Add(e.FrameId);
                object frameA = new FrameStandIn(), frameB = new FrameStandIn(), frameC = new FrameStandIn();

                // A top-level navigation gets no frame id; only frame dispatch objects are
                // numbered.
                b.BeforeNavigate("http://host/top");
                b.BeforeNavigate("http://host/a", frameA);
                b.BeforeNavigate("http://host/b", frameB);
                // Navigating frameA again yields frame_1 again, because ids are kept per dispatch
                // object and not per navigation.
                b.BeforeNavigate("http://host/a2", frameA);
                // A new top-level navigation does not reset the counter, so frameC, navigated
                // after it, gets frame_3 rather than frame_1.
                b.BeforeNavigate("http://host/next");
                b.BeforeNavigate("http://host/c", frameC);

                Assert.Equal(new[] { null, "frame_1", "frame_2", "frame_1", null, "frame_3" }, ids);
            }
        }

        [Fact]
        public void CancelledFrameNavigationShowsTheAbortMessageInTheFrame()
        {
            using (var b = new StandInBrowser())
            {
                var frame = new FrameStandIn();
                b.BeforeNavigate("http://host/top");
                // The handler is added after the top-level navigation, so only the frame
                // navigation below is cancelled.
                b.Ctrl.NavigationStarting += (s, e) =>
                {
                    e.Cancel = true;
                    e.AbortMessage = "blocked";
                };

                // The cancelled navigation returns true, and the control then navigates the frame
                // object to "about:" followed by the abort message, here "about:blocked".
                Assert.True(b.BeforeNavigate("http://other/x", frame));
                Assert.Equal(new object[] { "about:blocked" }, frame.Navigations);
            }
        }

        [Theory]
        [InlineData(unchecked((int)0x800C000D), "UNKNOWN_PROTOCOL")]
        [InlineData(404, 404)]
        public void NavigationErrorPassesTheStatusCode(int statusCode, object expected)
        {
            using (var b = new StandInBrowser())
            {
                b.BeforeNavigate("http://host/top");
                INavigationFailedEventArgs failed = null;
                b.Ctrl.NavigationFailed += (s, e) => failed = e;
                // A null frame makes the failure top-level, as the TopLevel check below confirms.
                object url = "xyz://host/x", frame = null, code = statusCode;
                bool cancel = false;

                // The sender argument is the engine's Application object, as the engine passes it.
                b.Events.NavigateError(b.Native.Application, ref url, ref frame, ref code, ref cancel);

                Assert.Equal(expected, failed.StatusCode);
                Assert.Equal("xyz://host/x", failed.Url);
                Assert.True(failed.TopLevel);
            }
        }

        [Fact]
        public void LongUrlIsPostedAndTheBodyComesWithItsDocument()
        {
            using (var b = new StandInBrowser())
            {
                b.BeforeNavigate("http://host/start");
                // A null URL is ignored: the only recorded navigation afterwards is the short one.
                b.Ctrl.Navigate((string)null);
                // A short query stays a plain navigation with the URL unchanged and no post data.
                b.Ctrl.Navigate("http://host/short?a=1");
                Assert.Equal("http://host/short?a=1", b.Native.Navigations.Single().Url);

                // More than 2,100 characters of query make the URL long enough for the control to
                // post it instead of sending it in the address.
                string query = "a=1&b=" + new string('x', 2100);
                b.Ctrl.Navigate("http://host/app?" + query + "#Object-show");

                var post = b.Native.Navigations.Last();
                Assert.Equal("http://host/app#Object-show", post.Url);
                Assert.Equal(query, Encoding.UTF8.GetString((byte[])post.PostData));
                Assert.Contains("Content-Type: application/x-www-form-urlencoded", (string)post.Headers);

                // The control keeps the posted body and hands it out with DomContentLoaded for the
                // document that answers the post.
                byte[] postData = null;
                b.Ctrl.DomContentLoaded += (s, e) => postData = e.PostData;
                b.Native.document = new HtmlDocumentStandIn(10, 10);
                b.DocumentComplete("http://host/app#Object-show");
                Assert.Equal(query, Encoding.UTF8.GetString(postData));
            }
        }

        [Fact]
        public void EngineStateBecomesTheControlsState()
        {
            using (var b = new StandInBrowser())
            {
                var changed = new List<string>();
                b.Ctrl.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
                b.BeforeNavigate("http://host/top");
                // ReadyState is set on the engine before the events; the control's ReadyState and
                // its ReadyState change notification follow the engine's value.
                b.Native.ReadyState = (int)WebBrowserReadyState.Complete;

                b.Events.TitleChange("Orders");
                // A title of "about:blank" does not replace the current title, which stays
                // "Orders".
                b.Events.TitleChange("about:blank");
                // Lock icon 6 becomes Bit128; the unknown value 99 that follows leaves the level
                // at Bit128.
                b.Events.SetSecureLockIcon(6);
                b.Events.SetSecureLockIcon(99);
                // CSC_NAVIGATEBACK with true is what turns CanGoBack on.
                b.Events.CommandStateChange((int)CommandStateChangeFlags.CSC_NAVIGATEBACK, true);

                Assert.Equal("Orders", b.Ctrl.DocumentTitle);
                Assert.Equal(SecurityEncryptionLevel.Bit128, b.Ctrl.SecurityLevel);
                Assert.Equal(WebBrowserReadyState.Complete, b.Ctrl.ReadyState);
                Assert.True(b.Ctrl.CanGoBack);
                Assert.Contains("DocumentTitle", changed);
                Assert.Contains("ReadyState", changed);
            }
        }

        [Fact]
        public void NewWindowGetsTheSizeFromWindowOpenAndLoadsIntoTheNewControl()
        {
            using (var b = new StandInBrowser())
            using (var popup = new StandInBrowser())
            {
                b.BeforeNavigate("http://host/top");
                // SetExternal(null) gives the engine an EmptyWindowExternal as its
                // window.external, as the cast on the next line relies on.
                b.Ctrl.SetExternal(null);
                ((EmptyWindowExternal)b.Native.External).windowOpening("w1", "nevermind", "width=800, height=600", null);
                INewWindowRequestedEventArgs request = null;
                // The handler hands over the popup's control, and the control answers NewWindow3
                // by returning that control's engine Application through ppDisp, so the new window
                // loads into the popup.
                b.Ctrl.NewWindowRequested += (s, e) =>
                {
                    request = e;
                    e.NewWebBrowserCtrl = popup.Ctrl;
                };
                object ppDisp = null;
                bool cancel = false;

                // NewWindow3 carries no size; the 800 and 600 come from the features string of the
                // earlier windowOpening call.
                b.Events.NewWindow3(ref ppDisp, ref cancel, 0x00040000, "http://host/top", "http://host/popup");

                Assert.Equal((800, 600), (request.Width, request.Height));
                Assert.True(request.SuggestWindow);
                Assert.False(request.EnforceWindow);
                Assert.Same(popup.Native.Application, ppDisp);
            }
        }

        [Fact]
        public void PageScriptsReachTheControlThroughWindowExternal()
        {
            using (var b = new StandInBrowser())
            {
                // SetExternal must come first so that Native.External is the EmptyWindowExternal
                // the page script calls.
                b.Ctrl.SetExternal(null);
                var external = (EmptyWindowExternal)b.Native.External;
                IWebResourceEventArgs ready = null;
                IPopupResizeEventArgs resize = null;
                b.Ctrl.ScriptObjectAvailable += (s, e) => ready = e;
                b.Ctrl.PopupResize += (s, e) => resize = e;

                // The returned script calls window.external.windowOpening, the entry that the
                // previous test feeds with window features.
                string script = external.scriptReady("http://host/page", true, 11);
                external.resizeNwbcPopup(300, 200);

                Assert.Contains("window.external.windowOpening", script);
                // The document mode passed by the page, here 11, arrives in the
                // ScriptObjectAvailable arguments.
                Assert.Equal(11, ((IScriptObjectAvailableEventArgs)ready).DocumentMode);
                Assert.Equal((300, 200), (resize.Width, resize.Height));
            }
        }

        [Fact]
        public void LeavingAPageLoadsBlankAndReportsSuccess()
        {
            using (var b = new StandInBrowser())
            {
                // A null value means the callback has not been called yet.
                bool? left = null;
                // With no page loaded, TryLeavePage answers true at once, before it returns.
                b.Ctrl.TryLeavePage(ok => left = ok);
                Assert.True(left);

                b.BeforeNavigate("http://host/page");
                int completed = 0;
                b.Ctrl.NavigationCompleted += (s, e) => completed++;
                left = null;
                // With a page loaded, the control stops the engine and loads about:blank, and the
                // answer waits for that load.
                b.Ctrl.TryLeavePage(ok => left = ok);
                Assert.Equal(1, b.Native.Stops);
                Assert.Equal("about:blank", b.Native.Navigations.Last().Url);
                Assert.Null(left);

                // The callback gets true only when the blank page's navigation completes, and this
                // internal blank load raises no NavigationCompleted.
                b.BeforeNavigate("about:blank");
                b.NavigateComplete("about:blank");
                Assert.True(left);
                Assert.Equal(0, completed);
            }
        }

        [Fact]
        public void LeaveIsRefusedWhenTheEngineGoesBackToLoading()
        {
            using (var b = new StandInBrowser())
            {
                b.BeforeNavigate("http://host/page");
                bool? left = null;
                b.Ctrl.TryLeavePage(ok => left = ok);

                // While the engine is busy, a state event leaves the leave request pending.
                b.Native.Busy = true;
                b.Events.TitleChange("still here");
                b.Native.Busy = false;
                // Once the engine is idle but back at Loading, the next event answers the request
                // with false.
                b.Native.ReadyState = (int)WebBrowserReadyState.Loading;
                b.Events.TitleChange("still here");

                Assert.False(left);
            }
        }

        [Fact]
        public void ZoomIsScaledByTheDpiFactorBothWays()
        {
            using (var b = new StandInBrowser())
            {
                b.BeforeNavigate("http://host/page");
                // The scale factor is set before the zoom, which is converted with it.
                b.Ctrl.DpiScaleFactor = 1.5;
                // 125 × 1.5 = 187.5, which the engine receives as 187 with the fraction dropped.
                b.Ctrl.OpticalZoom = 125;
                Assert.Equal(187, b.Native.OpticalZoom);

                // The way back divides: the user zooms the engine to 150, and 150 / 1.5 = 100 on
                // the control.
                b.Native.OpticalZoom = 150;
                b.Events.OnUserZoomChanged();
                Assert.Equal(100, b.Ctrl.OpticalZoom);

                // FontSize.LARGE is sent as OLECMDID_ZOOM with 3; since it is the only command
                // recorded, the optical zoom changes above used no command.
                b.Ctrl.FontSize = FontSize.LARGE;
                Assert.Equal((OLECMDID.OLECMDID_ZOOM, (object)3), b.Native.Commands.Single());
            }
        }

        [Fact]
        public void PopupWithAnOpenerReplaysItsFirstNavigationAfterBlank()
        {
            using (var opener = new StandInBrowser())
            using (var b = new StandInBrowser())
            {
                b.Ctrl.Opener = opener.Ctrl;
                var started = new List<string>();
                b.Ctrl.NavigationStarting += (s, e) => started.Add(e.NavigationData.Url);

                // The first navigation of a popup with an opener is cancelled (true) and raises no
                // NavigationStarting; the control holds its URL and flags.
                Assert.True(b.BeforeNavigate("http://host/popup", flags: 4));
                // The first blank completion makes the control load about:blank again; only the
                // second replays the held URL with its flags, 4.
                b.DocumentComplete("about:blank");
                Assert.Equal("about:blank", b.Native.Navigations.Last().Url);
                b.DocumentComplete("about:blank");
                Assert.Equal(("http://host/popup", (object)4), (b.Native.Navigations.Last().Url, b.Native.Navigations.Last().Flags));
                Assert.Empty(started);

                // The replayed navigation is let through and is the first one to raise
                // NavigationStarting.
                Assert.False(b.BeforeNavigate("http://host/popup"));
                Assert.Equal(new[] { "http://host/popup" }, started);
            }
        }

        [Fact]
        public void NamedFrameOfAnotherControlTakesTheNavigationUntilThatControlIsDisposed()
        {
            using (var opener = new StandInBrowser())
            using (var b = new StandInBrowser())
            {
                // The owner is not in a using block because the test disposes it partway through.
                var owner = new StandInBrowser();
                owner.Ctrl.Opener = opener.Ctrl;
                // Navigating with target frame "detail" makes the owner hold that frame name among
                // the controls sharing this opener.
                owner.BeforeNavigate("about:blank", targetFrame: "detail");
                b.Ctrl.Opener = opener.Ctrl;
                INavigationFailedEventArgs failed = null;
                b.Ctrl.NavigationFailed += (s, e) => failed = e;

                // The navigation of b to "detail" is cancelled and reported as NavigationFailed
                // with RedirectedTo set to the owner, and the owner receives the URL.
                Assert.True(b.BeforeNavigate("http://host/x", targetFrame: "detail"));
                Assert.Same(owner.Ctrl, failed.RedirectedTo);
                Assert.Equal("http://host/x", owner.Native.Navigations.Single().Url);

                // Disposing the owner frees the name, so a new control's navigation to "detail" is
                // no longer cancelled.
                owner.Dispose();
                using (var next = new StandInBrowser())
                {
                    next.Ctrl.Opener = opener.Ctrl;
                    Assert.False(next.BeforeNavigate("about:blank", targetFrame: "detail"));
                }
            }
        }

        [Fact]
        public void ScriptErrorsGoToJavascriptErrorAndTheDebugDocument()
        {
            using (var b = new StandInBrowser())
            {
                b.BeforeNavigate("http://host/page");
                // The document loaded here is the one whose ScriptErrors collect the message
                // below.
                b.Native.document = new HtmlDocumentStandIn(10, 10);
                b.DocumentComplete("http://host/page");
                string message = null;
                b.Ctrl.JavascriptError += m => message = m;

                // The error arrives as alternating names and values, which are joined into
                // "name=value" pairs separated by ", ".
                b.Events.OnScriptError(new object[] { "errorMessage", "x is undefined", "errorLine", 3 });

                Assert.Equal("errorMessage=x is undefined, errorLine=3", message);
                Assert.Equal(new[] { message }, ((IeHtmlDocument)b.Ctrl.DebugTools.Document).ScriptErrors);
            }
        }

        [Fact]
        public void FileDownloadIsReportedAndCanBeCancelled()
        {
            using (var b = new StandInBrowser())
            {
                b.BeforeNavigate("http://host/file.zip");
                IFileDownloadEventArgs download = null;
                b.Ctrl.FileDownload += (s, e) =>
                {
                    download = e;
                    e.Cancel = true;
                };
                bool cancel = false;

                // The Cancel set by the handler is copied back to the ref flag. Url is the address
                // of the last BeforeNavigate, and Progress is 0.
                b.Events.FileDownload(false, ref cancel);

                Assert.True(cancel);
                Assert.Equal(("http://host/file.zip", 0), (download.Url, download.Progress));
            }
        }
    }
}
