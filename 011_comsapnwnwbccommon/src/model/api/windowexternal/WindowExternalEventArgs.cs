using System;
using com.sap.nw.nwbc.browser;

namespace com.sap.nw.nwbc.model.api.windowexternal
{
    /// <summary>A page script is about to open a window (window.open).</summary>
    public interface IWindowOpeningEventArgs
    {
        /// <summary>Name of the new window.</summary>
        string WindowId { get; }

        string OpenerWindowId { get; }

        string Features { get; }

        object OpenerProxy { get; }
    }

    /// <summary>A page script resizes its popup window.</summary>
    public interface IPopupResizeEventArgs
    {
        int Width { get; }

        int Height { get; }
    }

    /// <summary>A page script posts a message to another window.</summary>
    public interface IMessagePostedEventArgs
    {
        object Message { get; }

        string TargetOrigin { get; }

        string TargetWindowId { get; }

        /// <summary>Location of the posting page.</summary>
        string Origin { get; }

        string SourceWindowId { get; }
    }

    /// <summary>A page registers the object that receives the messages posted to its window.</summary>
    public interface IMessageReceiverRegisteredEventArgs
    {
        object Receiver { get; }

        string WindowId { get; }

        string CurrentLocation { get; }
    }

    /// <summary>A page hands over its location, script executor and message dispatcher.</summary>
    public interface IWindowProxiesUpdateEventArgs
    {
        string ClientWindowId { get; }

        object ClientLocation { get; }

        object ScriptExecutor { get; }

        object MessageDispatcher { get; }
    }

    /// <summary>
    /// A document's script is ready. The handlers may set the script that is then run in the
    /// document's scope.
    /// </summary>
    public interface IScriptObjectAvailableEventArgs : IWebResourceEventArgs
    {
        /// <summary>The engine's document mode (e.g. 11); 0 when the engine has none.</summary>
        int DocumentMode { get; }

        string ScriptToExecuteInScope { get; set; }
    }

    /// <summary>
    /// A page script asks for the proxy of a named window (getWindowProxy). A handler sets
    /// <see cref="WindowProxy"/>, which the script gets back.
    /// </summary>
    public interface IWindowProxyRequestedEventArgs
    {
        string WindowName { get; }

        string ClientWindowId { get; }

        object ClientLocation { get; }

        object ClientScriptExecutor { get; }

        object ClientMessageDispatcher { get; }

        IWindowProxy WindowProxy { get; set; }
    }

    internal class ScriptObjectAvailableEventArgs : EventArgs, IScriptObjectAvailableEventArgs
    {
        public string Url { get; set; }
        public bool TopLevel { get; set; }
        public string FrameId { get; set; }
        public int DocumentMode { get; set; }
        public string ScriptToExecuteInScope { get; set; }
    }

    internal class WindowProxyRequestedEventArgs : EventArgs, IWindowProxyRequestedEventArgs
    {
        public string WindowName { get; set; }
        public string ClientWindowId { get; set; }
        public object ClientLocation { get; set; }
        public object ClientScriptExecutor { get; set; }
        public object ClientMessageDispatcher { get; set; }
        public IWindowProxy WindowProxy { get; set; }
    }

    internal class WindowOpeningEventArgs : EventArgs, IWindowOpeningEventArgs
    {
        public string WindowId { get; set; }
        public string OpenerWindowId { get; set; }
        public string Features { get; set; }
        public object OpenerProxy { get; set; }
    }

    internal class PopupResizeEventArgs : EventArgs, IPopupResizeEventArgs
    {
        public int Width { get; set; }
        public int Height { get; set; }
    }

    internal class MessagePostedEventArgs : EventArgs, IMessagePostedEventArgs
    {
        public object Message { get; set; }
        public string TargetOrigin { get; set; }
        public string TargetWindowId { get; set; }
        public string Origin { get; set; }
        public string SourceWindowId { get; set; }
    }

    internal class MessageReceiverRegisteredEventArgs : EventArgs, IMessageReceiverRegisteredEventArgs
    {
        public object Receiver { get; set; }
        public string WindowId { get; set; }
        public string CurrentLocation { get; set; }
    }

    internal class WindowProxiesUpdateEventArgs : EventArgs, IWindowProxiesUpdateEventArgs
    {
        public string ClientWindowId { get; set; }
        public object ClientLocation { get; set; }
        public object ScriptExecutor { get; set; }
        public object MessageDispatcher { get; set; }
    }
}
