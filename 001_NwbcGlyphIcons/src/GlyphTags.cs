/*
 * Holds a tag name and usage count, with a first-letter group key and a label like "round (3)".
 */
namespace NwbcGlyphIcons
{
    public class GlyphTags
    {
        public string Name { get; set; }

        public int Count { get; set; }

        /// <summary>
        /// No guard here: an empty or null Name throws.
        /// </summary>
        public string FirstLetter => this.Name.Substring(0, 1).ToUpper();

        public GlyphTags()
        {
        }

        public GlyphTags(string name)
        {
            this.Name = name;
        }

        public string GlyphTagsEntry => $"{this.Name} ({this.Count})";
    }
}
