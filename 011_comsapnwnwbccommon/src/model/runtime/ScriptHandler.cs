using System;

namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// Makes script objects (arrays, error objects) in the page of a session; the browser control of the host
    /// supplies how.
    /// </summary>
    public class ScriptHandler
    {
        private readonly Func<string, object> _evaluate;

        /// <summary>
        /// Creates a handler that evaluates script expressions through <paramref name="evaluate"/>.
        /// </summary>
        public ScriptHandler(Func<string, object> evaluate)
        {
            _evaluate = evaluate;
        }

        /// <summary>
        /// The script object the expression <paramref name="expression"/> gives, e.g. <c>[]</c> or
        /// <c>new Error('text')</c>.
        /// </summary>
        public object Evaluate(string expression)
        {
            return _evaluate(expression);
        }
    }
}
