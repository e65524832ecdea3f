/*
 * Describes one column of a view: the entity property it reads, an optional chain of dictionary
 * keys applied to that property's value, and its display and report settings. Header, IsVisible
 * and Width raise PropertyChanged so that bindings update, and Create fills a column from a
 * property and the defaults in its ViewPropertyAttribute.
 */
using System.Collections;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using Allevik.Client.Views.Entities;

namespace Allevik.Client.Views
{
    /// <summary>
    /// One column of a view: a property, read through Indexers when it is a dictionary.
    /// </summary>
    public class ViewColumn : IViewColumn
    {
        private string _Header;
        private bool _IsVisible;
        private double _Width;

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// A key missing from a dictionary reads as null.
        /// </summary>
        public object GetValue<TEntity>(TEntity entity) where TEntity : IViewEntityBase
        {
            // This is a reflection read, so Property must belong to the entity's runtime type or
            // GetValue throws.
            var value = Property.GetValue(entity);
            // Each indexer goes down one dictionary level: with Indexers "a", "b" and a value {a:
            // {b: 5}}, the result is 5. If a level is not an IDictionary or lacks the key, the
            // value becomes null, and every later step keeps it null.
            foreach (var indexer in Indexers)
                value = value is IDictionary dictionary && dictionary.Contains(indexer) ? dictionary[indexer] : null;
            // With no indexers, the property value itself is returned.
            return value;
        }

        public string Header { get => _Header; set { _Header = value; OnPropertyChanged(); } }
        /// <summary>
        /// It is empty by default, so GetValue's loop runs zero times for plain properties.
        /// </summary>
        public object[] Indexers { get; set; } = new object[0];
        public bool IsVisible { get => _IsVisible; set { _IsVisible = value; OnPropertyChanged(); } }
        public PropertyInfo Property { get; set; }
        public double Width { get => _Width; set { _Width = value; OnPropertyChanged(); } }
        public bool ReportAggregable { get; set; }
        public int ReportAggregablePriority { get; set; }
        public bool ReportDelineable { get; set; }
        public int ReportDelineablePriority { get; set; }

        /// <summary>
        /// A column of the property with the defaults of its ViewProperty attribute.
        /// </summary>
        internal static ViewColumn Create(string header, PropertyInfo property, ViewPropertyAttribute attribute, object[] indexers) => new ViewColumn
        {
            Header = header,
            Indexers = indexers,
            IsVisible = attribute.DefaultColumnIsVisible,
            Property = property,
            ReportAggregable = attribute.ReportAggregable,
            ReportAggregablePriority = attribute.ReportAggregablePriority,
            ReportDelineable = attribute.ReportDelineable,
            ReportDelineablePriority = attribute.ReportDelineablePriority,
            Width = attribute.DefaultColumnWidth
        };
        public ViewColumn WrapTarget => this;
    }
}
