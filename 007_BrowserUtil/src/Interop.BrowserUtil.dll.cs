/*
 * Lets managed code subscribe to events raised by a COM HTTP interceptor object and call its Start
 * and Stop methods. The event provider casts the source object to a connection point container
 * and, on the first handler added, looks up the connection point for the event interface. Each
 * added handler gets its own sink helper, advised separately and kept in one shared list with the
 * cookie COM returned. When COM calls a method on a sink, the sink forwards it to the one delegate
 * it holds. Removal unadvises that sink, and dropping the last sink of any kind releases the
 * connection point.
 */
namespace BrowserUtil {
    using System;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    
    
    ///Wrapper Nested Type for IHttpInterceptor
    [ClassInterface(ClassInterfaceType.None)]
    [TypeLibType(TypeLibTypeFlags.FHidden)]
    public sealed class _IHttpInterceptorEvents_SinkHelper : _IHttpInterceptorEvents {
        
        ///Wrapper Delegate for _IHttpInterceptorEvents_OnResponse
        public _IHttpInterceptorEvents_OnResponseEventHandler m_OnResponseDelegate;
        
        ///Wrapper Delegate for _IHttpInterceptorEvents_OnRequest
        public _IHttpInterceptorEvents_OnRequestEventHandler m_OnRequestDelegate;
        
        ///Wrapper Delegate for _IHttpInterceptorEvents_OnTraceMessage
        public _IHttpInterceptorEvents_OnTraceMessageEventHandler m_OnTraceMessageDelegate;
        
        ///Wrapper Delegate for _IHttpInterceptorEvents_OnEmulationModeSet
        public _IHttpInterceptorEvents_OnEmulationModeSetEventHandler m_OnEmulationModeSetDelegate;
        
        ///Wrapper Delegate for _IHttpInterceptorEvents_OnEmulationModeMissing
        public _IHttpInterceptorEvents_OnEmulationModeMissingEventHandler m_OnEmulationModeMissingDelegate;
        
        ///Wrapper Delegate for _IHttpInterceptorEvents_OnSecurityIssue
        public _IHttpInterceptorEvents_OnSecurityIssueEventHandler m_OnSecurityIssueDelegate;
        
        ///Wrapper Delegate for _IHttpInterceptorEvents_OnCookiesSet
        public _IHttpInterceptorEvents_OnCookiesSetEventHandler m_OnCookiesSetDelegate;
        
        ///Wrapper member for the cookie
        public int m_dwCookie;
        
        ///Wrapper method for _IHttpInterceptorEvents_Event.OnResponse
        public void OnResponse(string A_1, string A_2, ref bool A_3) {
            // Each sink is created by one add_ method that sets only one delegate, so every other
            // callback on the same sink finds null here and does nothing.
            if ((this.m_OnResponseDelegate != null)) {
                // A_3 is passed by ref, so a value the handler writes to it goes back through this
                // method's own ref parameter to the COM caller.
                this.m_OnResponseDelegate(A_1, A_2, ref A_3);
            }
        }
        
        ///Wrapper method for _IHttpInterceptorEvents_Event.OnRequest
        public void OnRequest(string A_1, string A_2, ref bool A_3) {
            // Same rule as OnResponse: the call only goes through on a sink that add_OnRequest
            // created.
            if ((this.m_OnRequestDelegate != null)) {
                // A change the handler makes to A_3 returns to the caller through the ref
                // parameter, just as in OnResponse.
                this.m_OnRequestDelegate(A_1, A_2, ref A_3);
            }
        }
        
        ///Wrapper method for _IHttpInterceptorEvents_Event.OnTraceMessage
        public void OnTraceMessage(string A_1) {
            // Takes one string only and returns nothing to the caller. It is a no-op on any sink
            // that add_OnTraceMessage did not create.
            if ((this.m_OnTraceMessageDelegate != null)) {
                this.m_OnTraceMessageDelegate(A_1);
            }
        }
        
