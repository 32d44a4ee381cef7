namespace com.sap.nw.nwbc.extensionapi.iutil
{
    /// <summary>
    /// Imported by core/NwbcConnection.cs, which uses none of its types yet.
    /// </summary>
    internal static class NamespaceDoc
    {
    }
}
