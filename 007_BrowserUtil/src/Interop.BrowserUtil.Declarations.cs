namespace BrowserUtil {
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    
    
    /// <summary>
    /// Default interface of HttpInterceptorClass. Declared as a dispatch interface: the calls go
    /// through IDispatch by the DispIds the class gives (1 and 2), which works whether the native
    /// interface is dispatch-only or dual.
    /// </summary>
    // IID not known from the repository: placeholder value.
    [Guid("00000000-0000-0000-0000-000000000000")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComImport()]
    public interface IHttpInterceptor {
        
        [MethodImpl(MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(1)]
        void Start();
        
        [MethodImpl(MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(2)]
        void Stop();
    }
    
    /// <summary>
    /// Coclass interface: `new HttpInterceptor()` creates an HttpInterceptorClass. It carries the
    /// IID of the default interface IHttpInterceptor.
    /// </summary>
    // IID of IHttpInterceptor, not known from the repository: placeholder value.
    [Guid("00000000-0000-0000-0000-000000000000")]
    [CoClass(typeof(HttpInterceptorClass))]
    [ComImport()]
    public interface HttpInterceptor : IHttpInterceptor, _IHttpInterceptorEvents_Event {
    }
    
    ///Source (event) interface of HttpInterceptorClass; the IID is the one Init() looks up.
    /// DispIds are not known from the repository.
    [Guid("7E108A95-19AA-43BB-8CAE-E632CF9BFD18")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComImport()]
    public interface _IHttpInterceptorEvents {
        
        void OnResponse(string A_1, string A_2, ref bool A_3);
        
        void OnRequest(string A_1, string A_2, ref bool A_3);
        
        void OnTraceMessage(string A_1);
        
        void OnEmulationModeSet(string A_1, string A_2);
        
        void OnEmulationModeMissing(string A_1, ref string A_2);
        
        void OnSecurityIssue(string A_1, string A_2, ref bool A_3);
        
        void OnCookiesSet(string A_1, string A_2);
    }
    
    ///Event interface of HttpInterceptorClass. It declares no events: the provider subscribes
    /// through its add_/remove_ methods.
    [ComEventInterface(typeof(_IHttpInterceptorEvents), typeof(_IHttpInterceptorEvents_EventProvider))]
    [ComVisible(false)]
    public interface _IHttpInterceptorEvents_Event {
    }
    
    ///Delegate for _IHttpInterceptorEvents.OnResponse
    [ComVisible(false)]
    public delegate void _IHttpInterceptorEvents_OnResponseEventHandler(string A_1, string A_2, ref bool A_3);
    
    ///Delegate for _IHttpInterceptorEvents.OnRequest
    [ComVisible(false)]
    public delegate void _IHttpInterceptorEvents_OnRequestEventHandler(string A_1, string A_2, ref bool A_3);
    
    ///Delegate for _IHttpInterceptorEvents.OnTraceMessage
    [ComVisible(false)]
    public delegate void _IHttpInterceptorEvents_OnTraceMessageEventHandler(string A_1);
    
    ///Delegate for _IHttpInterceptorEvents.OnEmulationModeSet
    [ComVisible(false)]
    public delegate void _IHttpInterceptorEvents_OnEmulationModeSetEventHandler(string A_1, string A_2);
    
    ///Delegate for _IHttpInterceptorEvents.OnEmulationModeMissing
    [ComVisible(false)]
    public delegate void _IHttpInterceptorEvents_OnEmulationModeMissingEventHandler(string A_1, ref string A_2);
    
    ///Delegate for _IHttpInterceptorEvents.OnSecurityIssue
    [ComVisible(false)]
    public delegate void _IHttpInterceptorEvents_OnSecurityIssueEventHandler(string A_1, string A_2, ref bool A_3);
    
    ///Delegate for _IHttpInterceptorEvents.OnCookiesSet
    [ComVisible(false)]
    public delegate void _IHttpInterceptorEvents_OnCookiesSetEventHandler(string A_1, string A_2);
    
    internal sealed partial class _IHttpInterceptorEvents_EventProvider {
        
        ///Unadvises every sink and releases the connection point. Dispose() calls it; it is not a
        /// finalizer, so nothing runs it when the provider is only collected.
        private void Finalize() {
            lock(this) {
                if ((this.m_ConnectionPoint != null)) {
                    foreach (_IHttpInterceptorEvents_SinkHelper helper in this.m_aEventSinkHelpers) {
                        this.m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                    }
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(this.m_ConnectionPoint);
                    this.m_ConnectionPoint = null;
                    this.m_aEventSinkHelpers = null;
                }
            }
        }
    }
}
