namespace com.sap.nw.nwbc.model.api.windowexternal
{
    /// <summary>
    /// The console of window.external, through which page script writes to the client's trace.
    /// </summary>
    public interface IJsConsole
    {
    }
}
