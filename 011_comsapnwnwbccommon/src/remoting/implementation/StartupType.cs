namespace com.sap.nw.nwbc.remoting.implementation
{
    /// <summary>
    /// The kind of an external startup command handed to a running client.
    /// </summary>
    public enum StartupType
    {
        /// <summary>A startup of the test connection at run time.</summary>
        ExtStartup,
        /// <summary>A startup URL naming an application of a backend.</summary>
        TransactionCode,
    }
}
