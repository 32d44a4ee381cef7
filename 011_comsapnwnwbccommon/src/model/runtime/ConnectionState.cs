namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// The state of a <see cref="Connection"/>.
    /// </summary>
    public enum ConnectionState
    {
        /// <summary>Not known yet.</summary>
        STATE_UNKNOWN,
        /// <summary>Not logged on.</summary>
        Offline,
        /// <summary>Logged on and usable.</summary>
        Online,
        /// <summary>Dropped after a failure; the details tell why.</summary>
        DISCONNECTED,
        /// <summary>Failed.</summary>
        ERROR,
    }
}
