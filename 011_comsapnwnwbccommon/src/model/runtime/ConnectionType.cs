namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// The kind of a backend connection of a client.
    /// </summary>
    public enum ConnectionType
    {
        Sap_Gui_for_HTML,
        Portal_Content,
        Portal_Content_At_Runtime,
        Sap_Test_At_RunTime,
    }
}
