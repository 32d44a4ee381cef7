/*
 * AxHost creates the ActiveX control from the class id of NativeBrowserClass. AttachInterfaces
 * then casts it to INativeBrowser, and CreateSink connects an AxNativeBrowserEventMulticaster to
 * its INativeBrowserEvents connection point. Each engine callback reaches the multicaster, which
 * packs the arguments into an event class, raises the matching event through the control's Raise
 * methods, and copies fields the handlers may have changed back into the ref parameters. Each
 * event has its own delegate and an argument class whose public fields carry the engine's
 * parameter names.
 */
using System;
using System.Windows.Forms;
using BrowserUtil;

namespace AxBrowserUtil
{
    /// <summary>
    /// Windows Forms host of the NativeBrowser ActiveX control (the Internet Explorer engine), in
    /// the shape the ActiveX importer gives: the control's members, whose calls need the created
    /// control, and its events, which the engine delivers through
    /// <see cref="AxNativeBrowserEventMulticaster"/>. Height is named CtlHeight beside
    /// Control.Height.
    /// </summary>
    public class AxNativeBrowser : AxHost
    {
        /// <summary>
        /// Null until AttachInterfaces succeeds. A failed cast leaves it null, so every member that
        /// goes through Ocx throws.
        /// </summary>
        private INativeBrowser ocx;
        /// <summary>
        /// Kept so the sink object stays referenced for as long as the engine may call it.
        /// </summary>
        private AxNativeBrowserEventMulticaster eventMulticaster;
        /// <summary>
        /// The connection made in CreateSink. DetachSink disconnects through it.
        /// </summary>
        private ConnectionPointCookie cookie;

        /// <summary>
        /// The class id string tells AxHost which COM class to create when the control is set up.
        /// </summary>
        public AxNativeBrowser() : base(typeof(NativeBrowserClass).GUID.ToString())
        {
        }

        /// <summary>
        /// One check for all members: with no attached control, reading or calling throws
        /// InvalidActiveXStateException instead of NullReferenceException.
        /// </summary>
        private INativeBrowser Ocx => ocx ?? throw new InvalidActiveXStateException();

        public virtual object Application => Ocx.Application;

        public virtual bool Busy => Ocx.Busy;

        public virtual object document => Ocx.document;

        public virtual string LocationURL => Ocx.LocationURL;

        /// <summary>
        /// The engine's number is cast without a range check, so an unknown number gives an unnamed
        /// enum value.
        /// </summary>
        public virtual WebBrowserReadyState ReadyState => (WebBrowserReadyState)Ocx.ReadyState;

        public virtual bool EnableElementEvents
        {
            get { return Ocx.EnableElementEvents; }
            set { Ocx.EnableElementEvents = value; }
        }

        public virtual bool IgnoreScriptErrors
        {
            get { return Ocx.IgnoreScriptErrors; }
            set { Ocx.IgnoreScriptErrors = value; }
        }

        public virtual bool RegisterAsBrowser
        {
            get { return Ocx.RegisterAsBrowser; }
            set { Ocx.RegisterAsBrowser = value; }
        }

        public virtual int CtlHeight
        {
            get { return Ocx.Height; }
            set { Ocx.Height = value; }
        }

        public virtual int OpticalZoom
        {
            get { return Ocx.OpticalZoom; }
            set { Ocx.OpticalZoom = value; }
        }

        public virtual void ExecScript(string script) => Ocx.ExecScript(script);

        /// <summary>
        /// Both values pass by reference, so whatever the engine writes into pvaOut is visible to
        /// the caller.
        /// </summary>
        public virtual void ExecWB(OLECMDID cmdID, OLECMDEXECOPT cmdexecopt, ref object pvaIn, ref object pvaOut) => Ocx.ExecWB(cmdID, cmdexecopt, ref pvaIn, ref pvaOut);

        public virtual string GetDocumentText() => Ocx.GetDocumentText();

        public virtual object GetScript() => Ocx.GetScript();

        public virtual void GoBack() => Ocx.GoBack();

        public virtual object InvokeScript(string name, object[] args) => Ocx.InvokeScript(name, args);

        /// <summary>
        /// All five values pass by reference, so changes the engine makes to them reach the
        /// caller's variables.
        /// </summary>
        public virtual void Navigate2(ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers) => Ocx.Navigate2(ref URL, ref Flags, ref TargetFrameName, ref PostData, ref Headers);