        ///Wrapper method for _IHttpInterceptorEvents_Event.OnEmulationModeSet
        public void OnEmulationModeSet(string A_1, string A_2) {
            // Both arguments pass by value, so nothing the handler does reaches the COM caller.
            if ((this.m_OnEmulationModeSetDelegate != null)) {
                this.m_OnEmulationModeSetDelegate(A_1, A_2);
            }
        }
        
        ///Wrapper method for _IHttpInterceptorEvents_Event.OnEmulationModeMissing
        public void OnEmulationModeMissing(string A_1, ref string A_2) {
            // A_2 is a ref string, so the handler can replace it and the new string goes back to
            // the caller. If no handler is set, A_2 keeps whatever value the caller passed in.
            if ((this.m_OnEmulationModeMissingDelegate != null)) {
                this.m_OnEmulationModeMissingDelegate(A_1, ref A_2);
            }
        }
        
        ///Wrapper method for _IHttpInterceptorEvents_Event.OnSecurityIssue
        public void OnSecurityIssue(string A_1, string A_2, ref bool A_3) {
            // Same ref bool pattern as OnRequest: a change the handler makes to A_3 returns to the
            // caller.
            if ((this.m_OnSecurityIssueDelegate != null)) {
                this.m_OnSecurityIssueDelegate(A_1, A_2, ref A_3);
            }
        }
        
        ///Wrapper method for _IHttpInterceptorEvents_Event.OnCookiesSet
        public void OnCookiesSet(string A_1, string A_2) {
            // Arguments pass by value. The call is a no-op unless add_OnCookiesSet created this
            // sink.
            if ((this.m_OnCookiesSetDelegate != null)) {
                this.m_OnCookiesSetDelegate(A_1, A_2);
            }
        }
        
        ///Constructor helper method
        internal _IHttpInterceptorEvents_SinkHelper() {
            // The cookie stays 0 until the add_ method that creates the sink stores the value
            // Advise returns. That method also sets exactly one of the delegates below.
            this.m_dwCookie = 0;
            this.m_OnResponseDelegate = null;
            this.m_OnRequestDelegate = null;
            this.m_OnTraceMessageDelegate = null;
            this.m_OnEmulationModeSetDelegate = null;
            this.m_OnEmulationModeMissingDelegate = null;
            this.m_OnSecurityIssueDelegate = null;
            this.m_OnCookiesSetDelegate = null;
        }
    }
    
    ///Wrapper Nested Type for IHttpInterceptor
    internal sealed partial class _IHttpInterceptorEvents_EventProvider : _IHttpInterceptorEvents_Event, System.IDisposable {
        
        ///Connection point container of the source object
        System.Runtime.InteropServices.ComTypes.IConnectionPointContainer m_ConnectionPointContainer;
        
        ///Vector that contains all of our helpers
        System.Collections.ArrayList m_aEventSinkHelpers;
        
        ///Connectionpoint for this event type
        System.Runtime.InteropServices.ComTypes.IConnectionPoint m_ConnectionPoint;
        
        ///Method that uses the event interface IID to find the Connection Point
        /// for this event type in the Connection Point Container.
        private void Init() {
            // Runs lazily from the first add_ call, and again from a later add_ call once the last
            // removal has set the connection point back to null.
            System.Runtime.InteropServices.ComTypes.IConnectionPoint comPoint = null;
            // These bytes form the IID that FindConnectionPoint looks up in the container. It must
            // match the event interface the source object exposes.
            System.Guid tmpGuid = new System.Guid(new byte[] {
                        149,
                        138,
                        16,
                        126,
                        170,
                        25,
                        187,
                        67,
                        140,
                        174,
                        230,
                        50,
                        207,
                        155,
                        253,
                        24});
            // Needs the container set in the constructor. The connection point found here serves
            // all seven event kinds, since they share one interface.
            this.m_ConnectionPointContainer.FindConnectionPoint(ref tmpGuid, out comPoint);
            this.m_ConnectionPoint = ((System.Runtime.InteropServices.ComTypes.IConnectionPoint)(comPoint));
            // A fresh list replaces the null one left by the last removal, so sinks from an
            // earlier round are never reused.
            this.m_aEventSinkHelpers = new System.Collections.ArrayList();
        }
        
