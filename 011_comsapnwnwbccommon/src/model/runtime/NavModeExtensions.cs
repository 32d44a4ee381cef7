namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// Maps the window modes of the page eventing API onto navigation modes and back.
    /// </summary>
    public static class NavModeExtensions
    {
        /// <summary>
        /// The navigation mode of an eventing window mode; the default mode leaves the mode unset.
        /// </summary>
        public static LsapiNavMode ToLsapiNavMode(this EpcmNavMode mode)
        {
            switch (mode)
            {
                case EpcmNavMode.EPCM_OPEN_IN_NEW_WINDOW: return LsapiNavMode.LSAPI_NAV_NEW_WINDOW;
                case EpcmNavMode.EPCM_NAVMODE_EXCLUSIVE: return LsapiNavMode.EPCM_NAVMODE_EXCLUSIVE;
                case EpcmNavMode.DefaultExternal: return LsapiNavMode.Extern;
                default: return LsapiNavMode.Default;
            }
        }

        /// <summary>
        /// The eventing window mode of a navigation mode; modes without one give the default mode.
        /// </summary>
        public static EpcmNavMode ToEpcmNavMode(this LsapiNavMode mode)
        {
            switch (mode)
            {
                case LsapiNavMode.LSAPI_NAV_NEW_WINDOW: return EpcmNavMode.EPCM_OPEN_IN_NEW_WINDOW;
                case LsapiNavMode.EPCM_NAVMODE_EXCLUSIVE: return EpcmNavMode.EPCM_NAVMODE_EXCLUSIVE;
                case LsapiNavMode.Extern: return EpcmNavMode.DefaultExternal;
                default: return EpcmNavMode.EPCM_OPEN_DEFAULT;
            }
        }
    }
}
