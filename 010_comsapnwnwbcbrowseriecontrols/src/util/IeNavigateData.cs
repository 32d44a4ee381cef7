namespace com.sap.nw.nwbc.browser.ie.util
{
    /// <summary>
    /// Navigation data that also carries the engine's navigation flags (those of BeforeNavigate2),
    /// which are passed on to Navigate2.
    /// </summary>
    public class IeNavigateData : NavigateData
    {
        public object Flags { get; set; }
    }

    /// <summary>
    /// Levels of Refresh2 (the engine's REFRESH_NORMAL and REFRESH_COMPLETELY).
    /// </summary>
    public enum E_REFRESH_FLAGS
    {
        NormalRefresh = 0,
        CompleteRefresh = 3,
    }
}
