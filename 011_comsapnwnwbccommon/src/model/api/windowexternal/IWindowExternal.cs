using System;

namespace com.sap.nw.nwbc.model.api.windowexternal
{
    /// <summary>
    /// The window.external object a browser control hands to its pages. The control subscribes to
    /// the calls that the scripts it injects make on window.external.
    /// </summary>
    public interface IWindowExternal
    {
        /// <summary>
        /// A document's script is ready (window.external.scriptReady); handlers may hand back a
        /// script to run in the document's scope.
        /// </summary>
        event EventHandler<IScriptObjectAvailableEventArgs> ScriptObjectAvailable;

        event EventHandler<IWindowOpeningEventArgs> WindowOpening;

        event EventHandler<IPopupResizeEventArgs> PopupResize;

        event EventHandler<IMessagePostedEventArgs> MessagePosted;

        event EventHandler<IMessageReceiverRegisteredEventArgs> MessageReceiverRegistered;

        event EventHandler<IWindowProxiesUpdateEventArgs> WindowProxiesUpdate;

        event EventHandler<IWindowProxyRequestedEventArgs> WindowProxyRequested;

        /// <summary>
        /// The proxy of the window that opened the page, which scripts read as OpenerProxy.
        /// </summary>
        void SetOpenerProxy(object openerProxy);
    }
}
