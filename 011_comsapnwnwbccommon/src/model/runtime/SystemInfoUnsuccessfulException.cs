using System;

namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// The system info or the navigation tree of a connection could not be loaded after the logon.
    /// </summary>
    public class SystemInfoUnsuccessfulException : Exception
    {
        /// <summary>
        /// Creates the exception for <paramref name="connection"/>; <paramref name="message"/> tells why.
        /// </summary>
        public SystemInfoUnsuccessfulException(Connection connection, LogonState logonState, string message)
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
