using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using com.sap.nw.nwbc.browser;
using com.sap.nw.nwbc.extension_api.datacontext;
using com.sap.nw.nwbc.model.runtime;

namespace com.sap.nw.nwbc.model.api.windowexternal
{
    /// <summary>
    /// Base of the window.external objects of pages: the script APIs the subclasses hand out, the
    /// page's data context, its dirty state, and the calls of the scripts that the browser controls
    /// inject, which are passed on as events.
    /// </summary>
    [ComVisible(true)]
    public abstract class WindowExternalAbstract : IWindowExternal, IDisposable
    {
        private static volatile bool _unusable;

        /// <summary>The page's data context, set by <see cref="SetDataContext"/>.</summary>
        [ComVisible(false)]
        protected IDataContext _dataContext;

        private object _openerProxy;

        protected WindowExternalAbstract()
        {
        }

        /// <summary>False once the page may no longer use the APIs of this object.</summary>
        [ComVisible(false)]
        protected bool Enabled { get; set; }

        [ComVisible(false)]
        public bool IsEnabled()
        {
            return Enabled;
        }

        /// <summary>
        /// Set when no window.external may be used any more (e.g. while the client shuts down);
        /// every API check then fails.
        /// </summary>
        [ComVisible(false)]
        public static bool Unusable
        {
            get { return _unusable; }
            set { _unusable = value; }
        }

        /// <summary>
        /// Throws when window.external is no longer usable (<see cref="Unusable"/>).
        /// </summary>
        [ComVisible(false)]
        public static void IF_UNUSABLE_THROW_EXCEPTION()
        {
            if (_unusable)
                throw new InvalidOperationException("window.external is not usable any more");
        }

        [ComVisible(false)]
        public abstract Session Session { get; }

        [ComVisible(false)]
        public abstract void Dispose();

        public abstract IShellApi getShellApiOnce();

        [ComVisible(false)]
        public abstract IShellApi getPrivateShellApi();

        public abstract IEpcmApi getPrivateEpcm();

        public abstract IJsConsole console { get; }

        public abstract IDataContext DataContext { get; }

        public abstract IEpcmApi epcm { get; }

        public abstract ILShapeApi lsapi { get; }

        public abstract IInternalApi Intapi { get; }

        /// <summary>
        /// Sets the data context the page reads through <see cref="DataContext"/>.
        /// </summary>
        [ComVisible(false)]
        public void SetDataContext(IDataContext context)
        {
            _dataContext = context;
        }

        /// <summary>The page's own lsapi, which keeps its dirty state even when the page may no longer reach it.</summary>
        protected virtual ILShapeApi OwnLShapeApi => lsapi;

        /// <summary>
        /// True when the page has marked its work as unsaved through its lsapi.
        /// </summary>
        [ComVisible(false)]
        public Task<bool> IsDirty()
        {
            ILShapeApi api = OwnLShapeApi;
            return Task.FromResult(api != null && api.isDirty());
        }

        #region Calls of the injected scripts

        public event EventHandler<IScriptObjectAvailableEventArgs> ScriptObjectAvailable;

        public event EventHandler<IWindowOpeningEventArgs> WindowOpening;

        public event EventHandler<IPopupResizeEventArgs> PopupResize;

        public event EventHandler<IMessagePostedEventArgs> MessagePosted;

        public event EventHandler<IMessageReceiverRegisteredEventArgs> MessageReceiverRegistered;

        public event EventHandler<IWindowProxiesUpdateEventArgs> WindowProxiesUpdate;

        public event EventHandler<IWindowProxyRequestedEventArgs> WindowProxyRequested;

        [ComVisible(false)]
        public void SetOpenerProxy(object openerProxy)
        {
            _openerProxy = openerProxy;
        }

        /// <summary>The proxy of the window that opened this page, or null.</summary>
        public object OpenerProxy
        {
            get { return _openerProxy; }
        }

