namespace BrowserUtil {
    using System;
    using System.Runtime.InteropServices;
    
    
    /// <summary>
    /// Commands of ExecWB (the SDK's OLECMDID values; only those the browser control sends).
    /// </summary>
    public enum OLECMDID {
        
        OLECMDID_ZOOM = 19,
    }
    
    /// <summary>
    /// Execution options of ExecWB (the SDK's OLECMDEXECOPT values).
    /// </summary>
    public enum OLECMDEXECOPT {
        
        OLECMDEXECOPT_DONTPROMPTUSER = 2,
    }
    
    /// <summary>
    /// The command whose state CommandStateChange reports (the SDK's CommandStateChangeConstants).
    /// </summary>
    public enum CommandStateChangeFlags {
        
        CSC_NAVIGATEBACK = 2,
    }
    
    /// <summary>
    /// Default interface of the NativeBrowser ActiveX control, which hosts the Internet Explorer
    /// engine. Declared as a dispatch interface: the calls are bound by member name, since the
    /// DispIds of the type library are not in the repository.
    /// </summary>
    // IID not known from the repository: placeholder value.
    [Guid("00000000-0000-0000-0000-000000000000")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComImport()]
    public interface INativeBrowser {
        
        object Application { get; }
        
        bool Busy { get; }
        
        object document { get; }
        
        bool EnableElementEvents { get; set; }
        
        int Height { get; set; }
        
        bool IgnoreScriptErrors { get; set; }
        
        string LocationURL { get; }
        
        int OpticalZoom { get; set; }
        
        /// <summary>The document's tagREADYSTATE (0 uninitialized .. 4 complete).</summary>
        int ReadyState { get; }
        
        bool RegisterAsBrowser { get; set; }
        
        void ExecScript(string script);
        
        void ExecWB(OLECMDID cmdID, OLECMDEXECOPT cmdexecopt, ref object pvaIn, ref object pvaOut);
        
        string GetDocumentText();
        
        object GetScript();
        
        void GoBack();
        
        object InvokeScript(string name, object[] args);
        
        void Navigate2(ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers);
        
        void Refresh2(ref object Level);
        
        void SetDocumentText(string text);
        
        void SetExternal(object external);
        
        void Stop();
    }
    
    /// <summary>
    /// Source (event) interface of NativeBrowser: the events of the engine's DWebBrowserEvents2
    /// (with their SDK DispIds; 250 = BeforeNavigate2) and the control's own user and script
    /// events.
    /// </summary>
    // IID not known from the repository: placeholder value.
    [Guid("00000000-0000-0000-0000-000000000000")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComImport()]
    public interface INativeBrowserEvents {
        
        [DispId(250)]
        void BeforeNavigate2(object pDisp, ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers, ref bool Cancel);
        
        [DispId(105)]
        void CommandStateChange(int Command, bool Enable);
        
        [DispId(259)]
        void DocumentComplete(object pDisp, ref object URL);
        
        [DispId(106)]
        void DownloadBegin();
        
        [DispId(104)]
        void DownloadComplete();
        
        [DispId(270)]
        void FileDownload(bool ActiveDocument, ref bool Cancel);
        
        [DispId(252)]
        void NavigateComplete2(object pDisp, ref object URL);
        
        [DispId(271)]
        void NavigateError(object pDisp, ref object URL, ref object Frame, ref object StatusCode, ref bool Cancel);
        
        [DispId(273)]
        void NewWindow3(ref object ppDisp, ref bool Cancel, uint dwFlags, string bstrUrlContext, string bstrUrl);
        
        [DispId(269)]
        void SetSecureLockIcon(int SecureLockIcon);
        
        [DispId(113)]
        void TitleChange(string Text);
        
        [DispId(263)]
        void WindowClosing(bool IsChildWindow, ref bool Cancel);
        
        // DispIds of the control's own events are not known from the repository.
        
        void OnScriptError(object[] pVal);
        
        void OnUserNewWindow();
        
        void OnUserRefresh();
        
        void OnUserRefreshCompletely();
        
        void OnUserZoomChanged();
    }
    
    /// <summary>
    /// The NativeBrowser ActiveX control. Windows Forms hosts it through AxBrowserUtil.AxNativeBrowser,
    /// which creates it by this class id.
    /// </summary>
    // CLSID not known from the repository: placeholder value.
    [Guid("00000000-0000-0000-0000-000000000000")]
    [ComSourceInterfaces("BrowserUtil.INativeBrowserEvents\0\0")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComImport()]
    public class NativeBrowserClass {
    }
}
