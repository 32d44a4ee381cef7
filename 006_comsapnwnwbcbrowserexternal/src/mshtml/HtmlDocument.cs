using System.Runtime.InteropServices;

namespace mshtml
{
    /// <summary>
    /// The engine's HTML document in the host process (bound by moniker), through IDispatch by
    /// member name.
    /// </summary>
    [ComImport]
    [Guid("626FC520-A41E-11CF-A731-00A0C9082637")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLDocument
    {
        /// <summary>The document's script object (its window).</summary>
        object Script { get; }
    }
}
