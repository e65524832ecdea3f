/*
 * Base for view models that tells WPF bindings about property changes through
 * INotifyPropertyChanged.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Allevik.Client.Windows
{
    public abstract class DataContextBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e) =>
            PropertyChanged?.Invoke(this, e);

        protected void OnPropertyChanged(string propertyName) =>
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Raises PropertyChanged only when the value differs. Returns whether the field changed.
        /// </summary>
        protected bool SetBackedProperty<TValue>(ref TValue backingField, in TValue value, [CallerMemberName] string propertyName = null)
        {
            // Uses the type's default equality comparer, so for a reference type without its own
            // Equals, only a different instance counts as a change. Setting an equal value raises
            // no event.
            if (EqualityComparer<TValue>.Default.Equals(backingField, value))
                return false;
            backingField = value;
            // The name comes from CallerMemberName, so a property setter that calls this without a
            // name raises the event for itself.
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
