namespace com.sap.nw.nwbc.config
{
    /// <summary>
    /// The browser controls that can show pages.
    /// </summary>
    public enum BrowserType
    {
        IE,
        Edge,
    }
}
