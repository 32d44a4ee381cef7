/*
 * Handles the WebView2 side of the browser control: it tracks frames, captures responses, routes
 * keys, follows the navigation lifecycle and patches profile preferences. Frame creation stores
 * each frame in _frames and injects host objects for that frame, and frame destruction removes and
 * disposes them by the same FrameId. Response events flatten headers, copy bodies only when a
 * subscriber or HTTP tracing needs them, and raise events. Key events keep the _modifierKeys and
 * _f5Pressed state, which OnNavigationStarting later reads to turn an F5 reload into a UserRefresh
 * event. UpdateEdgeSettings rewrites the profile Preferences file as plain text, and
 * UnregisterEvents detaches these handlers from the control.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows.Input;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using com.sap.nw.nwbc.util.cookiestore;
using com.sap.nw.nwbc.model.dataobjects;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace.ambit;
using Microsoft.Web.WebView2.Core;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Text.Json;
using Feature = com.sap.nw.nwbc.model.dataobjects.Feature;
using Encoding = System.Text.Encoding;
using PointF = System.Drawing.PointF;
using Uri = System.Uri;
using Tracing = com.sap.nw.nwbc.util.trace.ambit.Ambits.Browser;
using Error = com.sap.nw.nwbc.util.trace.Error;
using Log = com.sap.nw.nwbc.util.trace.Log;
using TraceLevel = System.Diagnostics.TraceLevel;
using Size = System.Drawing.Size;
using System.Windows.Forms;
using System.Windows.Threading;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace com.sap.nw.nwbc.browser.edge
{
    // -------------------- Edge Browser class -----------------------------
    /// <summary>
    /// Edge browser driver
    /// </summary>
    public partial class EdgeBrowserCtrl : SapBrowser,
        ICookieProvider,
        IRemoteInputGestureTransmitter,
        IScreenCaptureProvider,
        ICrossBrowserSupport,
        ISearchUiHandler,
        IWebResponseCapturer,
        IDownloadItemHandler,
        ISaveDialogRequester,
        IVisibilityRequester,
        IImageIconProvider,
        IPermissionRequester,
        IJavascriptDialogRequester,
        ISupportsExtensions,
        IHistoryAccess
    {
        // ------------------------ Method Section ---------------------------------

        private string AvoidFilenameCollisions(string fullPath)
        {
            // Builds a path for fullPath that doesn't exist on disk yet. First a trailing "
            // (number)" suffix is stripped from the name, so 'report (2).pdf' restarts from the
            // base name. If 'report.pdf' exists, the loop then tries 'report (1).pdf', then
            // 'report (2).pdf', and returns the first missing one.
            var extension = Path.GetExtension(fullPath);
            var fileName = Path.GetFileNameWithoutExtension(fullPath);
            var directory = Path.GetDirectoryName(fullPath);

            int nn = fileName.LastIndexOf('(');
            int ne = fileName.LastIndexOf(')');

            // The suffix counts only when '(' comes after a space, at least one character sits
            // between the brackets and that text parses as an int, so 'a(1)' and 'a ()' keep their
            // full name. LastIndexOf is used for both brackets, so 'x (1) (3)' loses only ' (3)'.
            if (nn > 0 && ne > (nn + 1) && fileName[nn - 1] == ' ' && int.TryParse(fileName.Substring(nn + 1, ne - nn - 1), out int n))
            {
                fileName = fileName.Substring(0, nn - 1);
            }

            // The parsed number is not used; numbering always starts again at 1 and the loop
            // counts upward.
            n = 1;
            // The first candidate has no suffix, so an unused base name is returned unchanged.
            var result = directory + @"\" + fileName + extension;
            while (File.Exists(result))
            {
                result = directory + @"\" + fileName + " (" + n.ToString() + ")" + extension;
                ++n;
            }
            return result;
        }

        private void OnFrameDestroyed(object sender, object e)
        {
            // Undoes OnFrameCreated for the frame that raised the event: its _frames entry is
            // removed, and its window-services object is disposed and dropped, both keyed by the
            // same FrameId.
            CoreWebView2Frame frame = (CoreWebView2Frame)sender;
            if (frame != null)
            {
                var frameId = frame.FrameId;
                _frames.Remove(frameId);
                if (_frameWindowServices.ContainsKey(frameId))
                {
                    _frameWindowServices[frameId].Dispose();
                    _frameWindowServices.Remove(frameId);
                }
            }
        }

        private void OnFrameCreated(object sender, CoreWebView2FrameCreatedEventArgs e)
        {
            // Indexer assignment rather than Add, so a repeated FrameId replaces the earlier entry
            // instead of throwing.
            _frames[e.Frame.FrameId] = e.Frame;
            if (_external != null)
            {
                // _external is one object shared by all frames, and it is exposed to a frame's
                // script only if it is set when that frame is created. The '*' list allows the
                // object from any origin.
                e.Frame.AddHostObjectToScript("window_external", _external, new List<string> {"*"});
            }

            // Each frame gets its own EdgeWindowServices instance, built with false as the second
            // argument. It is kept in _frameWindowServices so that OnFrameDestroyed can dispose
            // it.
            _frameWindowServices[e.Frame.FrameId] = new EdgeWindowServices(this, false);
            e.Frame.AddHostObjectToScript("nwbc_window_services", _frameWindowServices[e.Frame.FrameId], new List<string> {"*"});
            // Subscribing to Destroyed here is what lets both per-frame dictionaries shrink again
            // when the frame goes away.
            e.Frame.Destroyed += OnFrameDestroyed;
        }

        private byte[] CopyStreamToByteArray(Stream stream)
        {
            // Returns the bytes from the stream's current position to its end as a new array, or
            // null for a null stream. Afterwards the source is rewound to position 0 so it can be
            // read again.
            if (stream != null)
            {
                var ms = new MemoryStream();
                stream.CopyTo(ms);
                stream.Seek(0, SeekOrigin.Begin);
                return ms.ToArray();
            }
            return null;
        }

        /// <summary>
        /// Runs for each response the control receives: it flattens headers, raises
        /// XmlWebResponseReceived for text/xml, raises WebResponseReceived, and writes a verbose
        /// trace when HTTP tracing is on. The method is async void, so the code after the body
        /// await runs later, and every exception is caught here rather than reaching the caller.
        /// </summary>
        private async void OnWebResponseReceived(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            try
            {
                var responseUri = e.Request.Uri;
                string responseHeaders = "";
                bool isXmlResponse = false;
                bool isTextResponse = false;
                // Each header becomes one 'Name: value' line, joined by '\n' with no trailing
                // newline; the same pass also classifies the content type.
                foreach (var kvp in e.Response.Headers)
                {
                    if (responseHeaders.IsSet())
                    {
                        responseHeaders += "\n";
                    }

                    responseHeaders += kvp.Key + ": " + kvp.Value;

                    // The header name is matched ignoring case. A value like 'Text/XML;
                    // charset=utf-8' counts as text and, with the parameters after ';' removed, as
                    // XML. 'application/xml' counts as neither.
                    if (kvp.Key.ToLowerInvariant().Equals("content-type"))
                    {
                        var value = kvp.Value.ToLowerInvariant();
                        if (value.StartsWith("text/"))
                        {
                            isTextResponse = true;

                            if (value.Split(';')[0].Trim().Equals("text/xml"))
                            {
                                isXmlResponse = true;
                            }
                        }
                    }
                }

                // The XML event is raised before any body is read and carries only the URI and
                // true.
                if (isXmlResponse)
                {
                    XmlWebResponseReceived?.Invoke(this, new WebResourceEventArgs(responseUri, true));
                }

                var requestHeaders = ToHeaderString(e.Request.Headers);
                var method = e.Request.Method;
                var statusCode = e.Response.StatusCode;
                var reasonPhrase = e.Response.ReasonPhrase;
                string requestPostbody = null;
                byte[] responseBody = null;

                // Bodies are copied only when something consumes them, either a
                // WebResponseReceived subscriber or the HTTP trace; otherwise both stay null.
                if (WebResponseReceived != null || IsHttpTraceEnabled)
                {
                    var postBodyBytes = CopyStreamToByteArray(e.Request.Content);

                    if (postBodyBytes != null && postBodyBytes.Length > 0)
                    {
                        try
                        {
                            // The request body is decoded as UTF-8 whatever charset it declares;
                            // any exception leaves requestPostbody null.
                            requestPostbody = Encoding.UTF8.GetString(postBodyBytes);
                        }
                        catch
                        {
                        }
                    }

                    try
                    {
                        // If reading the content fails, the exception is swallowed and the event
                        // below still fires, with a null body.
                        responseBody = CopyStreamToByteArray(await e.Response.GetContentAsync());
                    }
                    catch
                    {
                    }
                }

                // Raised whether or not the body copy succeeded; with no subscriber nothing is
                // raised.
                WebResponseReceived?.Invoke(this, new WebResponseReceivedEventArgs(responseUri, requestHeaders, method,
                    requestPostbody, statusCode, reasonPhrase, responseHeaders, responseBody));

                if (IsHttpTraceEnabled)
                {
                    using (new Footprint<Tracing>(null, ", Uri=", responseUri, ", Method=", method, ", Status Code=", statusCode, ", Reason Phrase=",
                        reasonPhrase))
                    {
                        var message = "\n---------------------Request Headers---------------------- \n" + requestHeaders;
                        if (requestPostbody.IsSet())
                        {
                            message = message + "\n------------------------POST Body------------------------- \n" + requestPostbody;
                        }

                        message = message + "\n---------------------Response Headers--------------------- \n" + responseHeaders;
                        if (isTextResponse)
                        {
                            if (responseBody?.Length > 0)
                            {
                                // The body is decoded as UTF-8 for the log whatever charset it
                                // declares, and an empty result adds no body section.
                                string bodyString = Encoding.UTF8.GetString(responseBody);
                                if (bodyString.IsSet())
                                {
                                    message = message + "\n----------------------Response Body----------------------- \n" + bodyString;
                                }
                            }
                        }

                        Log<Tracing>.Verbose(message);
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("0x800700E8"))
                {
                    // Pipe Error = 0x800700E8: Fires if we are stopping NWBC (i.e. X out, New Mode) before the browser has finished retrieving a response.
                    // We can safely ignore this.
                    Log<Tracing>.Verbose("Pipe is being closed. Ignoring exception.");
                }
                else
                {
                    // Any other failure is logged and swallowed, so later responses are still
                    // handled.
                    Log<Tracing>.LogException(ex, $"{nameof(OnWebResponseReceived)}");
                }
            }
        }

        /// <summary>
        /// Performs necessary cleanup work on _edge control
        /// </summary>
        private void UnregisterEvents()
        {
            using (new Footprint<Tracing>())
            {
                // Nothing is detached once the control has crashed or been disposed; in those
                // states all handlers are left as they are.
                if (!_crashed && !_disposed)
                {
                    try
                    {
                        // Handlers are removed only while CoreWebView2 exists. The control and
                        // _hostControl handlers below sit inside the same check, so without a core
                        // they stay attached as well.
                        if (_edgeControl?.CoreWebView2 != null)
                        {
                            _edgeControl.CoreWebView2.NavigationStarting -= OnNavigationStarting;
                            _edgeControl.CoreWebView2.FrameNavigationStarting -= OnFrameNavigationStarting;
                            _edgeControl.CoreWebView2.ContentLoading -= OnContentLoading;
                            _edgeControl.CoreWebView2.DocumentTitleChanged -= OnDocumentTitleChanged;
                            _edgeControl.CoreWebView2.NavigationCompleted -= OnNavigationComplete;
                            _edgeControl.CoreWebView2.NavigationCompleted -= OnNavigationCompleted;
                            _edgeControl.CoreWebView2.NewWindowRequested -= OnNewWindowRequested;
                            _edgeControl.CoreWebView2.ProcessFailed -= OnProcessFailed;
                            _edgeControl.CoreWebView2.WebMessageReceived -= OnWebMessageReceived;
                            _edgeControl.CoreWebView2.WebResourceRequested -= OnWebResourceRequested;
                            _edgeControl.CoreWebView2.WindowCloseRequested -= OnWindowCloseRequested;
                            _edgeControl.CoreWebView2.WebResourceResponseReceived -= OnWebResponseReceived;
                            _edgeControl.CoreWebView2.FrameCreated -= OnFrameCreated;
                            _edgeControl.CoreWebView2.DownloadStarting -= OnDownloadStarting;
                            _edgeControl.CoreWebView2.ClientCertificateRequested -= OnClientCertificateRequested;
                            _edgeControl.CoreWebView2.SourceChanged -= OnSourceChanged;
                            _edgeControl.CoreWebView2.DOMContentLoaded -= OnDOMContentLoaded;
                            _edgeControl.CoreWebView2.FaviconChanged -= OnFaviconChanged;
                            _edgeControl.CoreWebView2.PermissionRequested -= OnPermissionRequested;
                            _edgeControl.CoreWebView2.SaveAsUIShowing -= OnSaveAsUIShowing;
                            _edgeControl.CoreWebView2.ScriptDialogOpening -= OnScriptDialogOpening;
                            _edgeControl.CoreWebView2.HistoryChanged -= OnHistoryChanged;
                            _edgeControl.CoreWebView2.StatusBarTextChanged -= OnStatusBarTextChanged;
                            _edgeControl.CoreWebView2.ContextMenuRequested -= OnContextMenuRequested;
                            // These events belong to the WebView2 control itself rather than to
                            // CoreWebView2.
                            _edgeControl.AcceleratorKeyPressed -= OnAcceleratorKeyPressed;
                            _edgeControl.MoveFocusRequested -= OnMoveFocusRequested;
                            _edgeControl.ZoomFactorChanged -= OnZoomFactorChanged;
                            _edgeControl.LostFocus -= OnLostFocus;
                            _edgeControl.GotFocus -= OnGotFocus;

                            // _hostControl also had OnGotFocus attached, so it is removed here
                            // separately from the control's own GotFocus.
                            _hostControl.SizeChanged -= OnSizeChanged;
                            _hostControl.GotFocus -= OnGotFocus;
                            _hostControl.Paint -= OnPaint;
                        }
                    }
                    catch (System.InvalidOperationException)
                    {
                    }
                }
            }
        }

        private void OnAcceleratorKeyPressed(object sender, CoreWebView2AcceleratorKeyPressedEventArgs e)
        {
            // Virtual-key codes map directly onto WinForms Keys values, so the checks can use
            // named keys. _modifierKeys carries Alt and Control across calls: key-downs set the
            // bits, key-ups clear them, and other keys are judged against that state.
            var virtualKey = (Keys)e.VirtualKey;
            switch (e.KeyEventKind)
            {
                case CoreWebView2KeyEventKind.KeyUp:
                    {
                        if (virtualKey == Keys.Menu)
                        {
                            // Alt is cleared both here and in the SystemKeyUp branch below.
                            _modifierKeys &= ~ModifierKeys.Alt;
                        }

                        if (virtualKey == Keys.ControlKey || virtualKey == Keys.LControlKey || virtualKey == Keys.RControlKey)
                        {
                            _modifierKeys &= ~ModifierKeys.Control;
                        }

                        // Ends the F5 press recorded on key-down, so a later reload that F5 didn't
                        // start is not turned into a user refresh by OnNavigationStarting.
                        if (virtualKey == Keys.F5)
                        {
                            _f5Pressed = false;
                        }

                        // Ctrl+Alt+F11 is forwarded on key release; its key-down is suppressed
                        // further below, so without Shift it reaches RemoteInputGesture once, from
                        // here.
                        if (virtualKey == Keys.F11 && _modifierKeys.HasFlag(ModifierKeys.Control) && _modifierKeys.HasFlag(ModifierKeys.Alt))
                        {
                            var gesture = new KeyGesture(KeyInterop.KeyFromVirtualKey((int)virtualKey), _modifierKeys);
                            var args = new InputGestureEventArgs
                            {
                                InputGesture = gesture
                            };
                            RemoteInputGesture?.Invoke(this, args);
                            e.Handled = args.Handled;
                        }

                        break;
                    }
                case CoreWebView2KeyEventKind.SystemKeyUp:
                    {
                        // Releasing Alt or F10 as a system key raises MenuShortcut; only Alt also
                        // clears its modifier bit.
                        if (virtualKey == Keys.Menu || virtualKey == Keys.F10)
                        {
                            if (virtualKey == Keys.Menu)
                            {
                                _modifierKeys &= ~ModifierKeys.Alt;
                            }

                            this.MenuShortcut?.Invoke(this, new EventArgs());
                        }

                        break;
                    }
                case CoreWebView2KeyEventKind.KeyDown:
                case CoreWebView2KeyEventKind.SystemKeyDown:
                    {
                        // Modifier keys themselves only update state and are never forwarded; the
                        // Windows keys are ignored outright.
                        if (virtualKey == Keys.Menu)
                        {
                            _modifierKeys |= ModifierKeys.Alt;
                            return;
                        }

                        if (virtualKey == Keys.ControlKey ||
                            virtualKey == Keys.LControlKey ||
                            virtualKey == Keys.RControlKey)
                        {
                            _modifierKeys |= ModifierKeys.Control;
                            return;
                        }

                        if (virtualKey == Keys.LWin || virtualKey == Keys.RWin)
                        {
                            return;
                        }

                        // Only F1 to F24, or keys pressed while Alt or Control is held, are
                        // considered; plain typing produces no gesture. Shift is read live from
                        // the WPF Keyboard into a local copy, so it never stays set in
                        // _modifierKeys.
                        var isFncKey = (virtualKey >= Keys.F1 && virtualKey <= Keys.F24);
                        if (isFncKey || _modifierKeys != ModifierKeys.None)
                        {
                            var modifierKeys = _modifierKeys;
                            if (Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift) || Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift))
                            {
                                modifierKeys |= ModifierKeys.Shift;
                            }

                            // A bare F5 only sets _f5Pressed and leaves the key to the browser;
                            // OnNavigationStarting then turns the resulting reload into
                            // UserRefresh. Shift+F5 or Ctrl+F5 take the gesture path instead.
                            if (virtualKey == Keys.F5 && modifierKeys == ModifierKeys.None)
                            {
                                _f5Pressed = true;
                                return;
                            }

                            // Ctrl+F sets _searchPopupOpening and returns before any gesture is
                            // raised, leaving the key to the browser's own search.
                            if (virtualKey == Keys.F && modifierKeys == ModifierKeys.Control)
                            {
                                _searchPopupOpening = true;
                                return;
                            }

                            try
                            {
                                // KeyFromVirtualKey maps the code to a WPF Key, and KeyGesture
                                // throws NotSupportedException for combinations it rejects, which
                                // the catch below absorbs.
                                var gesture = new KeyGesture(KeyInterop.KeyFromVirtualKey((int)virtualKey), modifierKeys);

                                // Don't allow to bypass the Browser's search functionality
                                if (gesture.Key == System.Windows.Input.Key.F)
                                {
                                    if (gesture.Modifiers.Equals(ModifierKeys.Control))
                                    {
                                        return;
                                    }
                                }

                                // Don't allow CTRL + ALT + F11 unless it gets processed by NWBC.
                                // Otherwise we get back WM_APP_BIT applications launched when opening a second Fiori App in the same window. Browser Bug?
                                if (gesture.Key == System.Windows.Input.Key.F11 && gesture.Modifiers == (ModifierKeys.Control | ModifierKeys.Alt))
                                {
                                    return;
                                }

                                var args = new InputGestureEventArgs
                                {
                                    InputGesture = gesture
                                };
                                // Subscribers decide through args.Handled whether the browser
                                // still receives the key.
                                RemoteInputGesture?.Invoke(this, args);
                                e.Handled = args.Handled;

                                // Ctrl+0, from either the digit row or the numpad, resets
                                // OpticalZoom to 100 only if no subscriber handled it. The key is
                                // not marked handled, so it still reaches the page.
                                if (!args.Handled)
                                {
                                    // CTRL + 0 means RestoreOpticalZoom in BICS, in this case reset optical zoom to 100 percent
                                    if ((gesture.Key == System.Windows.Input.Key.D0 || gesture.Key == System.Windows.Input.Key.NumPad0))
                                    {
                                        if (gesture.Modifiers.Equals(ModifierKeys.Control))
                                        {
                                            this.OpticalZoom = 100;
                                        }
                                    }
                                }
                            }
                            catch (NotSupportedException)
                            {
                                // thrown if gesture not supported
                            }
                        }

                        break;
                    }
            }
        }

        private void OnContentLoading(object sender, CoreWebView2ContentLoadingEventArgs e)
        {
            using (new Footprint<Tracing>(null, ", NavigationId: ", e.NavigationId, ", IsErrorPage: ", e.IsErrorPage))
            {
                // Error pages don't set Busy; OnNavigationComplete clears it again.
                if (!e.IsErrorPage)
                {
                    this.Busy = true;
                }
            }
        }

        /// <summary>
        /// Edits the profile's Preferences JSON as plain text rather than parsing it. It removes
        /// any existing edge_quick_search object, inserts a new one holding show_mini_menu at the
        /// front, and sets always_open_pdf_externally. It then writes the file back, creating the
        /// profile folder if needed, and only logs read or write failures.
        /// </summary>
        private static void UpdateEdgeSettings(string userDataFolder)
        {
            using (new Footprint<Tracing>())
            {
                // The path is userDataFolder\EBWebView\WV2Profile_ followed by __profile, then
                // \Preferences; the save step below builds the same folder again.
                string settingsFilepath = Path.Combine(userDataFolder, "EBWebView\\WV2Profile_" + __profile + "\\Preferences");
                string settings = "";
                try
                {
                    // Load current preferences
                    if (File.Exists(settingsFilepath))
                    {
                        // A missing or unreadable file leaves settings empty, and the rest of the
                        // method then builds a minimal document from scratch.
                        using (StreamReader sr = new StreamReader(new FileStream(settingsFilepath, FileMode.Open)))
                        {
                            settings += sr.ReadToEnd();
                            sr.Close();
                        }
                    }
                    else
                    {
                        Log<Tracing>.Verbose($"Edge settings file '{settingsFilepath}' doesn't exist.");
                    }
                }
                catch (Exception ex)
                {
                    Log<Tracing>.LogException(ex, "Reading Edge preferences from file:" + settingsFilepath);
                }

                const string edgeQuickSearch = "\"edge_quick_search\":{";
                const string alwaysOpenPdfExternally = "\"always_open_pdf_externally\":";

                // Remove certain obsolete settings
                int edgeSettingsIdx = settings.IndexOf(edgeQuickSearch);
                // The removal runs from the key to the first '}' after it, plus one trailing
                // comma, so a block like '"edge_quick_search":{"show_mini_menu":true},' disappears
                // whole.
                if (edgeSettingsIdx > 0)
                {
                    int edgeSettingsIdxEnd = settings.IndexOf("}", edgeSettingsIdx);
                    if (edgeSettingsIdxEnd + 1 < settings.Length && settings[edgeSettingsIdxEnd + 1] == ',')
                        edgeSettingsIdxEnd++;
                    settings = settings.Substring(0, edgeSettingsIdx) + settings.Substring(edgeSettingsIdxEnd + 1);
                }

                // Specify mini menu for text selection in browser UA (default is enabled)
                // We need to disable mini-menu to avoid hard to process nested popup windows for iframes
                // And such menu could interferes with UI element popups if they are not defined yet during rendering on front-end
                string miniMenuSettings = "\"show_mini_menu\":" + (__showMiniMenuOnTextSelection ? "true" : "false");
                // IndexOf gives -1 when there is no '{', so adding 1 gives 0 and takes the else
                // branch. Otherwise the new object goes right after the first '{': '{"a":1}'
                // becomes '{"edge_quick_search":{"show_mini_menu":false},"a":1}' when the flag is
                // false.
                edgeSettingsIdx = settings.IndexOf("{") + 1;
                if (edgeSettingsIdx > 0)
                {
                    settings = settings.Substring(0, edgeSettingsIdx) + edgeQuickSearch + miniMenuSettings + "}," + settings.Substring(edgeSettingsIdx);
                }
                else
                {
                    settings = "{" + edgeQuickSearch + miniMenuSettings + "}}";
                }

                // PDF behavior can only be set through Edge settings
                int alwaysOpenPdfExternalIdx = settings.IndexOf(alwaysOpenPdfExternally);
                // An existing key keeps its place, and only its value up to the next ',' or '}' is
                // replaced: '"always_open_pdf_externally":true}' becomes '...:false}' when the
                // flag is false.
                if (alwaysOpenPdfExternalIdx > 0)
                {
                    int pdfEndIdx = settings.IndexOfAny(new[] { ',', '}' }, alwaysOpenPdfExternalIdx);
                    if (pdfEndIdx > alwaysOpenPdfExternalIdx)
                    {
                        settings = settings.Substring(0, alwaysOpenPdfExternalIdx) + alwaysOpenPdfExternally +
                            (__alwaysOpenPdfsExternally ? "true" : "false") + settings.Substring(pdfEndIdx);
                    }
                    else
                    {
                        Log<Tracing>.Warn(
                            "Could not write setting 'always_open_pdf_externally' to Edge preferences.\n Preferences format seems broken:\n" +
                            settings);
                    }
                }
                else
                {
                    // With no existing key, the setting is inserted as the first member of the
                    // plugins object, followed by a comma.
                    string peekPrefix = "\"plugins\":{";
                    int pdfBlockStartIdx = settings.IndexOf(peekPrefix);
                    if (pdfBlockStartIdx > 0)
                    {
                        settings = settings.Substring(0, pdfBlockStartIdx + peekPrefix.Length) + alwaysOpenPdfExternally +
                            (__alwaysOpenPdfsExternally ? "true" : "false") + "," + settings.Substring(pdfBlockStartIdx + peekPrefix.Length);
                    }
                    else if (settings.StartsWith("{"))
                    {
                        // Without a plugins object, a new one goes first in the root object.
                        // Starting from an empty file with both flags false, the result is
                        // '{"plugins":{"always_open_pdf_externally":false},"edge_quick_search":{"show_mini_menu":false}}'.
                        settings = "{" + peekPrefix + alwaysOpenPdfExternally +
                            (__alwaysOpenPdfsExternally ? "true" : "false") + "}," + settings.Substring(1);
                    }
                    else
                    {
                        Log<Tracing>.Warn(
                            "Could not write setting 'always_open_pdf_externally' to Edge preferences.\n Preferences format seems broken:\n" +
                            settings);
                    }
                }

                // Save renewed Preferences
                try
                {
                    var settingsFolder = Path.Combine(userDataFolder, "EBWebView\\WV2Profile_" + __profile);
                    if (!Directory.Exists(settingsFolder))
                    {
                        Directory.CreateDirectory(settingsFolder);
                    }

                    // Passing false for append replaces the file's whole contents with the patched
                    // text.
                    using (StreamWriter sw = new StreamWriter(settingsFilepath, false))
                    {
                        sw.Write(settings);
                        sw.Flush();
                        sw.Close();
                    }
                }
                catch (Exception ex)
                {
                    Log<Tracing>.LogException(ex, "Saving Edge preferences to file:" + settingsFilepath);
                }
            }
        }

        /// <summary>
        /// We use this event handler to catch console messages and JS beforeunload through CDP transport
        /// External CDP browser support has some glitches with focus
        /// So we use internal communication for console messages (there is no need for internal CDP channel in that case)
        /// But CDP transport should also used in design time for BW (apparently there is no UI dialog for beforeunload event)
        /// </summary>
        private void OnDevtoolsEvent(string eventName, string eventParametersAsJson)
        {
            // Console messages are handled only at Info trace level or above. 'log' and 'info'
            // messages go to Verbose only when tracing is Verbose; every other level, and those
            // two at Info, is logged as a warning. A missing column or line shows as '?', and a
            // missing URL as 'VM'.
            if (eventName == "Console.messageAdded" && LogInfrastructure.TraceLevel >= TraceLevel.Info)
            {
                try
                {
                    var jsonMessages = JsonDocument.Parse(eventParametersAsJson);
                    var message = jsonMessages.RootElement.TryGetChildNodeAsString("message/text");
                    var level = jsonMessages.RootElement.TryGetChildNodeAsString("message/level");
                    var col = jsonMessages.RootElement.TryGetChildNodeAsString("message/column", "?");
                    var line = jsonMessages.RootElement.TryGetChildNodeAsString("message/line", "?");
                    var source = jsonMessages.RootElement.TryGetChildNodeAsString("message/url", "VM");
                    if ((level == "log" || level == "info") && LogInfrastructure.TraceLevel >= TraceLevel.Verbose)
                    {
                        Log<Tracing>.Verbose("Javascript ", level, " message: '", message, "', Source: ", source, " ", line, ":", col);
                    }
                    else
                    {
                        Log<Tracing>.Warn("Javascript ", level, " message: ", message, "', Source: ", source, " ", line, ":", col);
                    }
                }
                catch (Exception ex)
                {
                    Log<Tracing>.LogException(ex, $"Parsing json Edge console message '{eventParametersAsJson}'");
                }
            }

            // The beforeunload handling applies only while _leaving is set. A beforeunload dialog
            // opening sets _beforeUnloadOpened. When a dialog then closes with result false,
            // leaving is abandoned: _leaving is cleared and _completedCallback gets false. A true
            // result only resets the flag.
            if (_leaving)
            {
                if (eventName == "Page.javascriptDialogOpening")
                {
                    if ((new JavaScriptSerializer()).DeserializeObject(eventParametersAsJson) is IDictionary<string, object> eventData
                        && eventData["type"] as string == "beforeunload")
                    {
                        this._beforeUnloadOpened = true;
                    }
                }
                else if (eventName == "Page.javascriptDialogClosed")
                {
                    if (this._beforeUnloadOpened)
                    {
                        this._beforeUnloadOpened = false;
                        if ((new JavaScriptSerializer()).DeserializeObject(eventParametersAsJson) is IDictionary<string, object> eventData
                            && !(bool)eventData["result"])
                        {
                            this._leaving = false;
                            _completedCallback(false);
                        }
                    }
                }
            }
        }

        internal void OnDocumentTitleChanged(object sender, object e)
        {
            using (new Footprint<Tracing>())
            {
                // Reads the title from the control, not from the event args; it is null when the
                // control or its core is gone.
                var documentTitle = _edgeControl?.CoreWebView2?.DocumentTitle;
                if (_leaving && documentTitle == "about:blank")
                {
                    //I see "about:blank" before navigation in DevExtreme.WebForms
                    return;
                }

                // After the title is stored, the history handler runs with null sender and args,
                // so it follows every accepted title change.
                base.DocumentTitle = documentTitle;
                OnHistoryChanged(null, null);
            }
        }

        private async void OnNavigationComplete(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Busy is cleared before the awaited permission grant, so it doesn't wait on that
            // grant.
            base.Busy = false;

            await GrantNotificationPermission();

            // Error reporting and the completion callbacks happen only for the main browser.
            if (this.IsMain)
            {
                // A cancelled navigation is not an error. An error whose status is 0 is not
                // reported, but LoadCompleted still receives it as an error.
                bool isError = !e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled;
                if (isError && e.WebErrorStatus != 0)
                {
                    Error.BrowserNwError(WebError.RestoreOriginal(e.WebErrorStatus), Feature.Template);
                }

                // In download mode the navigation counts as a finished download: the host callback
                // gets 'success' whatever e.IsSuccess says, the navigation is then aborted, and
                // LoadCompleted is not raised.
                if (IsDownloadMode)
                {
                    Log<Tracing>.Debug("OnNavigationComplete; isSucces=" + e.IsSuccess + ", NavigationAction=" + e.NavigationId + "; DownloadMode=" + IsDownloadMode);
                    HostApplicationDownloadCompletedCallback("success");
                    HttpAbortNavigation("OnNavigationComplete IsDownloadMode");
                }
                else
                {
                    // The first argument is false only for a cancelled navigation; the second is
                    // the error flag computed above.
                    LoadCompleted?.Invoke(this, new(e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled, isError));
                }
            }
        }

        private async System.Threading.Tasks.Task GrantNotificationPermission()
        {
            // Does nothing unless __notificationsWhitelist has entries. A single '*' grants
            // notifications for all origins, and once that call succeeds
            // _appliedNotificationsWhitelist stops further calls. A failed call leaves the flag
            // unset, so a later navigation tries again.
            if (!_appliedNotificationsWhitelist && __notificationsWhitelist != null && __notificationsWhitelist.Length > 0)
            {
                if (__notificationsWhitelist.Length == 1 && __notificationsWhitelist[0] == "*")
                {
                    try
                    {
                        await _edgeControl?.CoreWebView2?.CallDevToolsProtocolMethodAsync(
                            "Browser.setPermission", "{\"permission\":{\"name\":\"notifications\"},\"setting\":\"granted\"}");
                        Log<Tracing>.Verbose("Granting general permission for notifications succeeded.");
                        _appliedNotificationsWhitelist = true;
                    }
                    catch (Exception ex)
                    {
                        Log<Tracing>.LogException(ex, "Granting general permission for notifications.");
                    }
                }
                else if (Uri.TryCreate(LocationUrl, UriKind.Absolute, out var uri))
                {
                    if (uri.Scheme == "https")
                    {
                        var origin = "https://" + uri.Authority;
                        if (!_grantedNotificationPermissionOrigins.Contains(origin))
                        {
                            foreach (var pattern in __notificationsWhitelist)
                            {
                                // A pattern starting with '.' matches the host by suffix, and any
                                // other pattern only exactly, both ignoring case: '.corp.example'
                                // matches 'a.corp.example' but not 'corp.example'.
                                if ((pattern.StartsWith(".") && uri.Host.EndsWith(pattern, StringComparison.InvariantCultureIgnoreCase)) ||
                                    uri.Host.Equals(pattern, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    var paramsJson = $"{{\"permission\":{{\"name\":\"notifications\"}},\"setting\":\"granted\",\"origin\":\"{origin}\"}}";
                                    try
                                    {
                                        await _edgeControl?.CoreWebView2?.CallDevToolsProtocolMethodAsync(
                                            "Browser.setPermission", paramsJson);
                                        Log<Tracing>.Verbose($"Granting permission for notifications to origin '{origin}' succeeded.");
                                        // An origin is recorded only after a successful call, so
                                        // it is granted once while failures are retried on later
                                        // navigations. When several patterns match, the call
                                        // repeats within this loop.
                                        _grantedNotificationPermissionOrigins.Add(origin);
                                    }
                                    catch (Exception ex)
                                    {
                                        Log<Tracing>.LogException(ex, $"Granting permission for notifications to origin '{origin}'.");
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // A pending _reloading flag is consumed here and lets that reload proceed. A reload
            // while F5 is down is cancelled and raised instead as UserRefresh, followed by a
            // SecurityLevel change notice; BeginInvoke runs both on the dispatcher after this
            // handler returns.
            if (e.NavigationKind == CoreWebView2NavigationKind.Reload)
            {
                if (_reloading)
                {
                    _reloading = false;
                }
                else if (_f5Pressed)
                {
                    __dispatcher?.BeginInvoke((Action)(() =>
                    {
                        UserRefresh?.Invoke(this, new RefreshEventArgs(false));
                        OnPropertyChanged(this, new PropertyChangedEventArgs(nameof(SecurityLevel)));
                    }));
                    e.Cancel = true;
                    return;
                }
            }

            // Top-level navigations pass true to the shared handler.
            OnNavigationStartingInternal(sender, e, true);
        }

        private void OnFrameNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Frame navigations skip the reload check and reach the shared handler with false.
            OnNavigationStartingInternal(sender, e, false);
        }
    }
}
