namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// A kind of data a client keeps, which clients synchronise or clear on exit.
    /// </summary>
    public enum DataSource
    {
        Trace,
        Cache,
        PersistedCache,
        Cookies,
    }
}
