namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// The state of a connection and the text that tells why it is so.
    /// </summary>
    public class ConnectionStatus
    {
        /// <summary>The state.</summary>
        public ConnectionState State { get; set; }

        /// <summary>Why the connection is in this state, e.g. the reason of a failed logon.</summary>
        public string Details { get; set; }

        /// <summary>
        /// Returns the state and the details.
        /// </summary>
        public override string ToString()
        {
            return State + (string.IsNullOrEmpty(Details) ? "" : ": " + Details);
        }
    }
}
