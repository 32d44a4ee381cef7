namespace com.sap.nw.nwbc.model.dataobjects
{
    /// <summary>
    /// A feature of the client, named in traces.
    /// </summary>
    public enum Feature
    {
        /// <summary>The pages of the main window.</summary>
        Template,
    }
}
