/*
 * Describes a glyph category with a count, deriving a grouping letter and a "Name (Count)" label
 * such as "Arrows (12)".
 */
namespace NwbcGlyphIcons
{
    public class GlyphCategory
    {
        public string Name { get; set; }

        public int Count { get; set; }

        public string FirstLetter 
        {
            get
            {
                // The listed names and the empty string group under "Default"; any other name,
                // e.g. "arrows", yields "A". A null Name throws.
                if (this.Name == "All" || this.Name == "none" || this.Name == "SAP-UI5" || this.Name == "SAP-WebDynpro" || this.Name == "SAP-WebFont" || this.Name == "")
                {
                    return "Default";
                }

                return this.Name.Substring(0, 1).ToUpper();
            }
        }

        public GlyphCategory()
        {
        }

        public GlyphCategory(string name)
        {
            this.Name = name;
        }

        public string GlyphCategoryEntry { get => $"{this.Name} ({this.Count})"; }

    }
}
