namespace com.sap.nw.nwbc.nwbcruntime.extension
{
    /// <summary>
    /// Imported by files of this part, which use none of its types yet.
    /// </summary>
    internal static class NamespaceDoc
    {
    }
}