        ///Delegate addition
        public void add_OnResponse(_IHttpInterceptorEvents_OnResponseEventHandler value) {
            // Locking on this makes add and remove calls for all event kinds take turns. That
            // keeps the shared list and the connection point consistent with each other.
            lock(this) {
                // The connection point is null both before the first subscription and after the
                // last removal, so either case sets it up again here.
                if ((this.m_ConnectionPoint == null)) {
                    this.Init();
                }
                // Every subscription gets its own sink, even when the same handler is added twice.
                // Each copy is advised and removed on its own.
                _IHttpInterceptorEvents_SinkHelper eventSink = new _IHttpInterceptorEvents_SinkHelper();
                int dwCookie = 0;
                // Advise registers the sink with the COM source and hands back a cookie. That
                // cookie is the only key Unadvise later accepts for this sink.
                this.m_ConnectionPoint.Advise(eventSink, out dwCookie);
                // The cookie is stored on the sink so that the remove_ methods can find it from
                // the delegate alone.
                eventSink.m_dwCookie = dwCookie;
                eventSink.m_OnResponseDelegate = value;
                // The list holds sinks of all event kinds together. Its Count decides when the
                // connection point is released.
                this.m_aEventSinkHelpers.Add(eventSink);
            }
        }
        
        ///Delegate removal
        public void remove_OnResponse(_IHttpInterceptorEvents_OnResponseEventHandler value) {
            // Removal first finds the sink whose delegate equals the one given. Delegates compare
            // equal by target and method, so a new delegate for the same method on the same object
            // still matches.
            lock(this) {
                // The list is null before any add and after the last removal. In that case removal
                // does nothing.
                if ((this.m_aEventSinkHelpers != null)) {
                    // Count is read once before the loop. The loop stops with break right after
                    // RemoveAt, so the stale count is never used for indexing.
                    int count = this.m_aEventSinkHelpers.Count;
                    for (int i = 0; (i < count); i = (i + 1)) {
                        _IHttpInterceptorEvents_SinkHelper helper = ((_IHttpInterceptorEvents_SinkHelper)(this.m_aEventSinkHelpers[i]));
                        // Only the first match is removed. Example: if handler h was added twice,
                        // one remove_OnResponse(h) unadvises one sink and h is still called once
                        // per event.
                        if (((helper.m_OnResponseDelegate != null) 
                                    && ((helper.m_OnResponseDelegate == value) == true))) {
                            // The sink leaves the list before Unadvise runs. If Unadvise throws,
                            // the list no longer holds the sink, but its cookie stays registered
                            // with the source.
                            this.m_aEventSinkHelpers.RemoveAt(i);
                            this.m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                            // Count was taken before RemoveAt, so 1 means the list is now empty
                            // across all event kinds. Example: with one OnRequest sink and one
                            // OnResponse sink, removing the OnResponse sink sees count 2 and keeps
                            // the connection point.
                            if ((count == 1)) {
                                // Frees the runtime's reference to the connection point. The next
                                // add_ call then gets a new one through Init.
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(this.m_ConnectionPoint);
                                this.m_ConnectionPoint = null;
                                // Setting the list to null is what makes later remove_ calls
                                // no-ops and makes Init build a new list.
                                this.m_aEventSinkHelpers = null;
                            }
                            break;
                        }
                    }
                }
            }
        }
        
        ///Delegate addition
        public void add_OnRequest(_IHttpInterceptorEvents_OnRequestEventHandler value) {
            // Same add sequence as add_OnResponse, except that the new sink holds only the request
            // delegate.
            lock(this) {
                if ((this.m_ConnectionPoint == null)) {
                    this.Init();
                }
                _IHttpInterceptorEvents_SinkHelper eventSink = new _IHttpInterceptorEvents_SinkHelper();
                int dwCookie = 0;
                this.m_ConnectionPoint.Advise(eventSink, out dwCookie);
                eventSink.m_dwCookie = dwCookie;
                eventSink.m_OnRequestDelegate = value;
                this.m_aEventSinkHelpers.Add(eventSink);
            }
        }
        
