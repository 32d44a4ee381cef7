using System.Collections.Generic;

namespace NwbcGlyphIcons
{
    /// <summary>
    /// Backend icon code (the map's AbapShortName, e.g. 016030) to backend icon name (AbapName, e.g. ICON_GENERATE).
    /// </summary>
    public class IconsMappingTable : Dictionary<string, string>
    {
    }
}
