using System.Diagnostics;
using System.Reflection;

namespace com.sap.nw.nwbc.util.trace
{
    /// <summary>
    /// Names the method that is running, taken from the call stack.
    /// </summary>
    public static class Scope
    {
        /// <summary>
        /// "Type.Method" of the method that called <see cref="Current"/>, or of a method further up the stack when
        /// <paramref name="skipFrames"/> frames are skipped.
        /// </summary>
        public static string Current(int skipFrames = 0)
        {
            MethodBase method = new StackFrame(1 + skipFrames).GetMethod();
            return method == null ? "" : method.DeclaringType?.Name + "." + method.Name;
        }
    }
}
