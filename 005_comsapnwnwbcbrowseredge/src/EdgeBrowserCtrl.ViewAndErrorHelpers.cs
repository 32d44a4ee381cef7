using System.Drawing;
using com.sap.nw.nwbc.util.win32;
using Microsoft.Web.WebView2.Core;

namespace com.sap.nw.nwbc.browser.edge
{
    /// <summary>
    /// The zoom option, the view bounds and the web error mapping that the other parts of the class use.
    /// </summary>
    public partial class EdgeBrowserCtrl
    {
        /// <summary>The option to reset the zoom when the page is reloaded completely.</summary>
        private bool getRestoreFontsize()
        {
            return __restoreFontsize;
        }

        /// <summary>
        /// Fits the engine's view to the host control, or hides it while the control is hidden.
        /// </summary>
        private void UpdateBounds()
        {
            if (_edgeControl == null || _disposed || _crashed)
                return;
            _edgeControl.Bounds = new Rectangle(0, 0, _hostControl.Width, _hostControl.Height);
            _edgeControl.IsVisible = !_hidden;
            _edgeControl.NotifyParentWindowPositionChanged();
        }

        /// <summary>
        /// The engine's web errors as the client's error reports know them.
        /// </summary>
        private static class WebError
        {
            /// <summary>The WinInet error code that stands for <paramref name="status"/>.</summary>
            internal static Native.InetErrorCodes RestoreOriginal(CoreWebView2WebErrorStatus status)
            {
                return ConvertToInetErrorCode(status);
            }
        }
    }
}