        /// <summary>
        /// The script of a document is ready: raises <see cref="ScriptObjectAvailable"/> and returns
        /// the script the handlers want run in the document's scope (null for none). The third
        /// argument is the engine's document mode, or a name for an engine without one ("edge").
        /// </summary>
        public string scriptReady(string href, bool isTop, object documentMode)
        {
            DocumentMode = documentMode;
            int mode;
            int.TryParse(Convert.ToString(documentMode), out mode);
            var args = new ScriptObjectAvailableEventArgs { Url = href, TopLevel = isTop, DocumentMode = mode };
            ScriptObjectAvailable?.Invoke(this, args);
            return args.ScriptToExecuteInScope;
        }

        /// <summary>The document mode the page's engine last told <see cref="scriptReady"/>; null before.</summary>
        internal object DocumentMode { get; private set; }

        /// <summary>
        /// A window of the page asks for the proxy of the named window, handing over its own
        /// location, script executor and message dispatcher; returns the proxy a handler set, or
        /// null.
        /// </summary>
        public IWindowProxy getWindowProxy(string windowName, string windowId, object href, object scriptExecutor, object messageDispatcher)
        {
            var args = new WindowProxyRequestedEventArgs
            {
                WindowName = windowName,
                ClientWindowId = windowId,
                ClientLocation = href,
                ClientScriptExecutor = scriptExecutor,
                ClientMessageDispatcher = messageDispatcher,
            };
            WindowProxyRequested?.Invoke(this, args);
            return args.WindowProxy;
        }

        /// <summary>
        /// A window of the page is about to open the named window.
        /// </summary>
        public void windowOpening(string windowName, string windowId, string features, object windowProxy)
        {
            WindowOpening?.Invoke(this, new WindowOpeningEventArgs
            {
                WindowId = windowName,
                OpenerWindowId = windowId,
                Features = features,
                OpenerProxy = windowProxy,
            });
        }

        /// <summary>
        /// The page resizes its popup window.
        /// </summary>
        public void resizeNwbcPopup(int width, int height)
        {
            PopupResize?.Invoke(this, new PopupResizeEventArgs { Width = width, Height = height });
        }

        /// <summary>
        /// A window of the page posts a message to the window targetWindowId.
        /// </summary>
        public void postMessage(object message, string targetOrigin, string targetWindowId, string href, string windowId)
        {
            MessagePosted?.Invoke(this, new MessagePostedEventArgs
            {
                Message = message,
                TargetOrigin = targetOrigin,
                TargetWindowId = targetWindowId,
                Origin = href,
                SourceWindowId = windowId,
            });
        }

        /// <summary>
        /// A window of the page registers the receiver of the messages posted to it.
        /// </summary>
        public void registerMessageReceiver(object receiver, string windowId, string href)
        {
            MessageReceiverRegistered?.Invoke(this, new MessageReceiverRegisteredEventArgs
            {
                Receiver = receiver,
                WindowId = windowId,
                CurrentLocation = href,
            });
        }

        /// <summary>
        /// A window of the page hands over its location and the functions that run script in it and
        /// dispatch messages to it.
        /// </summary>
        public void UpdateWindowProxies(string windowId, object href, object scriptExecutor, object messageDispatcher)
        {
            WindowProxiesUpdate?.Invoke(this, new WindowProxiesUpdateEventArgs
            {
                ClientWindowId = windowId,
                ClientLocation = href,
                ScriptExecutor = scriptExecutor,
                MessageDispatcher = messageDispatcher,
            });
        }

        #endregion

        /// <summary>
        /// Calls the page's script function of this name with the text as its one argument and
        /// returns its result; null without a session script handler.
        /// </summary>
        public object invokeCallBack(string callbackName, string argument)
        {
            ScriptHandler handler = Session?.ScriptHandler;
            if (handler == null)
                return null;
            string text = (argument ?? "").Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
            return handler.Evaluate(callbackName + "('" + text + "')");
        }
    }
}
