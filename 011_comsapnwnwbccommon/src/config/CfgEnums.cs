namespace com.sap.nw.nwbc.config
{
    /// <summary>
    /// Ids of the options; the options files name their elements after them.
    /// </summary>
    public enum CfgEnums
    {
        GLOBAL_TRACE_LEVEL,
        HTTP_TRACE_ENABLED,
        SQLITE_TRACE_ENABLED,
        LANDSCAPE_GLOBAL_FILE,
    }
}
