// Stand-in for the Internet Explorer ActiveX engine (no COM or ActiveX under Mono), for the tests of 010.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using AxBrowserUtil;
using BrowserUtil;
using com.sap.nw.nwbc.browser.ie.controls;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace com.sap.nw.nwbc.browser.ie.controls.Tests
{
    /// <summary>
    /// Stands in for the NativeBrowser ActiveX control (the Internet Explorer engine), which needs
    /// COM: it keeps what the control sets, reports the state a test gives it and records the
    /// calls the control makes.
    /// </summary>
    public class NativeBrowserStandIn : INativeBrowser
    {
        /// <summary>The top-level window's dispatch object.</summary>
        public object Application { get; } = new object();
        public bool Busy { get; set; }
        public object document { get; set; }
        public bool EnableElementEvents { get; set; }
        public int Height { get; set; }
        public bool IgnoreScriptErrors { get; set; }
        public string LocationURL { get; set; } = "about:blank";
        public int OpticalZoom { get; set; }
        public int ReadyState { get; set; }
        public bool RegisterAsBrowser { get; set; }

        public object External { get; private set; }
        public int Stops { get; private set; }
        public List<(object Url, object Flags, object Frame, object PostData, object Headers)> Navigations { get; } = new List<(object, object, object, object, object)>();
        public List<(OLECMDID Command, object Value)> Commands { get; } = new List<(OLECMDID, object)>();

        public void ExecScript(string script) { }
        public void ExecWB(OLECMDID cmdID, OLECMDEXECOPT cmdexecopt, ref object pvaIn, ref object pvaOut) => Commands.Add((cmdID, pvaIn));
        public string GetDocumentText() => "";
        public object GetScript() => null;
        public void GoBack() { }
        public object InvokeScript(string name, object[] args) => null;
        public void Navigate2(ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers) => Navigations.Add((URL, Flags, TargetFrameName, PostData, Headers));
        public void Refresh2(ref object Level) { }
        public void SetDocumentText(string text) { }
        public void SetExternal(object external) => External = external;
        public void Stop() => Stops++;
    }

    /// <summary>The dispatch object of a frame; records the navigations sent to it.</summary>
    public class FrameStandIn
    {
        public List<object> Navigations { get; } = new List<object>();

        public void Navigate2(object url) => Navigations.Add(url);
    }

    /// <summary>An HTML document of the stand-in engine, with a body of the given size.</summary>
    public class HtmlDocumentStandIn : mshtml.IHTMLDocument2
    {
        public HtmlDocumentStandIn(int height, int width)
        {
            body = new Body { scrollHeight = height, scrollWidth = width };
        }

        public mshtml.IHTMLElement body { get; }
        public string readyState => "complete";

        private class Body : mshtml.IHTMLElement, mshtml.IHTMLElement2
        {
            public int scrollHeight { get; set; }
            public int scrollWidth { get; set; }
        }
    }

    /// <summary>
    /// An IeBrowserCtrl whose ActiveX control is the stand-in, attached where the live control's
    /// interface goes once created. The engine's events come in through the control's event sink
    /// (AxNativeBrowserEventMulticaster), as the live engine sends them.
    /// </summary>
    public sealed class StandInBrowser : IDisposable
    {
        static StandInBrowser()
        {
            string root = Path.Combine(Path.GetTempPath(), "ie-controls-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
        }

        public StandInBrowser()
        {
            Ctrl = new IeBrowserCtrl();
            var ax = (AxNativeBrowser)Ctrl.ActiveX;
            typeof(AxNativeBrowser).GetField("ocx", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(ax, Native);
            Events = new AxNativeBrowserEventMulticaster(ax);
        }

        public IeBrowserCtrl Ctrl { get; }
        public NativeBrowserStandIn Native { get; } = new NativeBrowserStandIn();
        public AxNativeBrowserEventMulticaster Events { get; }

        /// <summary>The engine's BeforeNavigate2 for the window (or a frame); returns its cancel.</summary>
        public bool BeforeNavigate(string url, object pDisp = null, string targetFrame = null, object flags = null)
        {
            object u = url, f = flags, frame = targetFrame, postData = null, headers = null;
            bool cancel = false;
            Events.BeforeNavigate2(pDisp ?? Native.Application, ref u, ref f, ref frame, ref postData, ref headers, ref cancel);
            return cancel;
        }

        public void NavigateComplete(string url, object pDisp = null)
        {
            object u = url;
            Events.NavigateComplete2(pDisp ?? Native.Application, ref u);
        }

        public void DocumentComplete(string url, object pDisp = null)
        {
            object u = url;
            Events.DocumentComplete(pDisp ?? Native.Application, ref u);
        }

        public void Dispose() => Ctrl.Dispose();
    }
}
