namespace com.sap.nw.nwbc.model.landscape
{
    /// <summary>
    /// The kind of a landscape service.
    /// </summary>
    public enum NwbcConnectionTypeID
    {
        /// <summary>A service of no particular kind.</summary>
        Default,
        /// <summary>A backend application server.</summary>
        Abap,
    }
}
