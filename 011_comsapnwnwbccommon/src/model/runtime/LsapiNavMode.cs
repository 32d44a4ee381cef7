namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// Where a navigation opens. The value 0 means that no mode is set; then the mode of the target node applies.
    /// </summary>
    public enum LsapiNavMode
    {
        Default = 0,
        Unknown = 0,
        UNKNOWN = 0,
        UNDEFINED = 0,
        LSAPI_DID_NOT_SET = 0,
        AUTO = 0,

        Inplace = 1,
        CURRENT_SESSION = 1,
        Root,
        Sub,
        Extern,
        MAIN_REPLACE,
        MAIN_OPEN,
        MODAL_OPEN,
        HELP,
        NAV_BROWSER,
        EPCM_NAVMODE_EMBEDDED,
        EPCM_NAVMODE_EXCLUSIVE,
        LSAPI_NEW_APP,
        LSAPI_NEW_EXTERNAL_WINDOW,
        LSAPI_NAV_NEW_SAME_WINDOW,
        LSAPI_NAV_POPUP,
        LSAPI_NAV_NEW_WINDOW,
    }
}