        ///Delegate removal
        public void remove_OnRequest(_IHttpInterceptorEvents_OnRequestEventHandler value) {
            // Same removal as remove_OnResponse, matched on the request delegate. The count==1
            // release still counts sinks of every kind.
            lock(this) {
                if ((this.m_aEventSinkHelpers != null)) {
                    int count = this.m_aEventSinkHelpers.Count;
                    for (int i = 0; (i < count); i = (i + 1)) {
                        _IHttpInterceptorEvents_SinkHelper helper = ((_IHttpInterceptorEvents_SinkHelper)(this.m_aEventSinkHelpers[i]));
                        if (((helper.m_OnRequestDelegate != null) 
                                    && ((helper.m_OnRequestDelegate == value) == true))) {
                            this.m_aEventSinkHelpers.RemoveAt(i);
                            this.m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                            if ((count == 1)) {
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(this.m_ConnectionPoint);
                                this.m_ConnectionPoint = null;
                                this.m_aEventSinkHelpers = null;
                            }
                            break;
                        }
                    }
                }
            }
        }
        
        ///Delegate addition
        public void add_OnTraceMessage(_IHttpInterceptorEvents_OnTraceMessageEventHandler value) {
            // Same add sequence as above, with the sink holding only the trace-message delegate.
            lock(this) {
                if ((this.m_ConnectionPoint == null)) {
                    this.Init();
                }
                _IHttpInterceptorEvents_SinkHelper eventSink = new _IHttpInterceptorEvents_SinkHelper();
                int dwCookie = 0;
                this.m_ConnectionPoint.Advise(eventSink, out dwCookie);
                eventSink.m_dwCookie = dwCookie;
                eventSink.m_OnTraceMessageDelegate = value;
                this.m_aEventSinkHelpers.Add(eventSink);
            }
        }
        
        ///Delegate removal
        public void remove_OnTraceMessage(_IHttpInterceptorEvents_OnTraceMessageEventHandler value) {
            // Matches on the trace-message delegate. A handler that is not found leaves the list
            // and the connection point unchanged.
            lock(this) {
                if ((this.m_aEventSinkHelpers != null)) {
                    int count = this.m_aEventSinkHelpers.Count;
                    for (int i = 0; (i < count); i = (i + 1)) {
                        _IHttpInterceptorEvents_SinkHelper helper = ((_IHttpInterceptorEvents_SinkHelper)(this.m_aEventSinkHelpers[i]));
                        if (((helper.m_OnTraceMessageDelegate != null) 
                                    && ((helper.m_OnTraceMessageDelegate == value) == true))) {
                            this.m_aEventSinkHelpers.RemoveAt(i);
                            this.m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                            if ((count == 1)) {
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(this.m_ConnectionPoint);
                                this.m_ConnectionPoint = null;
                                this.m_aEventSinkHelpers = null;
                            }
                            break;
                        }
                    }
                }
            }
        }
        
        ///Delegate addition
        public void add_OnEmulationModeSet(_IHttpInterceptorEvents_OnEmulationModeSetEventHandler value) {
            // Same add sequence as above, with the sink holding only the emulation-mode-set
            // delegate.
            lock(this) {
                if ((this.m_ConnectionPoint == null)) {
                    this.Init();
                }
                _IHttpInterceptorEvents_SinkHelper eventSink = new _IHttpInterceptorEvents_SinkHelper();
                int dwCookie = 0;
                this.m_ConnectionPoint.Advise(eventSink, out dwCookie);
                eventSink.m_dwCookie = dwCookie;
                eventSink.m_OnEmulationModeSetDelegate = value;
                this.m_aEventSinkHelpers.Add(eventSink);
            }
        }
        
