/*
 * Helper types nested in the Edge browser control, plus two methods that wait for the control to
 * be created. A download item subscribes once to a WebView2 download operation. It turns each
 * state, byte-count and end-time change into a non-final progress call on the parent control, and
 * a background poll forges a final call if the target file appears while no progress update has
 * arrived. A screen capture holds the captured image bytes and their timing, and a borderless
 * top-most form shows status text near the parent's lower left corner. A wrapper maps a script
 * dialog event onto the shared dialog interface and completes its deferral when the dialog closes.
 */
using System.Linq;
using System.Windows.Forms;
using System.ComponentModel;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using System.Runtime.Remoting.Messaging;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;
using com.sap.nw.nwbc.util.cookiestore;
using System.Web.Script.Serialization;
using com.sap.nw.nwbc.util;
using static com.sap.nw.nwbc.util.win32.Native;

namespace com.sap.nw.nwbc.browser.edge
{
    public partial class EdgeBrowserCtrl : SapBrowser, ICookieProvider, IRemoteInputGestureTransmitter, 
        IScreenCaptureProvider, ICrossBrowserSupport, IWebBrowserCtrl, IControlWrapper, INotifyPropertyChanged,
        ISearchUiHandler, IWebResponseCapturer, 
        IDownloadItemHandler, ISaveDialogRequester, IVisibilityRequester,
        IImageIconProvider, IPermissionRequester, IJavascriptDialogRequester, ISupportsExtensions, IHistoryAccess
    {
        #region Download progress updates

        /// <summary>
        /// Links one WebView2 download to its parent control. After Dispose, Parent is null, so
        /// neither the event handlers nor the poll's callback reach the control any more.
        /// </summary>
        public class EdgeBrowserDownloadItem : BrowserDownloadItem
        {
            private CoreWebView2DownloadOperation _operation;
            private bool _disposed;

            public bool CloseWindowAfterDownload { get; set; } = false;

            /// <summary>
            /// The poll started in Operation reads any change of this value from the one it had at
            /// assignment as proof that progress arrived, and then stops.
            /// </summary>
            public DateTime LastProgressUpdate { get; set; }

            public bool OpenDirectly { get; set; }

            internal EdgeBrowserCtrl Parent { get; set; }

            internal CoreWebView2Deferral Deferral { get; set; }

            internal CoreWebView2DownloadOperation Operation
            {
                get => _operation;
                set
                {
                    // Only the first assignment is taken. A later one is logged and ignored, so
                    // handlers are never attached twice.
                    if (_operation == null)
                    {
                        _operation = value;
                        _operation.StateChanged += _operation_StateChanged;
                        _operation.BytesReceivedChanged += _operation_BytesReceivedChanged;
                        _operation.EstimatedEndTimeChanged += _operation_EstimatedEndTimeChanged;

                        // The two-minute limit counts from initStamp, not from now, so the poll
                        // only runs when LastProgressUpdate holds a recent time before Operation
                        // is assigned. Example: set one second before assignment, the first check
                        // comes about 3 s later, then one per second until about 120 s after
                        // initStamp.
                        DateTime initStamp = LastProgressUpdate;
                        Task.Delay(2000).ContinueWith(async previous =>
                        {
                            while (LastProgressUpdate == initStamp && DateTime.Now - initStamp < TimeSpan.FromMinutes(2))
                            {
                                // Check if file exists, in that case we assume the download completed
                                try
                                {
                                    // An exception from the file check is logged, and the loop
                                    // waits a second and tries again.
                                    var fileInfo = new FileInfo(FullPath);
                                    if (fileInfo.Exists)
                                    {
                                        Log<Ambits.Browser>.Verbose($"Download of '{FullPath}' finished without progress events. Forging 'completed' progress event to finish processing.");
                                        
                                        // The poll runs on a thread-pool continuation, so the call
                                        // is posted through __dispatcher when it is set. true
                                        // marks the call as final, unlike the false passed by the
                                        // three event handlers.
                                        __dispatcher?.BeginInvoke((Action)(() => Parent?.OnDownloadProgress(this, true)));
                                        break;
                                    }
                                }
                                catch (System.Exception e)
                                {
                                    Log<Ambits.Browser>.Verbose($"Exception while checking status of download file '{FullPath}': {e.Message}");
                                }

                                await Task.Delay(1000);
                            }
                        });
                    }
                    else
                    {
                        Log<Ambits.Browser>.Error("DownloadOperation already assigned to EdgeBrowserDownloadItem");
                    }
                }
            }

            /// <summary>
            /// Each of the three handlers forwards a non-final update to the parent. _disposed
            /// stops forwarding for events that arrive after Dispose.
            /// </summary>
            private void _operation_EstimatedEndTimeChanged(object sender, object e)
            {
                if (! _disposed)
                {
                    Parent?.OnDownloadProgress(this, false);
                }
            }

            private void _operation_BytesReceivedChanged(object sender, object e)
            {
                if (! _disposed)
                {
                    Parent?.OnDownloadProgress(this, false);
                }
            }

            private void _operation_StateChanged(object sender, object e)
            {
                if (! _disposed)
                {
                    Parent?.OnDownloadProgress(this, false);
                }
            }

            /// <summary>
            /// _disposed is set first, then the three handlers are detached and the references are
            /// dropped. A second call does nothing more because _operation is already null.
            /// Deferral is only released, and Complete is not called on it.
            /// </summary>
            internal void Dispose()
            {
                _disposed = true;
                if (_operation != null)
                {
                    _operation.StateChanged -= _operation_StateChanged;
                    _operation.BytesReceivedChanged -= _operation_BytesReceivedChanged;
                    _operation.EstimatedEndTimeChanged -= _operation_EstimatedEndTimeChanged;
                }
                _operation = null;
                Deferral = null;
                Parent = null;
            }
        }
        #endregion

        #region ScreenCapture

        /// <summary>
        /// Holds one capture of the given width and height. Finished becomes true as soon as either
        /// Failed or Completed is set.
        /// </summary>
        internal class ScreenCapture
        {
            private bool _outDated = false;
            private bool _completed = false;

            internal DateTime Started { get; private set; }
            internal DateTime Ended { get; set; }
            internal readonly MemoryStream ImageData = new MemoryStream();
            internal bool Failed { get; set; } = false;


            /// <summary>
            /// The stream is rewound so every call decodes from the first byte. Image.FromStream
            /// needs its stream to stay open while the image is in use, which Dispose ends. An
            /// empty stream makes it throw ArgumentException.
            /// </summary>
            internal Image GetImage()
            {
                if (ImageData != null)
                {
                    if (ImageData.Position > 0)
                    {
                        ImageData.Position = 0;
                    }

                    return Image.FromStream(ImageData);
                }
                return null;
            }

            internal bool Completed
            {
                get => _completed;
                set
                {
                    _completed = value;
                    // Only a true value logs the elapsed time. Example: set 1.5 seconds after
                    // construction, it logs 1.5.
                    if (value)
                    {
                        Log<Ambits.Browser>.Verbose("Screen captured in " + (DateTime.Now - Started).TotalSeconds + " seconds");
                    }
                }
            }

            internal bool Finished => Failed || Completed;

            internal bool IsOutdated => _outDated;
            internal int Width { get; private set; }
            internal int Height { get; private set; }

            internal ScreenCapture(int width, int height)
            {
                Started = DateTime.Now;
                Width = width;
                Height = height;
            }

            /// <summary>
            /// Being outdated can only be set. Nothing in this class clears it again.
            /// </summary>
            internal void SetOutdated()
            {
                _outDated = true;
            }

            /// <summary>
            /// Images returned earlier by GetImage rest on this stream and must not be used after
            /// this call.
            /// </summary>
            internal void Dispose()
            {
                ImageData.Dispose();
            }
        }
        #endregion
        /// <summary>
        /// Shows one line of status text without taking focus. When there is no text or Hidden is
        /// true, the window shrinks to zero size and is hidden.
        /// </summary>
        internal class StatusTooltip : Form
        {
            private Label _label;

            private Control _parent;

            private bool _hidden;

            public StatusTooltip(Control parent)
            {
                _parent = parent;

                FormBorderStyle = FormBorderStyle.None;
                TopMost = true;
                ShowInTaskbar = false;
                Controls.Add(_label = new Label());
                _label.Dock = DockStyle.Fill;
                _label.Font = new System.Drawing.Font("Microsoft Sans Serif", 10);
                _label.BorderStyle = BorderStyle.FixedSingle;

                // Show followed by Hide creates the window handle at once and leaves the form
                // invisible, so later ShowWindow calls on Handle have a window to act on.
                Show();
                Hide();
            }

            internal bool Hidden
            {
                get => _hidden;
                set
                {
                    _hidden = value;
                    Log<Ambits.Browser>.Verbose("Statusbar tooltip hidden: ", _hidden);
                    // Hiding clears Message, whose setter then hides the window. Un-hiding does
                    // not bring the old text back, so a new Message must be set.
                    if (_hidden)
                    {
                        Message = "";
                    }
                }
            }
            internal string Message
            {
                get => _label.Text;
                set
                {
                    // Text starting with res.nwbc.exe is replaced by empty text, which hides the
                    // tooltip.
                    if (value.IsSet() && value.StartsWith("res.nwbc.exe"))
                    {
                        _label.Text = "";
                    }
                    else
                    {
                        _label.Text = value;
                    }
                    
                    var show = _label.Text.IsSet() && !_hidden;
                    // The 4 extra pixels make room for the single border. Example: a label
                    // preferring 120 by 16 gives a 124 by 20 window.
                    Width = show ? _label.PreferredWidth + 4 : 0;
                    Height = show ? _label.PreferredHeight + 4 : 0;
                    _label.BorderStyle = show ? BorderStyle.FixedSingle : BorderStyle.None;

                    Log<Ambits.Browser>.Verbose("Set statusbar tooltip to '" + _label.Text + "', new width=" + Width + ", new height=" + Height);
                    if (show)
                    {
                        // SW_SHOWNOACTIVATE shows the window without taking focus from the
                        // browser. The returned flag, which tells whether the window was visible
                        // before, is not used.
                        bool showWindow = ShowWindow(Handle, SHOWWINDOW.SW_SHOWNOACTIVATE);
                        Log<Ambits.Browser>.Verbose($"Showing statusbar tooltip ");
                    }
                    else
                    {
                        bool showWindow = ShowWindow(Handle, SHOWWINDOW.SW_HIDE);
                        Log<Ambits.Browser>.Verbose($"Hiding statusbar tooltip ");
                    }
                    // Runs after resizing because the top edge depends on the new Height.
                    UpdatePosition();
                }
            }

            internal void UpdatePosition()
            {
                try
                {
                    // The bottom edge sits 5 pixels above the parent's Bottom, and the left edge 5
                    // pixels right of its Left. Example: Bottom 600 and Height 20 give y 575
                    // before the screen conversion. A disposed parent leaves the location
                    // unchanged.
                    Location = _parent.PointToScreen(new Point(_parent.Left + 5, _parent.Bottom - 5 - Height));
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// The WebView2 deferral is taken in the constructor, so the page's script waits until
        /// OnClosed completes it.
        /// </summary>
        private class EdgeJavascriptDialogEventArgs : IJavascriptDialogEventArgs
        {
            private CoreWebView2ScriptDialogOpeningEventArgs _wrappedArgs;
            private CoreWebView2Deferral _deferral;
            private EdgeBrowserCtrl _browser;

            public EdgeJavascriptDialogEventArgs(EdgeBrowserCtrl browser, CoreWebView2ScriptDialogOpeningEventArgs wrappedArgs)
            {
                _wrappedArgs = wrappedArgs;
                _deferral = _wrappedArgs.GetDeferral();
                _browser = browser;
            }

            public string Message { get => _wrappedArgs.Message; }
            public string Uri { get => _wrappedArgs.Uri; }
            public string DefaultText { get => _wrappedArgs.DefaultText; }
            public string ResultText { get => _wrappedArgs.ResultText; set => _wrappedArgs.ResultText = value; }
            public JavascriptDialogKind DialogKind
            {
                // Every kind not listed, Alert included, maps to Alert.
                get => _wrappedArgs.Kind switch
                {
                    CoreWebView2ScriptDialogKind.Beforeunload => JavascriptDialogKind.BeforeUnload,
                    CoreWebView2ScriptDialogKind.Confirm => JavascriptDialogKind.Confirm,
                    CoreWebView2ScriptDialogKind.Prompt => JavascriptDialogKind.Prompt,
                    _ => JavascriptDialogKind.Alert
                };
            }

            public void OnClosed(bool accepted)
            {
                // Accept answers the dialog with OK, using ResultText for a prompt. A declined
                // before-unload dialog during a pending leave clears _leaving and reports false to
                // _completedCallback. The deferral is completed in every branch, and last.
                if (accepted)
                {
                    _wrappedArgs.Accept();
                }
                else if(DialogKind == JavascriptDialogKind.BeforeUnload)
                {
                    if (_browser._leaving)
                    {
                        _browser._leaving = false;
                        _browser._completedCallback?.Invoke(false);    
                    }
                }
                
                _deferral.Complete();
            }
        }

        /// <summary>
        /// Pairs a page address with the kind of permission it asked for.
        /// </summary>
        private struct PermissionRequest
        {
            internal string Uri;
            internal CoreWebView2PermissionKind Kind;

            internal PermissionRequest(string uri, CoreWebView2PermissionKind kind)
            {
                Uri = uri;
                Kind = kind;
            }
        }

        #region Task wrappers
        /// <summary>
        /// Navigate back once the browser control has been created
        /// </summary>
#pragma warning disable VSTHRD100 // Async void parameters do not work in .net 4.5
        public async void GoBackAsync()
#pragma warning restore VSTHRD100 // Async void parameters do not work in .net 4.5
        {
            using (new Footprint<Ambits.Browser>())
            {
                // A call made before the WebView2 control exists is carried out once creation
                // finishes. If no core exists by then, nothing happens.
                await _creatingEdgeControl;
                _edgeControl?.CoreWebView2?.GoBack();
            }
        }
        #endregion

        #region Help methods
        /// <summary>
        /// Safe focussing the web browser. Exceptions while moving the focus are logged.
        /// </summary>
#pragma warning disable VSTHRD100 // Async void methods private, calling from STA - safe
        private async void MoveFocus()
#pragma warning restore VSTHRD100 // Async void methods
        {
            // Only the focus move sits inside the try. The awaited creation task does not.
            await _creatingEdgeControl;
            try
            {
                // The first call moves focus with reason Next, and every later one with
                // Programmatic. The flag is cleared before the move, so even a throwing move uses
                // Next only once.
                if (_initialFocus)
                {
                    _initialFocus = false;
                    _edgeControl?.MoveFocus(CoreWebView2MoveFocusReason.Next);
                }
                else
                {
                    _edgeControl?.MoveFocus(CoreWebView2MoveFocusReason.Programmatic);
                }
            }
            catch (System.Exception e)
            {
                Log<Ambits.Browser>.LogException(e, "Move focus into Webview2");
            }
        }
        #endregion
    }
}
