using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.util;

namespace com.sap.nw.nwbc.uiutil.api
{
    /// <summary>
    /// Exchange of values with page scripts: script objects are read through late binding (IDispatch on Windows),
    /// a dictionary stands for a script object where there is none.
    /// </summary>
    public static class JsHelper
    {
        /// <summary>
        /// The error object handed to a script error callback.
        /// </summary>
        [ComVisible(true)]
        [ClassInterface(ClassInterfaceType.AutoDual)]
        public class JsError
        {
            internal JsError(Exception exception)
            {
                name = exception.GetType().Name;
                message = exception.Message;
            }

            /// <summary>The type of the error.</summary>
            public string name { get; }

            /// <summary>The error message.</summary>
            public string message { get; }

            public override string ToString()
            {
                return name + ": " + message;
            }
        }

        /// <summary>
        /// The error object for <paramref name="exception"/> (properties name and message).
        /// </summary>
        public static object CreateJsErrorObject(Exception exception, ScriptHandler scriptHandler)
        {
            return new JsError(exception);
        }

        /// <summary>
        /// An array for a script: the items as an array (marshalled to the script as a safe array).
        /// </summary>
        public static object CreateJsArray(object[] items, ScriptHandler scriptHandler)
        {
            return items ?? new object[0];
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
        /// The form body that a script passes with a navigation: a string is taken as it is, the properties of a
        /// dictionary become URL-encoded "name=value" pairs, another object gives its text; null gives an empty
        /// body. <paramref name="flag"/> and <paramref name="executor"/> are accepted for the callers; no behaviour
        /// is known for them.
        /// </summary>
        public static Task<Postbody> GetJsPostBodyForDoNavigate(object postBodyObj, bool flag, ScriptExecutor executor = null)
        {
            string body;
            if (postBodyObj == null || postBodyObj is DBNull)
                body = "";
            else if (postBodyObj is IDictionary dictionary)
                body = string.Join("&", dictionary.Keys.Cast<object>().Select(k => ConvertUtils.UrlEncode(k.ToString()) + "=" + ConvertUtils.UrlEncode(Convert.ToString(dictionary[k]))));
            else
                body = postBodyObj.ToString();
            return System.Threading.Tasks.Task.FromResult(new Postbody(body));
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