        /// <summary>
        /// Navigates the window itself, without flags, body or headers.
        /// </summary>
        public virtual void Navigate2(ref object URL)
        {
            // Each ref argument needs its own variable, so four null locals stand for the empty
            // flags, target frame, body and headers.
            object none = null, noFrame = null, noBody = null, noHeaders = null;
            Ocx.Navigate2(ref URL, ref none, ref noFrame, ref noBody, ref noHeaders);
        }

        public virtual void Refresh2(ref object Level) => Ocx.Refresh2(ref Level);

        public virtual void SetDocumentText(string text) => Ocx.SetDocumentText(text);

        public virtual void SetExternal(object external) => Ocx.SetExternal(external);

        public virtual void Stop() => Ocx.Stop();

        /// <summary>
        /// Events without data use EventHandler with EventArgs.Empty. The others carry an argument
        /// object whose fields handlers may change.
        /// </summary>
        public event INativeBrowserEvents_BeforeNavigate2EventHandler BeforeNavigate2;

        public event INativeBrowserEvents_CommandStateChangeEventHandler CommandStateChange;

        public event INativeBrowserEvents_DocumentCompleteEventHandler DocumentComplete;

        public event EventHandler DownloadBegin;

        public event EventHandler DownloadComplete;

        public event INativeBrowserEvents_FileDownloadEventHandler FileDownload;

        public event INativeBrowserEvents_NavigateComplete2EventHandler NavigateComplete2;

        public event INativeBrowserEvents_NavigateErrorEventHandler NavigateError;

        public event INativeBrowserEvents_NewWindow3EventHandler NewWindow3;

        public event INativeBrowserEvents_OnScriptErrorEventHandler OnScriptError;

        public event EventHandler OnUserNewWindow;

        public event EventHandler OnUserRefresh;

        public event EventHandler OnUserRefreshCompletely;

        public event EventHandler OnUserZoomChanged;

        public event INativeBrowserEvents_SetSecureLockIconEventHandler SetSecureLockIcon;

        public event INativeBrowserEvents_TitleChangeEventHandler TitleChange;

        public event INativeBrowserEvents_WindowClosingEventHandler WindowClosing;

        // Raised by the multicaster.
        internal void RaiseBeforeNavigate2(object sender, INativeBrowserEvents_BeforeNavigate2Event e) => BeforeNavigate2?.Invoke(sender, e);
        /// <summary>
        /// With no subscriber, nothing is invoked and the argument object keeps the engine's
        /// values, which the multicaster then returns unchanged.
        /// </summary>
        internal void RaiseCommandStateChange(object sender, INativeBrowserEvents_CommandStateChangeEvent e) => CommandStateChange?.Invoke(sender, e);
        internal void RaiseDocumentComplete(object sender, INativeBrowserEvents_DocumentCompleteEvent e) => DocumentComplete?.Invoke(sender, e);
        internal void RaiseDownloadBegin(object sender, EventArgs e) => DownloadBegin?.Invoke(sender, e);
        internal void RaiseDownloadComplete(object sender, EventArgs e) => DownloadComplete?.Invoke(sender, e);
        internal void RaiseFileDownload(object sender, INativeBrowserEvents_FileDownloadEvent e) => FileDownload?.Invoke(sender, e);
        internal void RaiseNavigateComplete2(object sender, INativeBrowserEvents_NavigateComplete2Event e) => NavigateComplete2?.Invoke(sender, e);
        internal void RaiseNavigateError(object sender, INativeBrowserEvents_NavigateErrorEvent e) => NavigateError?.Invoke(sender, e);
        internal void RaiseNewWindow3(object sender, INativeBrowserEvents_NewWindow3Event e) => NewWindow3?.Invoke(sender, e);
        internal void RaiseOnScriptError(object sender, INativeBrowserEvents_OnScriptErrorEvent e) => OnScriptError?.Invoke(sender, e);
        internal void RaiseOnUserNewWindow(object sender, EventArgs e) => OnUserNewWindow?.Invoke(sender, e);
        internal void RaiseOnUserRefresh(object sender, EventArgs e) => OnUserRefresh?.Invoke(sender, e);
        internal void RaiseOnUserRefreshCompletely(object sender, EventArgs e) => OnUserRefreshCompletely?.Invoke(sender, e);
        internal void RaiseOnUserZoomChanged(object sender, EventArgs e) => OnUserZoomChanged?.Invoke(sender, e);
        internal void RaiseSetSecureLockIcon(object sender, INativeBrowserEvents_SetSecureLockIconEvent e) => SetSecureLockIcon?.Invoke(sender, e);
        internal void RaiseTitleChange(object sender, INativeBrowserEvents_TitleChangeEvent e) => TitleChange?.Invoke(sender, e);
        internal void RaiseWindowClosing(object sender, INativeBrowserEvents_WindowClosingEvent e) => WindowClosing?.Invoke(sender, e);

