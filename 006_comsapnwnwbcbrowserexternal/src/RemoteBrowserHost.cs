using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace com.sap.nw.nwbc.browser.external
{
    /// <summary>
    /// Shows the top-level window of a host process (NwbcBrowserHost.exe) as a child window in the
    /// WPF tree. The window stays the host's: when this element goes, it is only hidden and let go,
    /// so that a pooled host can be shown again by another element.
    /// </summary>
    public class RemoteBrowserHost : HwndHost
    {
        private const int GWL_STYLE = -16;
        private const int WS_CHILD = 0x40000000;
        private const int WS_CLIPSIBLINGS = 0x04000000;
        private const int WS_CLIPCHILDREN = 0x02000000;
        private const int SW_HIDE = 0;
        private const int SW_SHOW = 5;

        private readonly IntPtr _remoteWindow;
        private readonly bool _reused;
        private bool _focusFromRemote;

        /// <summary>
        /// <paramref name="reused"/> is true when an earlier element already hosted the window, which
        /// then has the style of a child window.
        /// </summary>
        public RemoteBrowserHost(int remoteMainWindowHandle, bool reused)
        {
            _remoteWindow = new IntPtr(remoteMainWindowHandle);
            _reused = reused;
            Focusable = true;
        }

        /// <summary>The user tabs into this element; true when the host took the focus.</summary>
        public event Func<TraversalRequest, bool> TabIn;

        /// <summary>WPF gave this element the keyboard focus; the host is to take it.</summary>
        public event Action SetFocus;

        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            if (!_reused)
            {
                SetWindowLong(_remoteWindow, GWL_STYLE, WS_CHILD | WS_CLIPSIBLINGS | WS_CLIPCHILDREN);
            }
            SetParent(_remoteWindow, hwndParent.Handle);
            ShowWindow(_remoteWindow, SW_SHOW);
            return new HandleRef(this, _remoteWindow);
        }

        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            ShowWindow(hwnd.Handle, SW_HIDE);
            SetParent(hwnd.Handle, IntPtr.Zero);
        }

        protected override bool TabIntoCore(TraversalRequest request)
        {
            return TabIn?.Invoke(request) ?? false;
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            if (!_focusFromRemote)
            {
                SetFocus?.Invoke();
            }
        }

        /// <summary>
        /// The host's window got the focus (e.g. by a click into it): WPF's keyboard focus moves to
        /// this element, without asking the host to take the focus again.
        /// </summary>
        public void OnFocusReceived()
        {
            _focusFromRemote = true;
            Keyboard.Focus(this);
            _focusFromRemote = false;
        }

        /// <summary>
        /// The host's window lost the focus to <paramref name="newOwner"/>. When that is the WPF
        /// window of this element, WPF would give its focus back to this element and so to the host;
        /// the keyboard focus is cleared instead, so that the WPF window keeps it.
        /// </summary>
        public void OnFocusLost(IntPtr newOwner)
        {
            if (IsKeyboardFocused && newOwner == (PresentationSource.FromVisual(this) as HwndSource)?.Handle)
            {
                Keyboard.ClearFocus();
            }
        }

        [DllImport("user32.dll")]
        private static extern IntPtr SetParent(IntPtr hwnd, IntPtr newParent);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hwnd, int index, int newLong);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hwnd, int cmdShow);
    }
}
