using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.util;

namespace com.sap.nw.nwbc.uiutil.api
{
    /// <summary>
    /// Exchange of values with page scripts: script values are made in the page, script objects are read through
    /// late binding (IDispatch on Windows), a dictionary stands for a script object where there is none.
    /// </summary>
    public static class JsHelper
    {
        /// <summary>
        /// The script error object for <paramref name="exception"/>, made in the page by
        /// <paramref name="scriptHandler"/>: an Error with the exception's message, named after its type.
        /// </summary>
        public static object CreateJsErrorObject(Exception exception, ScriptHandler scriptHandler)
        {
            return scriptHandler.Evaluate("(function () { var e = new Error('" + HttpUtility.JavaScriptStringEncode(exception.Message)
                + "'); e.name = '" + exception.GetType().Name + "'; return e; })()");
        }

        /// <summary>
        /// A script array made in the page by <paramref name="scriptHandler"/>, with the items pushed in their order.
        /// </summary>
        public static object CreateJsArray(object[] items, ScriptHandler scriptHandler)
        {
            object array = scriptHandler.Evaluate("[]");
            foreach (object item in items)
                array.GetType().InvokeMember("push", BindingFlags.InvokeMethod, null, array, new[] { item });
            return array;
        }

        /// <summary>
        /// The properties <paramref name="names"/> of a script object; a missing property gives null. Every name is
        /// a key of the result.
        /// </summary>
        public static IDictionary<string, object> ParseJsObject(object jsObject, params string[] names)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            foreach (string name in names)
                result[name] = GetProperty(jsObject, name);
            return result;
        }

        /// <summary>
        /// The form body that a script passes with a navigation: a string is taken as it is; the properties of a
        /// script object become "name=value" pairs, read in the page by <paramref name="executor"/> when one is
        /// given, else those of a dictionary; another object gives its text, null an empty body. Names and values
        /// are URL-encoded when <paramref name="encode"/> is set (for the connection type the caller names).
        /// </summary>
        public static async Task<Postbody> GetJsPostBodyForDoNavigate(object postBodyObj, bool encode, ScriptExecutor executor = null)
        {
            string body;
            if (postBodyObj == null || postBodyObj is DBNull)
                body = "";
            else if (postBodyObj is string)
                body = (string)postBodyObj;
            else if (executor != null)
            {
                string pair = encode ? "encodeURIComponent(k) + '=' + encodeURIComponent(o[k])" : "k + '=' + o[k]";
                object pairs = await executor.Invoke(null, null, new object[] { "(function (o) { var a = []; for (var k in o) a.push(" + pair + "); return a.join('&'); })" }, null);
                body = Convert.ToString(await executor.Invoke(pairs, null, new[] { postBodyObj }, null));
            }
            else if (postBodyObj is IDictionary dictionary)
            {
                Func<object, string> text = v => encode ? ConvertUtils.UrlEncode(Convert.ToString(v)) : Convert.ToString(v);
                body = string.Join("&", dictionary.Keys.Cast<object>().Select(k => text(k) + "=" + text(dictionary[k])));
            }
            else
                body = postBodyObj.ToString();
            return new Postbody(body);
        }

        private static object GetProperty(object jsObject, string name)
        {
            if (jsObject == null)
                return null;
            if (jsObject is IDictionary dictionary)
                return dictionary.Contains(name) ? dictionary[name] : null;
            try
            {
                return jsObject.GetType().InvokeMember(name, BindingFlags.GetProperty, null, jsObject, null);
            }
            catch (Exception)
            {
                // the script object has no such property
                return null;
            }
        }
    }
}
