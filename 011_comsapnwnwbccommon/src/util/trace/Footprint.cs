using System;
using System.Diagnostics;
using System.Reflection;

namespace com.sap.nw.nwbc.util.trace
{
    /// <summary>
    /// Writes an enter line when created and a leave line with the elapsed time and the result when disposed,
    /// around a <c>using</c> scope.
    /// </summary>
    public abstract class FootprintBase : IDisposable
    {
        private readonly string _scope;
        private readonly Stopwatch _watch = Stopwatch.StartNew();
        private object _result;

        /// <summary>
        /// Traces the entry into the method that creates the footprint, prefixed with <paramref name="tag"/> and
        /// followed by the concatenated <paramref name="info"/>.
        /// </summary>
        protected FootprintBase(string tag, object[] info)
        {
            // the stack is only read while Verbose lines are written
            if (TraceLevel.Verbose > LogInfrastructure.TraceLevel)
                return;
            MethodBase caller = null;
            foreach (StackFrame frame in new StackTrace(1).GetFrames() ?? new StackFrame[0])
            {
                caller = frame.GetMethod();
                if (caller == null || !typeof(FootprintBase).IsAssignableFrom(caller.DeclaringType))
                    break;
            }
            _scope = tag + caller?.DeclaringType?.Name + "." + caller?.Name + " " + Log.Join(info);
            Log.Write(TraceLevel.Verbose, "VERBOSE", "Enter " + _scope);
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
            if (_scope != null)
                Log.Write(TraceLevel.Verbose, "VERBOSE", $"Leave {_scope} ({_watch.ElapsedMilliseconds} ms)" + (_result != null ? " result=" + _result : ""));
        }
    }

    /// <summary>
    /// A footprint of the calling method.
    /// </summary>
    public class Footprint : FootprintBase
    {
        /// <summary>
        /// Traces the entry into the calling method, followed by the concatenated <paramref name="info"/>.
        /// </summary>
        public Footprint(params object[] info) : base("", info)
        {
        }
    }

    /// <summary>
    /// A footprint tagged with the component named by <typeparamref name="TAmbit"/>, one of the marker types of
    /// <see cref="ambit.Ambits"/>.
    /// </summary>
    public class Footprint<TAmbit> : FootprintBase
    {
        public Footprint(params object[] info) : base("[" + typeof(TAmbit).Name + "] ", info)
        {
        }
    }
}