        /// <summary>
        /// The ocx set by AttachInterfaces is the event source here. If it is null, or the
        /// connection fails, the exception is swallowed and the control keeps working without any
        /// events.
        /// </summary>
        protected override void CreateSink()
        {
            try
            {
                eventMulticaster = new AxNativeBrowserEventMulticaster(this);
                cookie = new ConnectionPointCookie(ocx, eventMulticaster, typeof(INativeBrowserEvents));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// If CreateSink failed, cookie is null and the resulting exception is swallowed like any
        /// other disconnect failure.
        /// </summary>
        protected override void DetachSink()
        {
            try
            {
                cookie.Disconnect();
            }
            catch (Exception)
            {
            }
        }

        protected override void AttachInterfaces()
        {
            try
            {
                // GetOcx returns the created ActiveX object. If it does not implement
                // INativeBrowser, the exception is swallowed and ocx stays null.
                ocx = (INativeBrowser)GetOcx();
            }
            catch (Exception)
            {
            }
        }
    }

    public delegate void INativeBrowserEvents_BeforeNavigate2EventHandler(object sender, INativeBrowserEvents_BeforeNavigate2Event e);

    /// <summary>
    /// Public fields rather than properties let handlers write cancel or uRL directly for the
    /// multicaster to read back. pDisp is the only value not returned to the engine.
    /// </summary>
    public class INativeBrowserEvents_BeforeNavigate2Event
    {
        public object pDisp;
        public object uRL;
        public object flags;
        public object targetFrameName;
        public object postData;
        public object headers;
        public bool cancel;

        public INativeBrowserEvents_BeforeNavigate2Event(object pDisp, object uRL, object flags, object targetFrameName, object postData, object headers, bool cancel)
        {
            this.pDisp = pDisp;
            this.uRL = uRL;
            this.flags = flags;
            this.targetFrameName = targetFrameName;
            this.postData = postData;
            this.headers = headers;
            this.cancel = cancel;
        }
    }

    public delegate void INativeBrowserEvents_CommandStateChangeEventHandler(object sender, INativeBrowserEvents_CommandStateChangeEvent e);

    /// <summary>
    /// Report only: nothing in this argument goes back to the engine.
    /// </summary>
    public class INativeBrowserEvents_CommandStateChangeEvent
    {
        public int command;
        public bool enable;

        public INativeBrowserEvents_CommandStateChangeEvent(int command, bool enable)
        {
            this.command = command;
            this.enable = enable;
        }
    }

    public delegate void INativeBrowserEvents_DocumentCompleteEventHandler(object sender, INativeBrowserEvents_DocumentCompleteEvent e);

    /// <summary>
    /// uRL is the only field handed back to the engine.
    /// </summary>
    public class INativeBrowserEvents_DocumentCompleteEvent
    {
        public object pDisp;
        public object uRL;

        public INativeBrowserEvents_DocumentCompleteEvent(object pDisp, object uRL)
        {
            this.pDisp = pDisp;
            this.uRL = uRL;
        }
    }

    public delegate void INativeBrowserEvents_FileDownloadEventHandler(object sender, INativeBrowserEvents_FileDownloadEvent e);

    /// <summary>
    /// A handler that sets cancel to true makes the engine receive true through its ref parameter.
    /// </summary>
    public class INativeBrowserEvents_FileDownloadEvent
    {
        public bool activeDocument;
        public bool cancel;

        public INativeBrowserEvents_FileDownloadEvent(bool activeDocument, bool cancel)
        {
            this.activeDocument = activeDocument;
            this.cancel = cancel;
        }
    }

    public delegate void INativeBrowserEvents_NavigateComplete2EventHandler(object sender, INativeBrowserEvents_NavigateComplete2Event e);

    /// <summary>
    /// As for DocumentComplete, uRL is the only field copied back.
    /// </summary>
    public class INativeBrowserEvents_NavigateComplete2Event
    {
        public object pDisp;
        public object uRL;

        public INativeBrowserEvents_NavigateComplete2Event(object pDisp, object uRL)
        {
            this.pDisp = pDisp;
            this.uRL = uRL;
        }
    }

    public delegate void INativeBrowserEvents_NavigateErrorEventHandler(object sender, INativeBrowserEvents_NavigateErrorEvent e);

    /// <summary>
    /// Every field except pDisp flows back to the engine, including statusCode and cancel.
    /// </summary>
    public class INativeBrowserEvents_NavigateErrorEvent
    {
        public object pDisp;
        public object uRL;
        public object frame;
        public object statusCode;
        public bool cancel;

        public INativeBrowserEvents_NavigateErrorEvent(object pDisp, object uRL, object frame, object statusCode, bool cancel)
        {
            this.pDisp = pDisp;
            this.uRL = uRL;
            this.frame = frame;
            this.statusCode = statusCode;
            this.cancel = cancel;
        }
    }

    public delegate void INativeBrowserEvents_NewWindow3EventHandler(object sender, INativeBrowserEvents_NewWindow3Event e);

    /// <summary>
    /// Only ppDisp and cancel are returned. dwFlags and both address strings are input only.
    /// </summary>
    public class INativeBrowserEvents_NewWindow3Event
    {
        public object ppDisp;
        public bool cancel;
        public uint dwFlags;
        public string bstrUrlContext;
        public string bstrUrl;

        public INativeBrowserEvents_NewWindow3Event(object ppDisp, bool cancel, uint dwFlags, string bstrUrlContext, string bstrUrl)
        {
            this.ppDisp = ppDisp;
            this.cancel = cancel;
            this.dwFlags = dwFlags;
            this.bstrUrlContext = bstrUrlContext;
            this.bstrUrl = bstrUrl;
        }
    }

    public delegate void INativeBrowserEvents_OnScriptErrorEventHandler(object sender, INativeBrowserEvents_OnScriptErrorEvent e);

    /// <summary>
    /// The array is passed on as it arrived, and no field is copied back.
    /// </summary>
    public class INativeBrowserEvents_OnScriptErrorEvent
    {
        public object[] pVal;

        public INativeBrowserEvents_OnScriptErrorEvent(object[] pVal)
        {
            this.pVal = pVal;
        }
    }

    public delegate void INativeBrowserEvents_SetSecureLockIconEventHandler(object sender, INativeBrowserEvents_SetSecureLockIconEvent e);

    /// <summary>
    /// Report only: secureLockIcon is not returned.
    /// </summary>
    public class INativeBrowserEvents_SetSecureLockIconEvent
    {
        public int secureLockIcon;

        public INativeBrowserEvents_SetSecureLockIconEvent(int secureLockIcon)
        {
            this.secureLockIcon = secureLockIcon;
        }
    }

    public delegate void INativeBrowserEvents_TitleChangeEventHandler(object sender, INativeBrowserEvents_TitleChangeEvent e);

    /// <summary>
    /// Report only: the new title text is not returned.
    /// </summary>
    public class INativeBrowserEvents_TitleChangeEvent
    {
        public string text;

        public INativeBrowserEvents_TitleChangeEvent(string text)
        {
            this.text = text;
        }
    }

    public delegate void INativeBrowserEvents_WindowClosingEventHandler(object sender, INativeBrowserEvents_WindowClosingEvent e);

    /// <summary>
    /// cancel is returned to the engine, and isChildWindow is input only.
    /// </summary>
    public class INativeBrowserEvents_WindowClosingEvent
    {
        public bool isChildWindow;
        public bool cancel;

        public INativeBrowserEvents_WindowClosingEvent(bool isChildWindow, bool cancel)
        {
            this.isChildWindow = isChildWindow;
            this.cancel = cancel;
        }
    }

    /// <summary>
    /// The event sink the engine calls; it raises the matching event of the control and hands the
    /// values the handlers set (cancel, ppDisp, …) back to the engine.
    /// </summary>
    public class AxNativeBrowserEventMulticaster : INativeBrowserEvents
    {
        /// <summary>
        /// Each raised event gets this control as its sender, not the multicaster.
        /// </summary>
        private readonly AxNativeBrowser parent;

        public AxNativeBrowserEventMulticaster(AxNativeBrowser parent)
        {
            this.parent = parent;
        }

        /// <summary>
        /// Builds the argument from the incoming values, raises the event, then copies every ref
        /// field back. Example: a handler that sets cancel to true makes the engine receive true,
        /// while untouched fields return unchanged.
        /// </summary>
        public virtual void BeforeNavigate2(object pDisp, ref object uRL, ref object flags, ref object targetFrameName, ref object postData, ref object headers, ref bool cancel)
        {
            var e = new INativeBrowserEvents_BeforeNavigate2Event(pDisp, uRL, flags, targetFrameName, postData, headers, cancel);
            parent.RaiseBeforeNavigate2(parent, e);
            uRL = e.uRL;
            flags = e.flags;
            targetFrameName = e.targetFrameName;
            postData = e.postData;
            headers = e.headers;
            cancel = e.cancel;
        }

        /// <summary>
        /// Raises the event only; there is no ref parameter to update.
        /// </summary>
        public virtual void CommandStateChange(int command, bool enable)
        {
            var e = new INativeBrowserEvents_CommandStateChangeEvent(command, enable);
            parent.RaiseCommandStateChange(parent, e);
        }

        /// <summary>
        /// Copies uRL back after the handlers ran.
        /// </summary>
        public virtual void DocumentComplete(object pDisp, ref object uRL)
        {
            var e = new INativeBrowserEvents_DocumentCompleteEvent(pDisp, uRL);
            parent.RaiseDocumentComplete(parent, e);
            uRL = e.uRL;
        }

        public virtual void DownloadBegin() => parent.RaiseDownloadBegin(parent, EventArgs.Empty);

        public virtual void DownloadComplete() => parent.RaiseDownloadComplete(parent, EventArgs.Empty);

        /// <summary>
        /// Raises the event, then hands cancel back to the engine.
        /// </summary>
        public virtual void FileDownload(bool activeDocument, ref bool cancel)
        {
            var e = new INativeBrowserEvents_FileDownloadEvent(activeDocument, cancel);
            parent.RaiseFileDownload(parent, e);
            cancel = e.cancel;
        }

        /// <summary>
        /// Copies uRL back after the handlers ran.
        /// </summary>
        public virtual void NavigateComplete2(object pDisp, ref object uRL)
        {
            var e = new INativeBrowserEvents_NavigateComplete2Event(pDisp, uRL);
            parent.RaiseNavigateComplete2(parent, e);
            uRL = e.uRL;
        }

        /// <summary>
        /// Copies uRL, frame, statusCode and cancel back. pDisp is passed by value and cannot be
        /// returned.
        /// </summary>
        public virtual void NavigateError(object pDisp, ref object uRL, ref object frame, ref object statusCode, ref bool cancel)
        {
            var e = new INativeBrowserEvents_NavigateErrorEvent(pDisp, uRL, frame, statusCode, cancel);
            parent.RaiseNavigateError(parent, e);
            uRL = e.uRL;
            frame = e.frame;
            statusCode = e.statusCode;
            cancel = e.cancel;
        }

        /// <summary>
        /// A handler may set ppDisp to the object that should receive the new window, or set
        /// cancel. Both are written back.
        /// </summary>
        public virtual void NewWindow3(ref object ppDisp, ref bool cancel, uint dwFlags, string bstrUrlContext, string bstrUrl)
        {
            var e = new INativeBrowserEvents_NewWindow3Event(ppDisp, cancel, dwFlags, bstrUrlContext, bstrUrl);
            parent.RaiseNewWindow3(parent, e);
            ppDisp = e.ppDisp;
            cancel = e.cancel;
        }

        /// <summary>
        /// Raises the event only; nothing is written back.
        /// </summary>
        public virtual void OnScriptError(object[] pVal)
        {
            var e = new INativeBrowserEvents_OnScriptErrorEvent(pVal);
            parent.RaiseOnScriptError(parent, e);
        }

        public virtual void OnUserNewWindow() => parent.RaiseOnUserNewWindow(parent, EventArgs.Empty);

        public virtual void OnUserRefresh() => parent.RaiseOnUserRefresh(parent, EventArgs.Empty);

        public virtual void OnUserRefreshCompletely() => parent.RaiseOnUserRefreshCompletely(parent, EventArgs.Empty);

        public virtual void OnUserZoomChanged() => parent.RaiseOnUserZoomChanged(parent, EventArgs.Empty);

        /// <summary>
        /// Raises the event only; nothing is written back.
        /// </summary>
        public virtual void SetSecureLockIcon(int secureLockIcon)
        {
            var e = new INativeBrowserEvents_SetSecureLockIconEvent(secureLockIcon);
            parent.RaiseSetSecureLockIcon(parent, e);
        }

        /// <summary>
        /// Raises the event only; nothing is written back.
        /// </summary>
        public virtual void TitleChange(string text)
        {
            var e = new INativeBrowserEvents_TitleChangeEvent(text);
            parent.RaiseTitleChange(parent, e);
        }

        /// <summary>
        /// Raises the event, then hands cancel back, so a handler can stop the window from closing.
        /// </summary>
        public virtual void WindowClosing(bool isChildWindow, ref bool cancel)
        {
            var e = new INativeBrowserEvents_WindowClosingEvent(isChildWindow, cancel);
            parent.RaiseWindowClosing(parent, e);
            cancel = e.cancel;
        }
    }
}
