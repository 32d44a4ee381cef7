namespace com.sap.nw.nwbc.model.node
{
    /// <summary>
    /// Where the technical information of a node is shown.
    /// </summary>
    public enum TechnicalInfoMode
    {
        StatusBar,
        Tooltip,
        Multiline,
    }
}
