using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Threading;
using com.sap.nw.nwbc.util;

namespace com.sap.nw.nwbc.browser.edge
{
    /// <summary>
    /// The host object nwbc_window_services of one document of an Edge control (the top document
    /// or a frame). The injected script reports user interaction, title and font size changes and
    /// close requests through it, hands over its script functions (<see cref="Update"/>) and asks
    /// for window proxies and for the services of nested frames.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class EdgeWindowServices : IDisposable
    {
        private EdgeBrowserCtrl _ctrl;
        private readonly bool _topLevel;
        private readonly List<EdgeWindowProxy> _windowProxies = new List<EdgeWindowProxy>();
        private string _url;
        private object _scriptExecutor;
        private object _messageDispatcher;

        public EdgeWindowServices(EdgeBrowserCtrl ctrl, bool topLevel)
        {
            _ctrl = ctrl;
            _topLevel = topLevel;
        }

        /// <summary>The document's script function (object, result wrapper, member, p1, p2, p3) that calls a member.</summary>
        [ComVisible(false)]
        public object MethodInvoker { get; private set; }

        /// <summary>The document's script function (object, result wrapper, property) that reads a property.</summary>
        [ComVisible(false)]
        public object GetPropertyInvoker { get; private set; }

        /// <summary>The services of the document's frames that cannot reach the host objects, by frame index.</summary>
        [ComVisible(false)]
        public Dictionary<int, EdgeWindowServices> NestedWindowServices { get; } = new Dictionary<int, EdgeWindowServices>();

        /// <summary>window.close of the top document; true when the control handles it.</summary>
        public bool OnWindowClosingRequested()
        {
            return _topLevel && _ctrl != null && _ctrl.RequestWindowClose();
        }

        /// <summary>The user used mouse, wheel, scroll or keys; "none" only probes the object.</summary>
        public void OnUserInteraction(string kind)
        {
            if (kind != "none")
                _ctrl?.NotifyUserInteraction(kind);
        }

        public void OnDocumentTitleChanged(string title)
        {
            if (_topLevel)
                _ctrl?.OnDocumentTitleChanged(this, title);
        }

        public void OnFontsizeChanged()
        {
            _ctrl?.ApplyFontSize();
        }

        public bool IsJouleWebClientWindow()
        {
            return _ctrl?.IsJouleWebClient ?? false;
        }

        /// <summary>The services of the document's frame number <paramref name="frameIndex"/>, made on first use.</summary>
        public EdgeWindowServices GetNestedWindowService(int frameIndex)
        {
            if (!NestedWindowServices.TryGetValue(frameIndex, out EdgeWindowServices services))
                NestedWindowServices[frameIndex] = services = new EdgeWindowServices(_ctrl, false);
            return services;
        }

        /// <summary>
        /// Takes the document's location and script functions after each load: the evaluator, the
        /// member and property invokers and the message dispatcher; the window proxies of the
        /// document get them too.
        /// </summary>
        public void Update(string url, object scriptExecutor, object methodInvoker, object getPropertyInvoker, object messageDispatcher)
        {
            _url = url;
            _scriptExecutor = scriptExecutor;
            MethodInvoker = methodInvoker;
            GetPropertyInvoker = getPropertyInvoker;
            _messageDispatcher = messageDispatcher;
            foreach (EdgeWindowProxy proxy in _windowProxies)
                SetDocument(proxy);
        }

        /// <summary>A window.open of a page that must not share this window's session.</summary>
        public void OpenIsolatedWindow(string url, string features)
        {
            _ctrl?.OpenIsolatedWindow(url, features);
        }

        /// <summary>
        /// The window.open result when the window went to a control of another engine or to an
        /// existing named window: the proxy of that window, linked with a new proxy of this
        /// document. A new window is navigated after this call has returned. Null when no window
        /// is pending.
        /// </summary>
        public object GetPendingWindowProxy()
        {
            if (_ctrl == null)
                return null;
            ICrossBrowserSupport crossBrowserCtrl = _ctrl.GetPendingCrossBrowserCtrl(out string name, out string url, out IWindowProxy existingWindowProxy);
            if (crossBrowserCtrl == null)
                return null;

            IWindowProxy proxy = CreateWindowProxy();
            if (existingWindowProxy != null)
            {
                IWindowProxy clone = crossBrowserCtrl.CopyWindowProxy(existingWindowProxy);
                clone.Peer = proxy;
                proxy.Peer = clone;
                // window.open with no address only finds the named window
                if (url.IsSet() && url != "about:blank")
                    clone.Location.href = url;
                return clone;
            }

            crossBrowserCtrl.OpenerProxy = proxy;
            IWindowProxy newProxy = crossBrowserCtrl.CreateWindowProxy();
            if (name.IsSet())
                newProxy.name = name;
            newProxy.Peer = proxy;
            proxy.Peer = newProxy;
            Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() => crossBrowserCtrl.Navigate(url)));
            return newProxy;
        }

        /// <summary>A new proxy of this document.</summary>
        [ComVisible(false)]
        public IWindowProxy CreateWindowProxy()
        {
            EdgeWindowProxy proxy = new EdgeWindowProxy(_ctrl, _topLevel);
            SetDocument(proxy);
            _windowProxies.Add(proxy);
            return proxy;
        }

        /// <summary>
        /// For a proxy of this document: the proxy itself while it has no peer, else a copy. Null
        /// for other proxies.
        /// </summary>
        [ComVisible(false)]
        public IWindowProxy CopyWindowProxy(IWindowProxy existingProxy)
        {
            EdgeWindowProxy proxy = existingProxy as EdgeWindowProxy;
            if (proxy == null || !_windowProxies.Contains(proxy))
                return null;
            if (proxy.Peer == null)
                return proxy;
            IWindowProxy copy = CreateWindowProxy();
            copy.name = proxy.name;
            return copy;
        }

        [ComVisible(false)]
        public void Dispose()
        {
            foreach (EdgeWindowProxy proxy in _windowProxies)
                proxy.Dispose();
            _windowProxies.Clear();
            foreach (EdgeWindowServices services in NestedWindowServices.Values)
                services.Dispose();
            NestedWindowServices.Clear();
            MethodInvoker = null;
            GetPropertyInvoker = null;
            _scriptExecutor = null;
            _messageDispatcher = null;
            _ctrl = null;
        }

        private void SetDocument(EdgeWindowProxy proxy)
        {
            proxy.Location.Update(_url);
            proxy.ScriptExecutor = _scriptExecutor;
            proxy.MessageDispatcher = _messageDispatcher;
        }
    }

    /// <summary>
    /// A document of an Edge control as the script of another window sees it (window.open
    /// result, opener, message source).
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class EdgeWindowProxy : WindowProxy
    {
        private EdgeBrowserCtrl _ctrl;
        private readonly bool _topLevel;

        public EdgeWindowProxy(EdgeBrowserCtrl ctrl, bool topLevel) : base(ctrl)
        {
            _ctrl = ctrl;
            _topLevel = topLevel;
        }

        /// <summary>
        /// The control navigates a top document; a frame sets its location through its script
        /// executor. Either after this call has returned.
        /// </summary>
        protected override void Navigate(string url)
        {
            EdgeBrowserCtrl ctrl = _ctrl;
            object scriptExecutor = ScriptExecutor;
            if (ctrl == null)
                return;
            if (_topLevel)
                Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() => ctrl.Navigate(url)));
            else if (scriptExecutor != null)
                Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() => ctrl.InvokeJsObjectMethodAsync(scriptExecutor, null, new object[] { "location.href = " + JsonSerializer.Serialize(url), new AsyncJavascriptResponse() })));
        }

        /// <summary>
        /// postMessage to the document: its message dispatcher gets the message, the target origin
        /// and the peer proxy as source, after this call has returned.
        /// </summary>
        public void dispatchMessage(string message, string targetOrigin)
        {
            EdgeBrowserCtrl ctrl = _ctrl;
            object dispatcher = MessageDispatcher;
            IWindowProxy source = Peer;
            if (ctrl == null || dispatcher == null)
                return;
            Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() => ctrl.InvokeJsObjectMethodAsync(dispatcher, null, new object[] { message, targetOrigin, source })));
        }

        [ComVisible(false)]
        public override void Dispose()
        {
            _ctrl = null;
            base.Dispose();
        }
    }

    /// <summary>
    /// The result of a script call that the script reports later (handed to the script as
    /// resultWrapper).
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class AsyncJavascriptResponse
    {
        private readonly TaskCompletionSource<IJavascriptResponse> _result = new TaskCompletionSource<IJavascriptResponse>();

        /// <summary>The script's answer; later answers are ignored.</summary>
        public void SetResult(bool success, object result)
        {
            _result.TrySetResult(new JavascriptResponse(success, result));
        }

        /// <summary>Completes when the script has answered.</summary>
        [ComVisible(false)]
        public Task<IJavascriptResponse> GetResult()
        {
            return _result.Task;
        }
    }
}
