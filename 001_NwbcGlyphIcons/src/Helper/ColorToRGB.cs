using System.Windows.Media;

namespace NwbcGlyphIcons.Helper
{
    /// <summary>
    /// Read-only RGB companion of a glyph colour, shown as "r,g,b".
    /// </summary>
    public class ColorToRGB
    {
        public ColorToRGB(Color color)
        {
            this.R = color.R;
            this.G = color.G;
            this.B = color.B;
        }

        public byte R { get; }

        public byte G { get; }

        public byte B { get; }

        public override string ToString() => $"{this.R},{this.G},{this.B}";
    }
}
