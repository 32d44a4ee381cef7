namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// The kind of logon ticket found for the GUI scripting client.
    /// </summary>
    public enum LogonTicketType
    {
        None,
        MysapSso2,
        Snc,
        ReetranceTicket,
        LogonFailed,
    }
}
