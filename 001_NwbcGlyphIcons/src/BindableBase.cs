/*
 * Base class for change notification: subclasses write properties through SetProperty, which
 * raises PropertyChanged only when the value differs, or call RaisePropertyChanged directly.
 */
namespace NwbcGlyphIcons
{
    using System;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;

    public abstract class BindableBase : INotifyPropertyChanged
    {
        #region INotifyPropertyChanged Impl

        /// <inheritdoc/>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Methods

        /// <summary>
        /// Compares with object.Equals, so assigning 5 over 5 leaves the field untouched, raises
        /// nothing and returns false; the compiler supplies the calling property's name.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (object.Equals(field, value))
            {
                return false;
            }

            field = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null) => 
            this.OnPropertyChanged(new PropertyChangedEventArgs(propertyName));

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e) => 
            PropertyChanged?.Invoke(this, e);

        #endregion

    }
}
