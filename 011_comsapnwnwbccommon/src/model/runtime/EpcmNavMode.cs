namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// The window mode of the page eventing API; scripts pass it as a number.
    /// </summary>
    public enum EpcmNavMode
    {
        UNDEFINED = -1,
        EPCM_OPEN_DEFAULT = 0,
        EPCM_OPEN_IN_NEW_WINDOW = 1,
        EPCM_NAVMODE_EXCLUSIVE = 2,
        DefaultExternal = 3,
    }
}
