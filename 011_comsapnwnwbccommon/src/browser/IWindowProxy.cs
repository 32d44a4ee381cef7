using System;
using System.Collections.Generic;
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
    /// Base of the window proxies of the controls; it keeps the list of the live proxies, which
    /// named window.open targets are looked up in.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public abstract class WindowProxy : IWindowProxy
    {
        private static readonly List<IWindowProxy> _openWindowProxies = new List<IWindowProxy>();

        protected WindowProxy(ICrossBrowserSupport ctrl)
        {
            Ctrl = ctrl;
            Location = new Location(Navigate);
            lock (_openWindowProxies)
                _openWindowProxies.Add(this);
        }

        /// <summary>The proxies not yet disposed, oldest first.</summary>
        public static IEnumerable<IWindowProxy> OpenWindowProxies
        {
            get
            {
                lock (_openWindowProxies)
                    return _openWindowProxies.ToArray();
            }
        }

        public string name { get; set; }

        [ComVisible(false)]
        public IWindowProxy Peer { get; set; }

        [ComVisible(false)]
        public ICrossBrowserSupport Ctrl { get; private set; }

        /// <summary>Setting its href navigates the window (<see cref="Navigate"/>).</summary>
        public Location Location { get; }

        [ComVisible(false)]
        public object ScriptExecutor { get; set; }

        [ComVisible(false)]
        public object MessageDispatcher { get; set; }

        /// <summary>Loads <paramref name="url"/> in the window.</summary>
        protected abstract void Navigate(string url);

        /// <summary>
        /// Removes the proxy from the live ones and drops its links.
        /// </summary>
        [ComVisible(false)]
        public virtual void Dispose()
        {
            lock (_openWindowProxies)
                _openWindowProxies.Remove(this);
            Peer = null;
            Ctrl = null;
            ScriptExecutor = null;
            MessageDispatcher = null;
        }
    }

    /// <summary>
    /// The location of a proxied window; script reads and writes href.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class Location
    {
        private readonly Action<string> _navigate;
        private string _href;

        /// <summary>The location of a window that <paramref name="navigate"/> navigates.</summary>
        public Location(Action<string> navigate)
        {
            _navigate = navigate;
        }

        /// <summary>Setting it navigates the window.</summary>
        public string href
        {
            get { return _href; }
            set
            {
                _href = value;
                _navigate(value);
            }
        }

        /// <summary>Takes the page's location.href, without navigating.</summary>
        public void Update(object clientLocation)
        {
            _href = clientLocation as string;
        }
    }
}
