namespace com.sap.nw.nwbc.util.cache
{
    /// <summary>
    /// Cache categories; each has its own folder below <see cref="CacheManagerFactory.CacheLocation"/>.
    /// </summary>
    public enum CacheManagerType
    {
        ABAP,
        FIORI,
        WDA,
        BUZZ,
        FEDERATED,
        PORTAL,
        OFFLINE_WEBLIST,
        THEMING,
        THEMING_RESULT,
        LANDSCAPE,
        EDGE,
        GLOBAL_LANDSCAPE,
        SapMenu,
        UserMenu,
        EPCM,
        PERMANENT,
        USER_PERMANENT,
        CacheManagerType_NavigationPortal,
        CacheManagerType_NavigationDoNavigate,
        CacheManagerType_OBN,
    }
}
