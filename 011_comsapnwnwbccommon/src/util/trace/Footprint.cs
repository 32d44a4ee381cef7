using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace com.sap.nw.nwbc.util.trace
{
    /// <summary>
    /// Writes an enter line when created and a leave line with the elapsed time when disposed,
    /// around a <c>using</c> scope.
    /// </summary>
    public class Footprint : IDisposable
    {
        private readonly string _scope;
        private readonly Stopwatch _watch = Stopwatch.StartNew();
        private object _result;

        /// <summary>
        /// Traces the entry into the calling method, followed by the concatenated <paramref name="info"/>.
        /// </summary>
        public Footprint(params object[] info)
        {
            MethodBase caller = new StackFrame(1).GetMethod();
            _scope = caller?.DeclaringType?.Name + "." + caller?.Name + " " + string.Concat((info ?? new object[0]).Select(d => d?.ToString()));
            Log.Verbose("Enter " + _scope);
        }

        /// <summary>
        /// Keeps the result of the scope for the leave line.
        /// </summary>
        public void SetResult(object result)
        {
            _result = result;
        }

        public void Dispose()
        {
            Log.Verbose($"Leave {_scope} ({_watch.ElapsedMilliseconds} ms)" + (_result != null ? " result=" + _result : ""));
        }
    }
}
