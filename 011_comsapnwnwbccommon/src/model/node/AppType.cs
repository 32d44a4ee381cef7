using com.sap.nw.nwbc.model.runtime;

namespace com.sap.nw.nwbc.model.node
{
    /// <summary>
    /// Kind of application a node opens, as the server's report type names it. Transaction is the
    /// same value as TR, so transaction nodes parsed from "TR" are found under either name; the
    /// web GUI inside a web dynpro container is the internal web dynpro application.
    /// </summary>
    public enum AppType
    {
        UNKNOWN,
        UNDEFINED,
        FL,
        TR,
        Transaction = TR,
        BSP,
        WDA,
        URL,
        WUI,
        ES,
        EP,
        LPD_REF,
        FLP_APP,
        WEB_DYNPRO_ABAP,
        SEARCH,
        Canvas,
        SAP,
        WEBGUI_CLASSIC,
        WEBGUI_BIZARRE_CONTAINER,
        UiInternalWebDynpro = WEBGUI_BIZARRE_CONTAINER,
    }

    /// <summary>
    /// Conversions of <see cref="AppType"/>.
    /// </summary>
    public static class AppTypeExtensions
    {
        /// <summary>
        /// The canvas that shows an application of this type; Unknown for folders and unknown types.
        /// </summary>
        public static CanvasAppType ToCanvasAppType(this AppType appType)
        {
            switch (appType)
            {
                case AppType.TR: return CanvasAppType.GUI;
                case AppType.BSP: return CanvasAppType.BSP;
                case AppType.ES: return CanvasAppType.GUINAV;
                case AppType.URL: return CanvasAppType.WEBCLIENT;
                case AppType.WDA: return CanvasAppType.WDA;
                case AppType.WUI: return CanvasAppType.WUI;
                case AppType.FLP_APP: return CanvasAppType.FLP;
                case AppType.SAP: return CanvasAppType.SapGuiItem;
                case AppType.WEBGUI_CLASSIC: return CanvasAppType.WEBGUI;
                case AppType.WEBGUI_BIZARRE_CONTAINER: return CanvasAppType.UiInternalWebDynpro;
                default: return CanvasAppType.Unknown;
            }
        }
    }
}
