namespace com.sap.nw.nwbc.nwbcruntime.gui
{
    /// <summary>
    /// Imported by files of this part, which use none of its types yet.
    /// </summary>
    internal static class NamespaceDoc
    {
    }
}
