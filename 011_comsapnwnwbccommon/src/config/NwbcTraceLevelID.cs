namespace com.sap.nw.nwbc.config
{
    /// <summary>
    /// Trace levels of the client; the numbers match System.Diagnostics.TraceLevel Off..Verbose.
    /// </summary>
    public enum NwbcTraceLevelID
    {
        NWBC_TRACE_LEVEL_OFF = 0,
        NWBC_TRACE_LEVEL_ERROR = 1,
        NWBC_TRACE_LEVEL_WARNING = 2,
        NWBC_TRACE_LEVEL_INFO = 3,
        NWBC_TRACE_LEVEL_TRACE = 4,
    }
}
