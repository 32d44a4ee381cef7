namespace com.sap.nw.nwbc
{
    /// <summary>
    /// The backend kind that a <see cref="remoting.implementation.SapNwbcUrl"/> names. It stands in this enclosing
    /// namespace so that it is found before <see cref="model.runtime.ConnectionType"/> where both namespaces are imported.
    /// </summary>
    public enum ConnectionType
    {
        Abap,
        Fiori,
        Portal,
    }
}
