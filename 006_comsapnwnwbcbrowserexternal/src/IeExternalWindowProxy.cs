using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace com.sap.nw.nwbc.browser.external
{
    /// <summary>
    /// A window (the top window or a frame) of an ExternalWebBrowserCtrl as the script of its peer
    /// window sees it: setting location.href navigates the window, and dispatchMessage hands a
    /// message to the message dispatcher the window's injected script handed over.
    /// </summary>
    public class IeExternalWindowProxy : WindowProxy
    {
        private readonly ExternalWebBrowserCtrl _ctrl;

        public IeExternalWindowProxy(ExternalWebBrowserCtrl ctrl, string clientWindowId)
            : base(ctrl)
        {
            _ctrl = ctrl;
            ClientWindowId = clientWindowId;
        }

        /// <summary>The window's script id: "RootWindowN", or "RootWindowN_frame_K" for a frame.</summary>
        [ComVisible(false)]
        public string ClientWindowId { get; }

        [ComVisible(false)]
        public bool IsToplevel { get; set; }

        /// <summary>The location as page script reads it (proxy.location.href).</summary>
        public object location
        {
            get { return Location; }
        }

        /// <summary>
        /// A proxy of the same window without the peer, so that a second peer can be linked to it.
        /// </summary>
        [ComVisible(false)]
        public IWindowProxy Clone()
        {
            var clone = new IeExternalWindowProxy(_ctrl, ClientWindowId)
            {
                IsToplevel = IsToplevel,
                name = name,
                ScriptExecutor = ScriptExecutor,
                MessageDispatcher = MessageDispatcher,
            };
            clone.Location.Update(Location.href);
            return clone;
        }

        /// <summary>
        /// Called by the peer's script (postMessage on this proxy): unless
        /// <paramref name="targetOrigin"/> is "*" or starts this window's location, the message is
        /// dropped, as the injected message receiver does; otherwise the window's dispatcher
        /// (nwbcDispatchMessage(message, origin, source)) gets it with the peer's origin and the peer
        /// as the source to answer to.
        /// </summary>
        public void dispatchMessage(string jsonMessage, string targetOrigin)
        {
            if (MessageDispatcher == null || (targetOrigin != "*" && !(Location.href ?? "").StartsWith(targetOrigin ?? "")))
            {
                return;
            }
            string origin = null;
            Uri peerLocation;
            if (Uri.TryCreate(Peer?.Location?.href, UriKind.Absolute, out peerLocation))
            {
                origin = peerLocation.GetLeftPart(UriPartial.Authority);
            }
            Call(MessageDispatcher, jsonMessage, origin, Peer);
        }

        /// <summary>
        /// The top window is navigated by its control; a frame runs the assignment to its location
        /// through the script executor it handed over.
        /// </summary>
        protected override void Navigate(string url)
        {
            if (IsToplevel)
            {
                _ctrl.Navigate(url);
            }
            else if (ScriptExecutor != null)
            {
                Call(ScriptExecutor, "location.href = '" + url.Replace("\\", "\\\\").Replace("'", "\\'") + "';", new ScriptResult());
            }
        }

        /// <summary>Calls a script function (its default member) with the arguments.</summary>
        private static object Call(object scriptFunction, params object[] args)
        {
            return scriptFunction.GetType().InvokeMember("[DISPID=0]", BindingFlags.InvokeMethod, null, scriptFunction, args);
        }

        /// <summary>
        /// Takes the result that a window's script executor reports (resultWrapper.SetResult).
        /// </summary>
        [ComVisible(true)]
        public class ScriptResult
        {
            public bool Success { get; private set; }

            public object Result { get; private set; }

            public void SetResult(bool success, object result)
            {
                Success = success;
                Result = result;
            }
        }
    }
}
