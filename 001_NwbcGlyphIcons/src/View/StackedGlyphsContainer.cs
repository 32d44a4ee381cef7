/*
 * A Selector that wraps each item in a new TextBlock and lets callers fetch the TextBlock
 * generated for a given data item; it can also raise PropertyChanged.
 */
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace NwbcGlyphIcons.View
{
    using System.ComponentModel;
    using System.Runtime.CompilerServices;

    public class StackedGlyphsContainer : Selector, INotifyPropertyChanged
    {
        public StackedGlyphsContainer()
        {
        }

        /// <summary>
        /// Yields null if no container exists yet for the item or the container isn't a TextBlock.
        /// </summary>
        public TextBlock GetItemsContainer(object dataItem)
        {
            return (ItemContainerGenerator.ContainerFromItem(dataItem) as TextBlock);
        }

        protected override System.Windows.DependencyObject GetContainerForItemOverride()
        {
            return new TextBlock();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
