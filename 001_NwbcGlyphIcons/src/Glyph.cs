using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace NwbcGlyphIcons
{
    /// <summary>
    /// The possible way in which the glyph can be displayed relative to LTR and RTL layouts
    /// </summary>
    public enum BidiMode
    {
        /// <summary>
        /// Numbering starts at 1, so an unset BidiMode field holds 0, which matches no member.
        /// </summary>
        NoMirrow = 1,
        MirrowInRTL,
        MirrowInArab
    }

    public enum GlyphStatus
    {
        Simple,
        Compound
    }

    public enum ColorChanger
    {
        Foreground,
        Background
    }


}
