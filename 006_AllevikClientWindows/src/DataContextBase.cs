using System.ComponentModel;

namespace Allevik.Client.Windows
{
    /// <summary>
    /// PropertyChanged base for view models. Pass the exact property name, or bindings will not
    /// refresh.
    /// </summary>
    public abstract class DataContextBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e) =>
            PropertyChanged?.Invoke(this, e);

        protected void OnPropertyChanged(string propertyName) =>
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
    }
}
