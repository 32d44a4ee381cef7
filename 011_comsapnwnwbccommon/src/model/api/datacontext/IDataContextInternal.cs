using com.sap.nw.nwbc.extension_api.datacontext;

namespace com.sap.nw.nwbc.model.api.datacontext
{
    /// <summary>
    /// The data context of a session as the host keeps it.
    /// </summary>
    public interface IDataContextInternal
    {
        /// <summary>
        /// The script-facing object through which the author reads and writes the data context;
        /// its callbacks run through the executor.
        /// </summary>
        IDataContext GetComFacade(Author author, CallbackExecutor callbackExecutor);
    }
}
