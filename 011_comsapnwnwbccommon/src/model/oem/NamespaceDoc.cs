namespace com.sap.nw.nwbc.model.oem
{
    /// <summary>
    /// The namespace of the branding of a client for another vendor. The runtime imports it
    /// (009 core/NwbcRuntime.cs, core/AbapSecondaryConnection.cs) but uses none of its types yet. Public, so that the
    /// namespace is visible from other assemblies.
    /// </summary>
    public static class NamespaceDoc
    {
    }
}
