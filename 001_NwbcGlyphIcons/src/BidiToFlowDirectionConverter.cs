/*
 * Maps a BidiMode binding value to a WPF FlowDirection: the two mirroring modes give RightToLeft
 * only when the current culture reads right to left, and every other case, including an unset
 * value, gives LeftToRight.
 */
using NwbcGlyphIcons;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace NwbcGlyphIcons
{
	public class BidiToFlowDirectionConverter : IValueConverter
	{
		#region IValueConverter Members

		public object Convert( object value, Type targetType, object parameter, CultureInfo culture )
		{
            if ( value != DependencyProperty.UnsetValue )
            {
                // Any value that is not a boxed BidiMode makes this unboxing cast throw.
                BidiMode bidiValue = (BidiMode)value;
                if ( bidiValue == BidiMode.NoMirrow )
                {
                    return FlowDirection.LeftToRight;
                }
                else if ( bidiValue == BidiMode.MirrowInRTL || bidiValue == BidiMode.MirrowInArab )
                {
                    // Reads CultureInfo.CurrentCulture, not the culture argument the binding
                    // passes in.
                    return CultureInfo.CurrentCulture.TextInfo.IsRightToLeft ?
                        FlowDirection.RightToLeft : FlowDirection.LeftToRight;
                }


            }

			return FlowDirection.LeftToRight; 
		}

		public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture )
		{
			throw new NotImplementedException( );
		}

		#endregion
	}
}
