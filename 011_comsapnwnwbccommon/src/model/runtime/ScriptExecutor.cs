using System;
using System.Threading.Tasks;

namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// Runs script in the page of a session; the browser control of the host supplies how.
    /// </summary>
    public class ScriptExecutor
    {
        private readonly Func<object, object, object[], object, Task<object>> _invoke;

        /// <summary>
        /// Creates an executor that runs script through <paramref name="invoke"/>.
        /// </summary>
        public ScriptExecutor(Func<object, object, object[], object, Task<object>> invoke)
        {
            _invoke = invoke;
        }

        /// <summary>
        /// Calls the script function <paramref name="callback"/> on <paramref name="thisObject"/> with
        /// <paramref name="args"/>; without a function, <paramref name="args"/>[0] is script text to run. Returns
        /// what the script returns.
        /// </summary>
        public Task<object> Invoke(object callback, object thisObject, object[] args, object context)
        {
            return _invoke(callback, thisObject, args, context);
        }
    }
}
