/*
 * Declares an empty view-model class whose constructor does nothing.
 */
namespace NwbcGlyphIcons.ViewModel
{
	class GlyphViewModel
	{
		public GlyphViewModel()
		{
		}
	}
}
