namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// The search providers of the host.
    /// </summary>
    public interface ISearchProviders
    {
        /// <summary>The page of <paramref name="session"/> offers the search provider at <paramref name="url"/>.</summary>
        void DynamicSearchProviderAdded(Session session, string url);
    }
}
