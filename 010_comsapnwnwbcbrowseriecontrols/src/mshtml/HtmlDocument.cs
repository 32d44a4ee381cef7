using System.Runtime.InteropServices;

namespace mshtml
{
    /// <summary>
    /// The engine's HTML document (the members the browser control reads), bound through IDispatch
    /// by member name.
    /// </summary>
    [ComImport]
    [Guid("332C4425-26CB-11D0-B483-00C04FD90119")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLDocument2
    {
        IHTMLElement body { get; }

        /// <summary>"loading", "interactive" or "complete".</summary>
        string readyState { get; }
    }

    /// <summary>
    /// An element of the engine's HTML document.
    /// </summary>
    [ComImport]
    [Guid("3050F1FF-98B5-11CF-BB82-00AA00BDCE0B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLElement
    {
    }

    /// <summary>
    /// Layout members of an element of the engine's HTML document.
    /// </summary>
    [ComImport]
    [Guid("3050F434-98B5-11CF-BB82-00AA00BDCE0B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLElement2
    {
        int scrollHeight { get; }

        int scrollWidth { get; }
    }
}