        ///Delegate removal
        public void remove_OnEmulationModeSet(_IHttpInterceptorEvents_OnEmulationModeSetEventHandler value) {
            // Matches on the emulation-mode-set delegate. Sinks of other kinds are skipped because
            // that field is null on them.
            lock(this) {
                if ((this.m_aEventSinkHelpers != null)) {
                    int count = this.m_aEventSinkHelpers.Count;
                    for (int i = 0; (i < count); i = (i + 1)) {
                        _IHttpInterceptorEvents_SinkHelper helper = ((_IHttpInterceptorEvents_SinkHelper)(this.m_aEventSinkHelpers[i]));
                        if (((helper.m_OnEmulationModeSetDelegate != null) 
                                    && ((helper.m_OnEmulationModeSetDelegate == value) == true))) {
                            this.m_aEventSinkHelpers.RemoveAt(i);
                            this.m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                            if ((count == 1)) {
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(this.m_ConnectionPoint);
                                this.m_ConnectionPoint = null;
                                this.m_aEventSinkHelpers = null;
                            }
                            break;
                        }
                    }
                }
            }
        }
        
        ///Delegate addition
        public void add_OnEmulationModeMissing(_IHttpInterceptorEvents_OnEmulationModeMissingEventHandler value) {
            // Same add sequence as above, with the sink holding only the emulation-mode-missing
            // delegate.
            lock(this) {
                if ((this.m_ConnectionPoint == null)) {
                    this.Init();
                }
                _IHttpInterceptorEvents_SinkHelper eventSink = new _IHttpInterceptorEvents_SinkHelper();
                int dwCookie = 0;
                this.m_ConnectionPoint.Advise(eventSink, out dwCookie);
                eventSink.m_dwCookie = dwCookie;
                eventSink.m_OnEmulationModeMissingDelegate = value;
                this.m_aEventSinkHelpers.Add(eventSink);
            }
        }
        
        ///Delegate removal
        public void remove_OnEmulationModeMissing(_IHttpInterceptorEvents_OnEmulationModeMissingEventHandler value) {
            // Matches on the emulation-mode-missing delegate and removes at most one sink per
            // call.
            lock(this) {
                if ((this.m_aEventSinkHelpers != null)) {
                    int count = this.m_aEventSinkHelpers.Count;
                    for (int i = 0; (i < count); i = (i + 1)) {
                        _IHttpInterceptorEvents_SinkHelper helper = ((_IHttpInterceptorEvents_SinkHelper)(this.m_aEventSinkHelpers[i]));
                        if (((helper.m_OnEmulationModeMissingDelegate != null) 
                                    && ((helper.m_OnEmulationModeMissingDelegate == value) == true))) {
                            this.m_aEventSinkHelpers.RemoveAt(i);
                            this.m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                            if ((count == 1)) {
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(this.m_ConnectionPoint);
                                this.m_ConnectionPoint = null;
                                this.m_aEventSinkHelpers = null;
                            }
                            break;
                        }
                    }
                }
            }
        }
        
        ///Delegate addition
        public void add_OnSecurityIssue(_IHttpInterceptorEvents_OnSecurityIssueEventHandler value) {
            // Same add sequence as above, with the sink holding only the security-issue delegate.
            lock(this) {
                if ((this.m_ConnectionPoint == null)) {
                    this.Init();
                }
                _IHttpInterceptorEvents_SinkHelper eventSink = new _IHttpInterceptorEvents_SinkHelper();
                int dwCookie = 0;
                this.m_ConnectionPoint.Advise(eventSink, out dwCookie);
                eventSink.m_dwCookie = dwCookie;
                eventSink.m_OnSecurityIssueDelegate = value;
                this.m_aEventSinkHelpers.Add(eventSink);
            }
        }
        
