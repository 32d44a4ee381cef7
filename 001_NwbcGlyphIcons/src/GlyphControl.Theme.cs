using System.Windows;
using NwbcGlyphIcons.View;

// The style of StackedGlyphsContainer is in Themes/Generic.xaml of this assembly.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace NwbcGlyphIcons
{
	public partial class GlyphControl
	{
		/// <summary>
		/// StackedGlyphsContainer names no default style key of its own, so WPF would give it the
		/// ItemsControl style; this keys it to its own style in Themes/Generic.xaml before
		/// InitializeComponent builds the first one.
		/// </summary>
		static GlyphControl( )
		{
			DefaultStyleKeyProperty.OverrideMetadata( typeof( StackedGlyphsContainer ),
				new FrameworkPropertyMetadata( typeof( StackedGlyphsContainer ) ) );
		}
	}
}
