/*
 * Runs script calls into the WebView2 page and handles the control's navigation, reload, stop and
 * window_external setup. A script call takes the first bridge object from a shared list and sends
 * its arguments through that bridge. The outcome arrives later through an AsyncJavascriptResponse.
 * A WRONG_CONTEXT outcome moves the call on to the next bridge, and a busy COM server puts the
 * call back on the dispatcher. Navigation, window_external registration, reload and stop each
 * await _creatingEdgeControl first, so they run only after the control creation task has finished.
 * The navigation-completed handler reads and updates shared state: the pending modify navigation,
 * the first child navigation, the leaving flag, FirstNavigation, Busy and SecurityLevel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.cookiestore;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;
using com.sap.nw.nwbc.model.api.windowexternal;
using Browser = com.sap.nw.nwbc.util.trace.ambit.Ambits.Browser;

namespace com.sap.nw.nwbc.browser.edge
{
	public partial class EdgeBrowserCtrl : SapBrowser, ICookieProvider, IRemoteInputGestureTransmitter, IScreenCaptureProvider, ICrossBrowserSupport, IWebBrowserCtrl, IControlWrapper, INotifyPropertyChanged, ISearchUiHandler, IWebResponseCapturer, IDownloadItemHandler, ISaveDialogRequester, IVisibilityRequester, IImageIconProvider, IPermissionRequester, IJavascriptDialogRequester, ISupportsExtensions, IHistoryAccess
	{
        /// <summary>
        /// Calls a member of a script object through the first bridge in remainingWindowServices. A
        /// "get_" prefix reads a property, a "set_" prefix writes one, and any other name is called
        /// as a method. The list is shared across the retries of one call and loses one bridge per
        /// attempt, so a WRONG_CONTEXT retry always tries a different bridge. Failures come back as
        /// an unsuccessful JavascriptResponse with a message, not as an exception, except on the
        /// set path.
        /// </summary>
        private async Task<IJavascriptResponse> InvokeJsObjectMethodAsync(object jsObject, string member, object[] methodParams, List<EdgeWindowServices> remainingWindowServices)
        {
            using (Log<Browser>.Footprint(this, ", jsObject = ", jsObject, ", member =", member, ", # of WindowServices left = ", remainingWindowServices.Count))
            {
                // The bridge is removed from the list before use, so a recursive retry starts with
                // the next bridge. An empty list ends the chain with a failure response.
                EdgeWindowServices windowServices = null;
                if (remainingWindowServices.Count > 0)
                {
                    windowServices = remainingWindowServices[0];
                    remainingWindowServices.RemoveAt(0);
                }
                if (windowServices == null)
                { return new JavascriptResponse(false, "No more EdgeWindowServices available."); }
                if (jsObject != null)
                {
                    // Property reads and method calls pass this flag value. The set path passes 4
                    // instead.
                    int flags = 1;
                    if (methodParams == null)
                    { methodParams = new object[]{}; }
                    // A blank member name becomes null. It then skips both prefix checks and takes
                    // the method-call path with a null member.
                    if (!member.IsSet())
                    { member = null; }
                    var asyncResult = new AsyncJavascriptResponse();
                    if (member != null)
                    {
                        // For example, "get_title" becomes "title", and the bridge's property
                        // invoker receives the array {"title", asyncResult, jsObject}.
                        if (member.StartsWith("get_"))
                        {
                            member = member.Substring(4);
                            var invertedMethodParams = new object[] {member, asyncResult, jsObject};
                            try
                            {
                                // If the browser is disposed or has no control, nothing is
                                // invoked. The response is marked WRONG_CONTEXT so that the retry
                                // check below treats it like a failed context.
                                if (!this._disposed && this._edgeControl != null && windowServices != null)
                                { InvokeIDispatchMember(windowServices.GetPropertyInvoker, null, flags, invertedMethodParams); }
                                else
                                { asyncResult.SetResult(false, "WRONG_CONTEXT"); }
                            }
                            catch (System.Runtime.InteropServices.COMException comEx)
                            {
                                // 0x80010105 is RPC_E_SERVERCALL_RETRYLATER: the web view is busy
                                // in another COM call. The bridge is put back at the front of the
                                // shared list and the call is queued again on the dispatcher, and
                                // its result is returned.
                                if (comEx.HResult == unchecked((int)0x80010105))
                                {
                                    // The member was stripped of its prefix above, so the requeued
                                    // call adds "get_" back to take this same path again.
                                    Log<Browser>.Verbose("Webview is in COM call. Postponing InvokeJsObjectMethodAsync.");
                                    remainingWindowServices.Insert(0, windowServices);
                                    if (__dispatcher == null)
                                    { return new JavascriptResponse(false, comEx.Message); }
                                    var retry = new TaskCompletionSource<Task<IJavascriptResponse>>();
                                    // The retry runs later on the dispatcher and produces an inner
                                    // task. The double await first waits for the dispatcher to
                                    // start the retry, then for the retry's own response.
                                    __dispatcher.BeginInvoke(new Action(() => retry.SetResult(InvokeJsObjectMethodAsync(jsObject, "get_" + member, methodParams, remainingWindowServices))));
                                    return await await retry.Task;
                                }
                                else
                                {
                                    Log<Browser>.LogException(comEx, "InvokeJsObjectMethodAsync");
                                    return new JavascriptResponse(false, comEx.Message);
                                }
                            }
                            catch (Exception ex)
                            {
                                Log<Browser>.LogException(ex, "InvokeJsObjectMethodAsync");
                                return new JavascriptResponse(false, ex.Message);
                            }
                            // The invoker call only starts the work. The result is read from
                            // asyncResult, which the invoker received among its arguments.
                            var res = await asyncResult.GetResult();
                            // Another bridge is tried only when this one reported WRONG_CONTEXT,
                            // more bridges remain, and the browser is still alive. Otherwise this
                            // response is returned as it is.
                            if (!res.Success && "WRONG_CONTEXT" == res.Result as string && remainingWindowServices.Count > 0)
                            {
                                if (!this._disposed && this._edgeControl != null)
                                {
                                    var reTryRes = await this.InvokeJsObjectMethodAsync(jsObject, "get_" + member, methodParams, remainingWindowServices);
                                    res = reTryRes;
                                }
                            }
                            return res;
                        }
                        else if (member.StartsWith("set_"))
                        {
                            member = member.Substring(4);
                            // Writes the property directly on jsObject, without using the bridge.
                            // The call reports success at once and has no result value. Exceptions
                            // from this call are not caught here.
                            InvokeIDispatchMember(jsObject, member, 4, methodParams);
                            return new JavascriptResponse(true, null);
                        }
                    }
                    // Builds the argument array in reverse order, the order IDispatch argument
                    // arrays use. For two parameters p0 and p1 the length is 5: p1 goes at index
                    // 0, p0 at 1, member at 2, asyncResult at 3 and jsObject at 4.
                    var invertedMethodParams2 = new object[methodParams.Length + 3];
                    for (int i = 0; i < methodParams.Length; i++)
                    { invertedMethodParams2[invertedMethodParams2.Length - (4 + i)] = methodParams[i]; }
                    invertedMethodParams2[invertedMethodParams2.Length - 3] = member;
                    invertedMethodParams2[invertedMethodParams2.Length - 2] = asyncResult;
                    invertedMethodParams2[invertedMethodParams2.Length - 1] = jsObject;
                    try
                    {
                        if (!this._disposed && this._edgeControl != null && windowServices != null)
                        { InvokeIDispatchMember(windowServices.MethodInvoker, null, flags, invertedMethodParams2); }
                        else
                        { asyncResult.SetResult(false, "WRONG_CONTEXT"); }
                    }
                    catch (System.Runtime.InteropServices.COMException comEx)
                    {
                        // Same busy case as the property path. The bridge is put back and the call
                        // is queued again on the dispatcher, and its result is returned.
                        if (comEx.HResult == unchecked((int)0x80010105))
                        {
                            Log<Browser>.Verbose("Webview is in COM call. Postponing InvokeJsObjectMethodAsync.");
                            remainingWindowServices.Insert(0, windowServices);
                            if (__dispatcher == null)
                            { return new JavascriptResponse(false, comEx.Message); }
                            var retry = new TaskCompletionSource<Task<IJavascriptResponse>>();
                            // Here member still has its original name, so passing it unchanged
                            // repeats the method path.
                            __dispatcher.BeginInvoke(new Action(() => retry.SetResult(InvokeJsObjectMethodAsync(jsObject, member, methodParams, remainingWindowServices))));
                            return await await retry.Task;
                        }
                        else
                        {
                            Log<Browser>.LogException(comEx, "InvokeJsObjectMethodAsync");
                            return new JavascriptResponse(false, comEx.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log<Browser>.LogException(ex, "InvokeJsObjectMethodAsync");
                        return new JavascriptResponse(false, ex.Message);
                    }
                    // As on the property path, the result comes from asyncResult. A WRONG_CONTEXT
                    // result is passed to the next bridge while any bridges remain.
                    var result = await asyncResult.GetResult();
                    if (!result.Success && "WRONG_CONTEXT" == result.Result as string && remainingWindowServices.Count > 0)
                    {
                        if (!this._disposed && this._edgeControl != null)
                        {
                            var reTryRes = await this.InvokeJsObjectMethodAsync(jsObject, member, methodParams, remainingWindowServices);
                            result = reTryRes;
                        }
                    }
                    return result;
                }
                // A null jsObject still uses up one bridge from the list before this failure is
                // returned.
                return new JavascriptResponse(false, "No JsObject set.");
            }
        }

        /// <summary>
        /// Navigates with a hand-built request. This is async void, so callers do not wait for it,
        /// and errors are only logged.
        /// </summary>
        private async void NavigateExtendedAsync(INavigateData navData)
        {
            using (Log<Browser>.Footprint(this, ", INavigateData.Url=", navData.Url))
            {
#pragma warning disable VSTHRD003 // Avoid awaiting foreign Tasks
                await this._creatingEdgeControl;
#pragma warning restore VSTHRD003 // Avoid awaiting foreign Tasks
                // The request is a GET unless post data is present. Null or empty post data leaves
                // it a GET with no body stream.
                string method = "GET";
                MemoryStream content = null;
                string headers = "";
                if (navData.PostData?.Length > 0)
                {
                    method = "POST";
                    content = new MemoryStream(navData.PostData);
                }
                // Headers are joined as "Key: Value" lines separated by CRLF. For example, {A=1,
                // B=2} gives "A: 1\r\nB: 2", with no trailing separator.
                if (navData.Headers.Count > 0)
                {
                    foreach (var element in navData.Headers)
                    {
                        if (headers.Length > 0)
                        { headers += "\r\n"; }
                        headers += element.Key + ": " + element.Value;
                    }
                }
                try
                {
                    var requestMessage = __environment?.CreateWebResourceRequest(navData.Url, method, content, headers);
                    // If either the environment or the control is missing, the null-conditional
                    // calls skip the navigation without raising an error.
                    this._edgeControl?.CoreWebView2?.NavigateWithWebResourceRequest(requestMessage);
                }
                catch (Exception ex)
                { Log<Browser>.LogException(ex, "NavigateWithWebResourceRequest"); }
            }
        }

        /// <summary>
        /// Handles the end of every WebView2 navigation. The first branch replaces a navigation
        /// that was marked for modification. The other branch updates the browser's state and
        /// raises the completion or failure event.
        /// </summary>
        private async void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            using (Log<Browser>.Footprint())
            {
                // Any existing screen capture no longer matches the page, and capturing becomes
                // allowed from now on.
                this._currentScreenCapture?.SetOutdated();
                this._hasCapturableContent = true;
                // The navigation marked for modification is replaced: the stored data is taken and
                // cleared, and Navigate is queued on the dispatcher with it. No completion event
                // is raised for the replaced navigation.
                if (this._navIdForModify.HasValue && e.NavigationId == this._navIdForModify.Value)
                {
                    this._navIdForModify = null;
                    INavigateData navData = this._modifyData;
                    this._modifyData = null;
                    __dispatcher?.BeginInvoke(new Action(() => { this.Navigate(navData); }), DispatcherPriority.Normal);
                }
                else
                {
                    // Falls back to about:blank when there is no control, so the code below always
                    // has a non-null URL to work with.
                    string navigatedUrl = this._edgeControl?.CoreWebView2.Source ?? "about:blank";
                    // This runs only for the first navigation of a child browser. If the scripting
                    // bridge has not reported itself working, a successful load is refreshed once.
                    if (this._isUnNavigatedChild && this._firstChildNavigationId.HasValue && this._firstChildNavigationId.Value == e.NavigationId)
                    {
                        this._isUnNavigatedChild = false;
                        this._firstChildNavigationId = null;
                        if (!this._comWorks)
                        {
                            Log<Browser>.Warn("OnWebResourceRequested wasn't called!");
                            if (e.IsSuccess)
                            { this.Refresh(true); }
                        }
                        else
                        { Log<Browser>.Verbose("OnWebResourceRequested wasn't called, but scripts and COM objects work!"); }
                    }
                    // When the browser is leaving and has reached about:blank, cookies are updated
                    // first. The completion callback is then queued with true, and no navigation
                    // events are raised.
                    if (this._leaving && navigatedUrl == "about:blank")
                    {
                        await InternalUpdateCookiesAsync(false);
                        __dispatcher?.BeginInvoke(new Action(() => { this._completedCallback(true); }));
                    }
                    else
                    {
                        this.LocationUrl = navigatedUrl;
                        // FirstNavigation is started only while it is still unstarted. Task.Start
                        // throws on a task that has already started, so this check lets it run
                        // just once.
                        if (this.FirstNavigation.Status == TaskStatus.Created)
                        {
                            this.FirstNavigation.Start();
                        }
                        if (e.IsSuccess)
                        {
                            this.NavigationCompleted?.Invoke(this, new WebResourceEventArgs(navigatedUrl, true, null));
                            await this.GrantNotificationPermission();
                            // NTLM authentication magic: make sure we dump all those CORS responses...
                            if (navigatedUrl.StartsWith("http", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // Only http and https URLs reach the cookie provider. about:blank
                                // and other schemes do not.
                                EdgeCookieProvider.Instance.OnNavigated();
                            }
                        }
                        else
                        {
                            this._currentTopLevelNavigationFailed = true;
                            Microsoft.Web.WebView2.Core.CoreWebView2WebErrorStatus webErrorStatus = e.WebErrorStatus;
                            Log<Browser>.Verbose("Edge web error occured: " + webErrorStatus.ToString() + " for URL " + navigatedUrl);
                            // The WebView2 error status is converted to an internet error code
                            // before it is reported to listeners.
                            this.NavigationFailed?.Invoke(this,
                                                            new NavigationFailedEventArgs(navigatedUrl, true, ConvertToInetErrorCode(webErrorStatus), null));
                        }
                    }
                    if (navigatedUrl.StartsWith(EXTENSION_LAUNCH_URL_PREFIX))
                    {
                        this.RedirectToExtensionPage(navigatedUrl);
                    }
                    this.Busy = false;
                    this.SecurityLevel = navigatedUrl?.StartsWith("http:") ?? true ? SecurityEncryptionLevel.None : SecurityEncryptionLevel.TLS;
                }
            }
        }

        /// <summary>
        /// Registers window_external as a WebView2 host object, so page scripts can reach it
        /// through the host objects of chrome.webview. A null argument installs an
        /// EmptyWindowExternal. Any other object that is not an IWindowExternal is logged and
        /// rejected, and _external is left unchanged.
        /// </summary>
        private async void SetWindowExternal(object windowExternal)
        {
            using (Log<Browser>.Footprint())
            {
                // add window_external to script context
#pragma warning disable VSTHRD003 // Avoid awaiting foreign Tasks
                await this._creatingEdgeControl;
#pragma warning restore VSTHRD003 // Avoid awaiting foreign Tasks
                // A browser that is disposed or has crashed is left alone, so no handler is
                // attached and no object is registered.
                if (this._disposed || this._crashed)
                { return; }
                if (windowExternal == null)
                {
                    this._external = new com.sap.nw.nwbc.model.api.windowexternal.EmptyWindowExternal();
                    (this._external as com.sap.nw.nwbc.model.api.windowexternal.EmptyWindowExternal).ScriptObjectAvailable +=
                                                new EventHandler<IScriptObjectAvailableEventArgs>(this.OnWindowExternalScriptObjectAvailable);
                }
                else
                {
                    if (windowExternal is com.sap.nw.nwbc.model.api.windowexternal.IWindowExternal)
                    {
                        this._external = windowExternal;
                        (this._external as com.sap.nw.nwbc.model.api.windowexternal.IWindowExternal).ScriptObjectAvailable +=
                                                new EventHandler<IScriptObjectAvailableEventArgs>(this.OnWindowExternalScriptObjectAvailable);
                    }
                    else
                    {
                        Log<Browser>.Error("WindowExternal must implement IWindowExternal or be null!");
                        return;
                    }
                }
                try
                {
                    // The object is registered under the name "window_external". Registering an
                    // object under a name again replaces what scripts see under that name.
                    this._edgeControl?.CoreWebView2.AddHostObjectToScript(
                                        "window_external",
                                        this._external);
                }
                catch (InvalidOperationException)
                {
                    // simply ignore, might occur if called in wrong context (e.g. window closed etc.)
                }
                catch (Exception ex)
                {
                    Log<Browser>.LogException(ex, "AddHostObjectToScript: window_external");
                }
            }
        }

        /// <summary>
        /// Handles the reload routed event. It waits for the control creation task, then reloads
        /// the current page if the control and its core exist.
        /// </summary>
        private async void OnEdge_Reloaded(object sender, RoutedEventArgs e)
        {
            using (Log<Browser>.Footprint())
            {
#pragma warning disable VSTHRD003 // Avoid awaiting foreign Tasks
                await this._creatingEdgeControl;
#pragma warning restore VSTHRD003 // Avoid awaiting foreign Tasks
                this._edgeControl?.CoreWebView2?.Reload();
            }
        }

        /// <summary>
        /// Handles the stop routed event. It waits for the control creation task, then stops the
        /// current navigation.
        /// </summary>
        private async void OnEdge_Stopped(object sender, RoutedEventArgs e)
        {
            using (Log<Browser>.Footprint())
            {
#pragma warning disable VSTHRD003 // Avoid awaiting foreign Tasks
                await this._creatingEdgeControl;
#pragma warning restore VSTHRD003 // Avoid awaiting foreign Tasks
                this._edgeControl?.CoreWebView2.Stop();
            }
        }
	}
}
