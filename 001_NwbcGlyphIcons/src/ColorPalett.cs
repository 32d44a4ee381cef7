/*
 * Models a named color palette whose ColorItem entries live in an observable collection created
 * once in the constructor, so bindings keep one list while items are added or removed. IsActive
 * and URLToSpec notify on every set, even when the value is unchanged, while Name never notifies.
 */
namespace NwbcGlyphIcons
{
    using System.Collections.ObjectModel;

    /// <summary>
    /// Datamodel for a Color Palett (for ColorPalettPicker)
    /// </summary>
    public class ColorPalett : BindableBase
    {
        private string name;

        private bool isActive = false;

        private string uRLToSpec;

        /// <summary>
        /// Get-only, so the collection instance never changes; modify its contents rather than
        /// replacing it.
        /// </summary>
        public ObservableCollection<ColorItem> Items { get; }

        public ColorPalett()
        {
            this.Items = new ObservableCollection<ColorItem>();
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

        public bool IsActive
        {
            get
            {
                return this.isActive;
            }
            set
            {
                this.isActive = value;
                this.RaisePropertyChanged("IsActive");
            }
        }

        /// <summary>
        /// URL that points to the Design Specification that declares the Color Palett.
        /// </summary>
        public string URLToSpec
        {
            get
            {
                return this.uRLToSpec;
            }
            set
            {
                this.uRLToSpec = value;
                this.RaisePropertyChanged("URLToSpec");
            }
        }

    }
}
