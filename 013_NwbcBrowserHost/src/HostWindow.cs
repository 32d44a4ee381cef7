using System;
using System.Drawing;
using System.Windows.Forms;
using com.sap.nw.nwbc.browser.external;

namespace NwbcBrowserHost
{
    /// <summary>
    /// The host's top-level window, which the client re-parents into its own window: borderless
    /// and out of sight until then. It passes to the client what the user does in it: tabbing out
    /// of the page, key gestures with Ctrl or Alt, the menu key, and input at all.
    /// </summary>
    class HostWindow : Form, IMessageFilter
    {
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_SYSCOMMAND = 0x0112;
        private const int WM_LBUTTONDOWN = 0x0201;
        private const int WM_RBUTTONDOWN = 0x0204;
        private const int SC_KEYMENU = 0xF100;

        private readonly Func<IRemoteBrowserEvents> _events;

        public HostWindow(Func<IRemoteBrowserEvents> events)
        {
            _events = events;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Location = new Point(-32000, -32000);
            Application.AddMessageFilter(this);
        }

        /// <summary>
        /// Reached when the page lets a Tab go (past its last or first element); the client may take
        /// the focus, else it stays in the page.
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            if ((keyData & ~Keys.Shift) == Keys.Tab && (_events()?.OnTabOut((keyData & Keys.Shift) == 0) ?? false))
            {
                return true;
            }
            return base.ProcessDialogKey(keyData);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if ((keyData & (Keys.Control | Keys.Alt)) != 0)
            {
                _events()?.OnKeyGesture(keyData & Keys.KeyCode, keyData & Keys.Modifiers);
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>The menu key (Alt alone, F10) goes to the client's menu.</summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_SYSCOMMAND && (m.WParam.ToInt32() & 0xFFF0) == SC_KEYMENU)
            {
                _events()?.OnMenuShortcut();
                return;
            }
            base.WndProc(ref m);
        }

        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg == WM_KEYDOWN || m.Msg == WM_LBUTTONDOWN || m.Msg == WM_RBUTTONDOWN)
            {
                _events()?.OnUserInteraction();
            }
            return false;
        }
    }
}
