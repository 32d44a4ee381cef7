namespace com.sap.nw.nwbc.model.node
{
    /// <summary>
    /// Source of a node icon, declared from the highest to the lowest priority: customizing first,
    /// then the user's local choice, the server's icon, a standard key, a font icon and "no icon".
    /// </summary>
    public enum NodeIconType
    {
        NwbcCustomizingUrl,
        icon_clientSideConvenience,
        ServerDefinedIconUrl,
        STANDARD,
        icon_fontIcon,
        icon_none,
    }
}
