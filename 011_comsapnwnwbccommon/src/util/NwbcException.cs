using System;

namespace com.sap.nw.nwbc.util
{
    /// <summary>
    /// An error of the client's own logic (as opposed to a framework error).
    /// </summary>
    public class NwbcException : Exception
    {
        public NwbcException(string message) : base(message)
        {
        }

        public NwbcException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
