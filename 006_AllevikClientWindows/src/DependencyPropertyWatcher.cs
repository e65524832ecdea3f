/*
 * Raises a plain .NET event whenever a property of another dependency object changes. It does this
 * by binding its own dependency property one way to the target path and forwarding that property's
 * change callback.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Allevik.Client.Windows
{
    public class DependencyPropertyWatcher<T> : DependencyObject, IDisposable
    {
        /// <summary>
        /// Registered as object so any source type can bind; the Value getter casts the result to
        /// T.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(object), typeof(DependencyPropertyWatcher<T>), new PropertyMetadata(null, OnPropertyChanged));

        public event EventHandler PropertyChanged;

        public DependencyPropertyWatcher(DependencyObject target, string propertyPath)
        {
            Target = target;
            // The one-way binding copies every change from the target's property into
            // ValueProperty, and the change callback then raises PropertyChanged.
            BindingOperations.SetBinding(this, ValueProperty, new Binding { Source = target, Path = new PropertyPath(propertyPath), Mode = BindingMode.OneWay });
        }

        public DependencyObject Target { get; private set; }
        public T Value => (T)GetValue(ValueProperty);

        public static void OnPropertyChanged(object sender, DependencyPropertyChangedEventArgs args)
        {
            var self = (DependencyPropertyWatcher<T>)sender;
            self.PropertyChanged?.Invoke(self, EventArgs.Empty);
        }

        public void Dispose()
        {
            // Clearing the property also removes the binding, so the watcher stops receiving
            // changes; the Target reference is kept.
            ClearValue(ValueProperty);
        }
    }
}
