namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// The connection kind a client tells a backend; its name is sent.
    /// </summary>
    public enum BackendConnectionType
    {
        None,
        Abap,
        Fiori,
        Portal,
    }
}
