namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// Whether a login dialog ended logged on.
    /// </summary>
    public enum LogonState
    {
        NotLogged,
        Logged,
    }
}
