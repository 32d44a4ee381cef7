namespace com.sap.nw.nwbc.model.runtime.status.api
{
    /// <summary>
    /// The namespace of the status reporting of the runtime. The runtime imports it (009 util/NwbcRuntimeUtil.cs) but
    /// uses none of its types yet. Public, so that the namespace is visible from other assemblies.
    /// </summary>
    public static class NamespaceDoc
    {
    }
}
