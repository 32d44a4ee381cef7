using System;
using System.Runtime.InteropServices;

namespace com.sap.nw.nwbc.browser
{
    /// <summary>
    /// A window of another control as page script sees it (window.open result, opener): its
    /// name, location and the script functions that run script in it and dispatch messages to it.
    /// Handed to page script, hence the lower-case script names.
    /// </summary>
    public interface IWindowProxy : IDisposable
    {
        string name { get; set; }

        /// <summary>The proxy of the other side, linked both ways.</summary>
        IWindowProxy Peer { get; set; }

        /// <summary>The control that shows the window.</summary>
        ICrossBrowserSupport Ctrl { get; }

        Location Location { get; }

        object ScriptExecutor { get; set; }

        object MessageDispatcher { get; set; }
    }

    /// <summary>
    /// The location of a proxied window; script reads and writes href.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class Location
    {
        public string href { get; set; }

        /// <summary>Takes the page's location.href.</summary>
        public void Update(object clientLocation)
        {
            href = clientLocation as string;
        }
    }
}
