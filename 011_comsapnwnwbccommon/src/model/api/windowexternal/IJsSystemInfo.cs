namespace com.sap.nw.nwbc.model.api.windowexternal
{
    /// <summary>
    /// System information for page script: configuration and user.
    /// </summary>
    public interface IJsSystemInfo
    {
        object getConfiguration();

        object getUserInfo();
    }
}
