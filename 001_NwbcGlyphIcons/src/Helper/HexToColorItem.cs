namespace NwbcGlyphIcons.Helper
{
    /// <summary>
    /// One entry of a colour palette read from the XML map: Hex, Name and the Color parsed from Hex.
    /// </summary>
    public class HexToColorItem : ColorItem
    {
    }
}
