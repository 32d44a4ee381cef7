namespace com.sap.nw.nwbc.model.api.datacontext
{
    /// <summary>
    /// Runs the callbacks of a data context; the host hands it through the session to
    /// <see cref="IDataContextInternal.GetComFacade"/>.
    /// </summary>
    public class CallbackExecutor
    {
    }
}
