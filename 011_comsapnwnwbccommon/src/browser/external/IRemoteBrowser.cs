using System.Runtime.InteropServices;

namespace com.sap.nw.nwbc.browser.external
{
    /// <summary>
    /// A browser control served by the host process NwbcBrowserHost.exe, as the client's
    /// ExternalWebBrowserCtrl drives it over COM (bound by the moniker the host writes on start).
    /// Window handles cross as int; the ready state crosses as the name of a
    /// WebBrowserReadyState member.
    /// </summary>
    [ComVisible(true)]
    [Guid("97718B7C-CD39-4940-92BA-3159BDF18AA5")]
    public interface IRemoteBrowser
    {
        /// <summary>The host's top-level window, which the client re-parents into its own.</summary>
        int MainWindowHandle { get; }

        /// <summary>False once the host's UI thread has not answered within its UI timeout.</summary>
        bool IsAlive { get; }

        string BrowserEngine { get; }

        string BrowserVersion { get; }

        string DocumentTitle { get; }

        string LocationUrl { get; }

        bool CanGoBack { get; }

        bool Busy { get; }

        string ReadyState { get; }

        SecurityEncryptionLevel SecurityLevel { get; }

        bool EnableElementEvents { get; set; }

        bool IgnoreScriptErrors { get; set; }

        int OpticalZoom { get; set; }

        double DpiScaleFactor { get; set; }

        FontSize FontSize { set; }

        /// <summary>True when the client's control has an opener.</summary>
        bool HasOpener { set; }

        /// <summary>True when the client gives the keyboard focus to this control.</summary>
        bool FocusRequested { set; }

        string EmulationMode { get; set; }

        void SetDefaultEmulationMode(string mode);

        bool UseOriginalUserAgentForStandardmodes { set; }

        bool EnableEmulationModeInjection { set; }

        int SecurityFlagsForTrustedZone { set; }

        void SetCacheLocation(string cacheLocation);

        void SetRequestReceiveTimeout(int timeout);

        /// <summary>The client's trace settings and the passwords its trace must not reveal.</summary>
        void SetTraceLevel(int traceLevel, int traceMode, string cmdLinePassword, string cmdLineProxyPassword);

        /// <summary>The debug tools type as "assembly|type".</summary>
        string DebugToolsType { get; }

        string DocumentMonikerName { get; }

        string NativeBrowserMonikerName { get; }

        IJavascriptResponse EvaluateScript(string name, object[] parameters);

        IJavascriptResponse InvokeJsObjectMethod(object jsObject, string methodName, object[] methodParams);

        void ExecuteScript(string script);

        string GetDocumentText();

        void Navigate(INavigateData navData);

        void Navigate(string urlString);

        void Refresh(bool completely);

        void Back();

        void Stop();

        /// <summary>Leaves the page; the answer comes through IRemoteBrowserEvents.OnTryLeaveComplete.</summary>
        void TryLeavePage();

        void SetExternal(object windowExternal);

        /// <summary>Gives the keyboard focus to the control when the user tabs into it.</summary>
        bool TabInto();

        /// <summary>Brings the host back to the state of a new one before it is pooled.</summary>
        void Reset();

        /// <summary>Ends the host process.</summary>
        void Dispose();
    }
}
