using System;
using System.Diagnostics;
using System.Linq;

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

        public Footprint(string scope = null, params object[] details)
        {
            _scope = (scope ?? new StackFrame(1).GetMethod()?.Name ?? "") + string.Concat((details ?? new object[0]).Select(d => d?.ToString()));
            Log.Verbose("Enter " + _scope);
        }

        public void Dispose()
        {
            Log.Verbose($"Leave {_scope} ({_watch.ElapsedMilliseconds} ms)");
        }
    }
}
