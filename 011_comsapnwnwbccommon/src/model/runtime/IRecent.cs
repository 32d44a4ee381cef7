namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// An entry of the list of recently opened nodes.
    /// </summary>
    public interface IRecent : IBaseLink
    {
    }
}
