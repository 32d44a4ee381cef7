/*
 * Runs work in the background and forwards results or errors to script callbacks. AsyncExecute
 * starts an AsyncDelegate with BeginInvoke, and AsyncCallBack ends it with EndInvoke and logs
 * whatever it threw. InvokeCallback passes a callback to the ScriptExecutor, wrapping a string
 * callback into a window.external.invokeCallBack script. ErrorHandler turns an exception into a JS
 * error object on the UI thread and hands it to InvokeCallback when that run finishes.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Text;
using System.Threading.Tasks;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.uiutil.api;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.nwbcruntime.util
{
  [SuppressMessage("ReSharper", "RedundantDelegateCreation")]
  [ComVisible(false)]
  static class AsyncHelper
  {
    internal delegate object AsyncDelegate(object[] args);

    /// <summary>
    /// Fire-and-forget. The callback calls EndInvoke so the delegate's resources are released; an
    /// exception it throws is caught and traced in the callback.
    /// </summary>
    internal static void AsyncExecute(object[] args, AsyncDelegate asyncDelegate)
    {
      asyncDelegate.BeginInvoke(args, AsyncCallBack, null);
    }

    private static void AsyncCallBack(IAsyncResult ar)
    {
      // The abstraction of the InvokeAsync/EndInvoke pattern used below does not allow dynamically
      // dispatching asynchronous method invocations or invocations of different methods without manual 
      // type-casting to AsyncResult
      AsyncResult result = (AsyncResult) ar;
      AsyncDelegate dlg = (AsyncDelegate) result.AsyncDelegate;
      try
      {
        // EndInvoke rethrows any exception raised by the delegate; the returned object is
        // discarded.
        dlg.EndInvoke(ar);
      }
      catch (Exception e)
      {
        Log.LogException(e, "AsyncExecute");
      }
    }

     /// <summary>
     /// Returns null for a null callback. A string callback uses only args[0], so args then needs
     /// at least one element; e.g. callback cb with args[0] it's gives the script
     /// window.external.invokeCallBack('cb', 'it\'s').
     /// </summary>
     internal static async Task<object> InvokeCallback(object callback, object[] args, ScriptHandler scriptHandler, ScriptExecutor executor)
    {
      if (callback != null)
      {
        if (callback is string) 
        {
          var json = "'" + EscapeJsString(Convert.ToString(args[0])) + "'";
          var script = "window.external.invokeCallBack('" + EscapeJsString((string) callback) + "', " + json + ")";
          object cbReturnVal = await executor.Invoke(null, null, new object[]{script}, null);
          return cbReturnVal;
        }
        return await executor.Invoke(callback, null, args, null);
      }
      return null;
    }

    private static string EscapeJsString(string value)
    {
      if (value == null)
        return "";
      var sb = new StringBuilder(value.Length);
      foreach (char c in value)
      {
        switch (c)
        {
          case '\\': sb.Append("\\\\"); break;
          case '\'': sb.Append("\\'"); break;
          case '"': sb.Append("\\\""); break;
          case '\n': sb.Append("\\n"); break;
          case '\r': sb.Append("\\r"); break;
          case '\t': sb.Append("\\t"); break;
          default:
            if (c < 0x20 || c == '\u2028' || c == '\u2029' || c == '<' || c == '>')
              sb.AppendFormat("\\u{0:x4}", (int) c);
            else
              sb.Append(c);
            break;
        }
      }
      return sb.ToString();
    }

    internal static void ErrorHandler(Exception exception, object errorCallback, ScriptHandler scriptHandler, ScriptExecutor executor)
    {
      if (errorCallback == null)
        return;

      object jsError = null;
      var state = UI.Thread.BeginRun(new com.sap.nw.nwbc.uiutil.api.Task(delegate { jsError = JsHelper.CreateJsErrorObject(exception, scriptHandler); }));
      // InvokeCallback is not awaited here, so its result is dropped.
      state.Finished += (sender, args) => { InvokeCallback(errorCallback, new[] { jsError }, scriptHandler, executor); };
    }
  }
}
