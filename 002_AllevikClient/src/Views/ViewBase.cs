using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Allevik.Client.Localization;
using Allevik.Client.Reports;
using Allevik.Client.Views.Entities;

namespace Allevik.Client.Views
{
    /// <summary>
    /// The part of a view that does not depend on its entity type: settings, columns and the
    /// quick view operations.
    /// </summary>
    public abstract class ViewBase : IViewBase
    {
        private string _Name;
        private bool _Monitor;
        private int _SortColumnIndex;
        private bool _SortDescending;
        private IBindableGraphConfiguration _LastBindableGraphConfiguration;

        protected ViewBase(ViewBaseSettings settings)
        {
            Id = settings.Id == Guid.Empty ? Guid.NewGuid() : settings.Id;
            _Name = settings.Name;
            _Monitor = settings.Monitor;
            _SortColumnIndex = settings.SortColumnIndex;
            _SortDescending = settings.SortDescending;
            ViewColumns = new ReadOnlyObservableCollection<IViewColumn>(InternalViewColumns);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        internal SynchronizedObservableCollection<IViewColumn> InternalViewColumns { get; } = new SynchronizedObservableCollection<IViewColumn>();

        public abstract Type EntityType { get; }
        public Guid Id { get; }
        public IBindableGraphConfiguration LastBindableGraphConfiguration { get => _LastBindableGraphConfiguration; set { _LastBindableGraphConfiguration = value; OnPropertyChanged(); } }
        public bool Monitor { get => _Monitor; set { _Monitor = value; OnPropertyChanged(); } }
        public string Name { get => _Name; set { _Name = value; OnPropertyChanged(); } }
        public int SortColumnIndex { get => _SortColumnIndex; set { _SortColumnIndex = value; OnPropertyChanged(); } }
        public bool SortDescending { get => _SortDescending; set { _SortDescending = value; OnPropertyChanged(); } }
        public ReadOnlyObservableCollection<IViewColumn> ViewColumns { get; }
        public object ViewColumnsLock { get; } = new object();
        public abstract TimeSpan? SelectionDurationSum { get; }
        public abstract int VisibleEntityCount { get; }
        public ViewBase WrapBaseTarget => this;

        public abstract Task SetSelectionAsync(IEnumerable<Guid> entityKeys = null);

        /// <summary>
        /// The sort column moves with its column.
        /// </summary>
        public void MoveColumn(int oldIndex, int newIndex)
        {
            lock (ViewColumnsLock)
            {
                var sorted = SortColumnIndex >= 0 && SortColumnIndex < ViewColumns.Count ? ViewColumns[SortColumnIndex] : null;
                InternalViewColumns.Move(oldIndex, newIndex);
                if (sorted != null)
                    SortColumnIndex = ViewColumns.IndexOf(sorted);
            }
        }

        internal abstract Task UpdateQuickEntryAvailabilityAsync();

        /// <summary>
        /// Tells monitors to look at the visible entities again.
        /// </summary>
        internal void NotifyOfNewMonitoredVisibleEntities() => OnPropertyChanged(nameof(VisibleEntityCount));

        /// <summary>
        /// The list values of the given list properties.
        /// </summary>
        [QuickViewOperation(nameof(Text.QuickViewOperationEnumerationValues))]
        public static QuickViewSettings<IViewEnumerationValue> QuickViewEnumerationValues(IEnumerable<IViewAttribute> attributes)
        {
            var selection = attributes.ToList();
            return new QuickViewSettings<IViewEnumerationValue>
            {
                BaseSettings = new ViewBaseSettings { Name = string.Join(", ", selection.Select(a => a.Name)) + " " + Text.QuickViewOperationEnumerationValues, SortColumnIndex = 0 },
                PredicateDefinition = new PredicateDefinition<IViewEnumerationValue>(new[] { new Filter<IViewEnumerationValue>(nameof(IViewEnumerationValue.AttributeId), FilterOperation.IsElementIn, selection.Select(a => a.Id).ToArray()) })
            };
        }
    }
}
