using System;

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
