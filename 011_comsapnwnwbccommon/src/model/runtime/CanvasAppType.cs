namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// The kind of canvas that shows a node or a URL. The callers name some kinds in several ways; the names of one
    /// kind share its value.
    /// </summary>
    public enum CanvasAppType
    {
        Unknown,
        GUI,
        WEBGUI,
        BSP,
        WDA,
        WEBDYNPRO_JAVA,
        WUI,
        URL,
        PORTAL,
        SCWUI,
        FLP,
        FPM,
        FioriFormsWithinRunningFlp,
        SidepanelAiIntegrated,
        WdneCanvas,
        Menu,
        Native,
        NativeServiceMap,
        GUINAV,

        Undefined = Unknown,
        None = Unknown,
        SAP_GUI = GUI,
        SAPGUI = GUI,
        SapGuiItem = GUI,
        NATIVE_TRANSACTION = GUI,
        WEBDYNPRO = WDA,
        UiInternalWebDynpro = WDA,
        WEBCLIENT_UI = WUI,
        WEBCLIENT = URL,
    }
}
