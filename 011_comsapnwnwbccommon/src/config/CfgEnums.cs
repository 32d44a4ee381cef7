namespace com.sap.nw.nwbc.config
{
    /// <summary>
    /// Ids of the options; the options files name their elements after them.
    /// </summary>
    public enum CfgEnums
    {
        GLOBAL_TRACE_LEVEL,
        HTTP_TRACE_ENABLED,
        SQLITE_TRACE_ENABLED,
        LANDSCAPE_GLOBAL_FILE,
        DOUM_BROWSER_TYPE,
        NWBC_DONT_STORE_LAST_USER,
        NWBC_SAP_MENU,
        NWBC_SYSTEM_BASE_URL_PREFIXES_ORDERED_LIST,
        NWBC_USE_ALTERNATIVE_BASEURL_STRATEGY_FOR_NWBC8,
        NWBC_USE_SSO_TOKEN,
        NAV_TREE_CACHE_SIZE,
        ENTERPRISE_PORTAL,
        HasNativeServiceMap,
        APPEND_UI_LANG,
        CLIENT_LANGUAGE,
    }
}
