using System;
using System.Windows.Media;

namespace NwbcGlyphIcons.FileIO
{
    /// <summary>
    /// The icon font and its XML map, both WPF resources of this assembly (Fonts/GlyphIcons.ttf, Fonts/GlyphIcons.xml).
    /// </summary>
    public static class FileIO
    {
        private const string Component = "pack://application:,,,/NwbcGlyphIcons;component/";

        /// <summary>
        /// The icon font family; its font file is opened again through Application.GetResourceStream.
        /// </summary>
        public static FontFamily GeitIconFontFamily()
        {
            return new FontFamily(new Uri(Component), "./Fonts/#GlyphIcons");
        }

        /// <summary>
        /// The XML map, as a URI for Application.GetResourceStream.
        /// </summary>
        public static Uri GetXMLMapFileUri()
        {
            return new Uri("/NwbcGlyphIcons;component/Fonts/GlyphIcons.xml", UriKind.Relative);
        }
    }
}