        ///Delegate removal
        public void remove_OnSecurityIssue(_IHttpInterceptorEvents_OnSecurityIssueEventHandler value) {
            // Matches on the security-issue delegate. The connection point is released only if
            // this was the last sink of any kind.
            lock(this) {
                if ((this.m_aEventSinkHelpers != null)) {
                    int count = this.m_aEventSinkHelpers.Count;
                    for (int i = 0; (i < count); i = (i + 1)) {
                        _IHttpInterceptorEvents_SinkHelper helper = ((_IHttpInterceptorEvents_SinkHelper)(this.m_aEventSinkHelpers[i]));
                        if (((helper.m_OnSecurityIssueDelegate != null) 
                                    && ((helper.m_OnSecurityIssueDelegate == value) == true))) {
                            this.m_aEventSinkHelpers.RemoveAt(i);
                            this.m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                            if ((count == 1)) {
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(this.m_ConnectionPoint);
                                this.m_ConnectionPoint = null;
                                this.m_aEventSinkHelpers = null;
                            }
                            break;
                        }
                    }
                }
            }
        }
        
        ///Delegate addition
        public void add_OnCookiesSet(_IHttpInterceptorEvents_OnCookiesSetEventHandler value) {
            // Same add sequence as above, with the sink holding only the cookies-set delegate.
            lock(this) {
                if ((this.m_ConnectionPoint == null)) {
                    this.Init();
                }
                _IHttpInterceptorEvents_SinkHelper eventSink = new _IHttpInterceptorEvents_SinkHelper();
                int dwCookie = 0;
                this.m_ConnectionPoint.Advise(eventSink, out dwCookie);
                eventSink.m_dwCookie = dwCookie;
                eventSink.m_OnCookiesSetDelegate = value;
                this.m_aEventSinkHelpers.Add(eventSink);
            }
        }
        
        ///Delegate removal
        public void remove_OnCookiesSet(_IHttpInterceptorEvents_OnCookiesSetEventHandler value) {
            // Matches on the cookies-set delegate, like the other remove_ methods.
            lock(this) {
                if ((this.m_aEventSinkHelpers != null)) {
                    int count = this.m_aEventSinkHelpers.Count;
                    for (int i = 0; (i < count); i = (i + 1)) {
                        _IHttpInterceptorEvents_SinkHelper helper = ((_IHttpInterceptorEvents_SinkHelper)(this.m_aEventSinkHelpers[i]));
                        if (((helper.m_OnCookiesSetDelegate != null) 
                                    && ((helper.m_OnCookiesSetDelegate == value) == true))) {
                            this.m_aEventSinkHelpers.RemoveAt(i);
                            this.m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                            if ((count == 1)) {
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(this.m_ConnectionPoint);
                                this.m_ConnectionPoint = null;
                                this.m_aEventSinkHelpers = null;
                            }
                            break;
                        }
                    }
                }
            }
        }
        
        ///Constructor that takes object that needs to be sinked
        public _IHttpInterceptorEvents_EventProvider(object sourceObject) {
            // The cast throws InvalidCastException if the source object does not implement
            // IConnectionPointContainer. No connection point is found here; that waits for the
            // first add_ call.
            this.m_ConnectionPointContainer = ((System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)(sourceObject));
        }
        
        ///Releases the event sinks
        public void Dispose() {
// Runs Finalize's cleanup right away. SuppressFinalize then keeps the garbage collector from
// running it a second time on this object.
Finalize();
System.GC.SuppressFinalize(this);
        }
    }
    
    
    /// <summary>
    /// The Guid is the class identifier the runtime uses to create the COM object.
    /// ComSourceInterfaces names _IHttpInterceptorEvents as the event interface this class raises.
    /// </summary>
    [Guid("4A6861AD-9A9E-4A51-B37B-AE163B6B509B")]
    [ComSourceInterfaces("BrowserUtil._IHttpInterceptorEvents\0\0")]
    [ClassInterface(ClassInterfaceType.None)]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    [ComImport()]
    public class HttpInterceptorClass : IHttpInterceptor, HttpInterceptor, _IHttpInterceptorEvents_Event {
        
        /// <summary>
        /// InternalCall with an extern body means the runtime sends this call to the COM object.
        /// DispId 1 is its dispatch identifier on the interface.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(1)]
        
        public virtual extern void Start();
        
        /// <summary>
        /// Sent to the COM object the same way as Start, with dispatch identifier 2.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(2)]
        
        public virtual extern void Stop();
    }
}
