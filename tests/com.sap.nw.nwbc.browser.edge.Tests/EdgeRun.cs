using System;
using System.IO;
using System.Reflection;
using com.sap.nw.nwbc.browser.edge;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace com.sap.nw.nwbc.browser.edge.Tests
{
    /// <summary>
    /// Fresh user folders for this test run (never the real ones), the process-wide options of the
    /// Edge control, and calls of its members that run without the WebView2 runtime.
    /// </summary>
    public static class EdgeRun
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "edge-tests-" + Guid.NewGuid().ToString("N"));

        static EdgeRun()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Directory.CreateDirectory(Root);
        }

        /// <summary>
        /// A new control. Without the WebView2 runtime its engine is never created, and what the
        /// control does without it remains.
        /// </summary>
        public static EdgeBrowserCtrl NewCtrl()
        {
            return new EdgeBrowserCtrl();
        }

        /// <summary>A new empty folder below this run's root.</summary>
        public static string NewFolder()
        {
            string folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Sets the process-wide options as the client does at start; the options not named keep
        /// the client's defaults.
        /// </summary>
        public static void SetOptions(string profile = "nwbc", bool showMiniMenuOnTextSelection = true, bool alwaysOpenPdfsExternally = false,
            bool preventTextDrop = false, bool restoreFontsize = false, bool askWhatToDoBeforeDownload = false,
            bool enableAutoExtensionExecution = false, string[] autoExecutionExtensions = null, string trackingPreventionLevel = null)
        {
            EdgeBrowserCtrl.SetEnvironmentOptions(null, false, null, NewFolder(), false, false, true, null, null,
                enableAutoExtensionExecution, autoExecutionExtensions, null, false, showMiniMenuOnTextSelection, preventTextDrop,
                askWhatToDoBeforeDownload, alwaysOpenPdfsExternally, null, false, restoreFontsize, trackingPreventionLevel, 0, false, false, profile);
        }

        /// <summary>Calls a non-public member of the control (or, with a null target, of its class).</summary>
        public static object Call(EdgeBrowserCtrl target, string method, params object[] args)
        {
            BindingFlags flags = BindingFlags.NonPublic | (target == null ? BindingFlags.Static : BindingFlags.Instance);
            return typeof(EdgeBrowserCtrl).GetMethod(method, flags).Invoke(target, args);
        }

        /// <summary>A non-public property of the control, or a static field of its class.</summary>
        public static object Get(EdgeBrowserCtrl target, string member)
        {
            if (target == null)
                return typeof(EdgeBrowserCtrl).GetField(member, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return typeof(EdgeBrowserCtrl).GetProperty(member, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }
    }
}
