using System;

namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// The logon of a connection failed.
    /// </summary>
    public class LogonUnsuccessfulException : Exception
    {
        /// <summary>
        /// Creates the exception for <paramref name="connection"/>; <paramref name="message"/> tells why.
        /// </summary>
        public LogonUnsuccessfulException(Connection connection, LogonState logonState, string message)
            : base(message)
        {
            Connection = connection;
            LogonState = logonState;
        }

        /// <summary>The connection.</summary>
        public Connection Connection { get; }

        /// <summary>How the login dialog ended.</summary>
        public LogonState LogonState { get; }
    }
}
