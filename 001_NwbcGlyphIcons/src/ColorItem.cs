/*
 * Holds a named color as a hex string, parsing it into a Color and building a new solid brush from
 * it on every read.
 */
namespace NwbcGlyphIcons
{
    using System.Windows.Media;

    /// <summary>
    /// Datamodel for a Color (for ColorPalettPicker)
    /// </summary>
    public class ColorItem : BindableBase
    {
        private string hex;

        private string name;

        /// <summary>
        /// The setter raises no notification; after changing Hex, call Refresh so bindings re-read
        /// Brush.
        /// </summary>
        public string Hex
        {
            get
            {
                return this.hex;
            }
            set
            {
                this.hex = value;
            }
        }

        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }

        public Color Color
        {
            get
            {
                // Hex must be non-null and in a form ColorConverter accepts, such as "#FF8000", or
                // this getter throws.
                return (Color)ColorConverter.ConvertFromString(this.Hex.ToString());
            }
        }

        public Brush Brush
        {
            get
            {
                return new SolidColorBrush(this.Color);
            }
        }

        public void Refresh()
        {
            this.RaisePropertyChanged("Brush");
        }
    }
}
