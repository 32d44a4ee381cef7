using System;

namespace com.sap.nw.nwbc.model.api.windowexternal
{
    /// <summary>
    /// The window.external object a browser control hands to its pages. The control subscribes to
    /// the calls that the scripts it injects make on window.external.
    /// </summary>
    public interface IWindowExternal
    {
        event EventHandler<IWindowOpeningEventArgs> WindowOpening;

        event EventHandler<IPopupResizeEventArgs> PopupResize;

        event EventHandler<IMessagePostedEventArgs> MessagePosted;

        event EventHandler<IMessageReceiverRegisteredEventArgs> MessageReceiverRegistered;

        event EventHandler<IWindowProxiesUpdateEventArgs> WindowProxiesUpdate;

        /// <summary>
        /// The proxy of the window that opened the page, which scripts read as OpenerProxy.
        /// </summary>
        void SetOpenerProxy(object openerProxy);
    }
}
