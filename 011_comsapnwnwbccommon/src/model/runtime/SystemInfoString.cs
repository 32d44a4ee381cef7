namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// The layout of a formatted system info text (host, client, product version).
    /// </summary>
    public enum SystemInfoString
    {
        Host,
        ClientFromConfiguration,
        ClientFromConnection,
        ProdVersion,
        HostClient,
        ProdVersionClient,
        HostClientProdVersion,
        ProdVersionClientHostClient,
        TransactionText,
    }
}
