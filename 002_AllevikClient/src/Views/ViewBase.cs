/*
 * Holds the part of a view that is the same for every entity type: its identity, name, monitor
 * flag, sort settings and last graph configuration. Each settable property raises PropertyChanged
 * so that bindings follow edits. Columns live in an internal synchronized collection that callers
 * see only through a read-only wrapper. Moves run under ViewColumnsLock so the sort index keeps
 * pointing at the same column. The static quick view operations turn a selection of one entity
 * kind into QuickViewSettings for a related kind: a title built from the selection's names and the
 * operation text, and an IsElementIn filter on the selection's ids.
 */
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
        /// <summary>
        /// These fields back the notifying properties below. Each setter raises PropertyChanged on
        /// every assignment, even when the new value equals the old one.
        /// </summary>
        private string _Name;
        private bool _Monitor;
        private int _SortColumnIndex;
        private bool _SortDescending;
        private IBindableGraphConfiguration _LastBindableGraphConfiguration;

        protected ViewBase(ViewBaseSettings settings)
        {
            // Id has no setter, so the identity chosen here lasts for the life of the object, and
            // a stored non-empty Id is kept as it is.
            Id = settings.Id == Guid.Empty ? Guid.NewGuid() : settings.Id;
            _Name = settings.Name;
            _Monitor = settings.Monitor;
            _SortColumnIndex = settings.SortColumnIndex;
            _SortDescending = settings.SortDescending;
            // The read-only wrapper reads through to InternalViewColumns, so columns added
            // internally appear in ViewColumns without copying, while outside code cannot add or
            // remove any.
            ViewColumns = new ReadOnlyObservableCollection<IViewColumn>(InternalViewColumns);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// [CallerMemberName] fills in the name of the calling property, so each setter below
        /// raises the event for itself without passing a string.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// This is the mutable store behind ViewColumns. Property initializers run before the
        /// constructor body, so it already exists when the constructor wraps it.
        /// </summary>
        internal SynchronizedObservableCollection<IViewColumn> InternalViewColumns { get; } = new SynchronizedObservableCollection<IViewColumn>();

        public abstract Type EntityType { get; }
        public Guid Id { get; }
        public IBindableGraphConfiguration LastBindableGraphConfiguration { get => _LastBindableGraphConfiguration; set { _LastBindableGraphConfiguration = value; OnPropertyChanged(); } }
        public bool Monitor { get => _Monitor; set { _Monitor = value; OnPropertyChanged(); } }
        public string Name { get => _Name; set { _Name = value; OnPropertyChanged(); } }
        public int SortColumnIndex { get => _SortColumnIndex; set { _SortColumnIndex = value; OnPropertyChanged(); } }
        public bool SortDescending { get => _SortDescending; set { _SortDescending = value; OnPropertyChanged(); } }
        public ReadOnlyObservableCollection<IViewColumn> ViewColumns { get; }
        /// <summary>
        /// Callers take this lock while reading or changing the columns. MoveColumn holds it so
        /// that finding the sorted column, moving and re-indexing happen as one step.
        /// </summary>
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
                // The sorted column is remembered as an object, not as an index. An index out of
                // range, such as the default -1, gives null, and SortColumnIndex is then left
                // unchanged.
                var sorted = SortColumnIndex >= 0 && SortColumnIndex < ViewColumns.Count ? ViewColumns[SortColumnIndex] : null;
                InternalViewColumns.Move(oldIndex, newIndex);
                // Example: the columns are A, B, C and the view is sorted on C (index 2). Moving C
                // from 2 to 0 gives C, A, B; IndexOf finds C at 0, so SortColumnIndex becomes 0.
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
            // The input is materialized once because it is enumerated twice, for the names and for
            // the ids. A lazy sequence would otherwise be evaluated twice.
            var selection = attributes.ToList();
            return QuickView(selection.Select(a => a.Name), Text.QuickViewOperationEnumerationValues, new Filter<IViewEnumerationValue>(nameof(IViewEnumerationValue.AttributeId), FilterOperation.IsElementIn, selection.Select(a => a.Id).ToArray()));
        }

        /// <summary>
        /// The assignments of the given work items.
        /// </summary>
        [QuickViewOperation(nameof(Text.QuickViewOperationInterests))]
        public static QuickViewSettings<IViewInterest> QuickViewInterests(IEnumerable<IViewItem> items)
        {
            var selection = items.ToList();
            return QuickView(selection.Select(i => i.Name), Text.QuickViewOperationInterests, new Filter<IViewInterest>(nameof(IViewInterest.ItemId), FilterOperation.IsElementIn, selection.Select(i => i.Id).ToArray()));
        }

        /// <summary>
        /// The assignments of the given people.
        /// </summary>
        [QuickViewOperation(nameof(Text.QuickViewOperationInterests))]
        public static QuickViewSettings<IViewInterest> QuickViewInterests(IEnumerable<IViewPerson> people)
        {
            var selection = people.ToList();
            return QuickView(selection.Select(p => p.Name), Text.QuickViewOperationInterests, new Filter<IViewInterest>(nameof(IViewInterest.PersonId), FilterOperation.IsElementIn, selection.Select(p => p.Id).ToArray()));
        }

        /// <summary>
        /// The assignments the given time slices belong to.
        /// </summary>
        [QuickViewOperation(nameof(Text.QuickViewOperationInterests))]
        public static QuickViewSettings<IViewInterest> QuickViewInterests(IEnumerable<IViewPeriod> periods)
        {
            var selection = periods.ToList();
            // Slices with a null InterestId are skipped. Distinct keeps each assignment id once
            // when several slices belong to the same assignment.
            return QuickView(selection.Select(p => p.ItemName), Text.QuickViewOperationInterests, new Filter<IViewInterest>(nameof(IViewInterest.Id), FilterOperation.IsElementIn, selection.Where(p => p.InterestId != null).Select(p => p.InterestId.Value).Distinct().ToArray()));
        }

        /// <summary>
        /// The work items of the given assignments.
        /// </summary>
        [QuickViewOperation(nameof(Text.QuickViewOperationItems))]
        public static QuickViewSettings<IViewItem> QuickViewItems(IEnumerable<IViewInterest> interests)
        {
            var selection = interests.ToList();
            // Several assignments can point at one work item, so Distinct keeps each item id only
            // once.
            return QuickView(selection.Select(i => i.ItemName), Text.QuickViewOperationItems, new Filter<IViewItem>(nameof(IViewItem.Id), FilterOperation.IsElementIn, selection.Select(i => i.ItemId).Distinct().ToArray()));
        }

        /// <summary>
        /// The work items of the given time slices.
        /// </summary>
        [QuickViewOperation(nameof(Text.QuickViewOperationItems))]
        public static QuickViewSettings<IViewItem> QuickViewItems(IEnumerable<IViewPeriod> periods)
        {
            var selection = periods.ToList();
            return QuickView(selection.Select(p => p.ItemName), Text.QuickViewOperationItems, new Filter<IViewItem>(nameof(IViewItem.Id), FilterOperation.IsElementIn, selection.Select(p => p.ItemId).Distinct().ToArray()));
        }

        /// <summary>
        /// The people of the given assignments.
        /// </summary>
        [QuickViewOperation(nameof(Text.QuickViewOperationPeople))]
        public static QuickViewSettings<IViewPerson> QuickViewPeople(IEnumerable<IViewInterest> interests)
        {
            var selection = interests.ToList();
            // The title uses the assignments' ItemName, so a people view is named after the work
            // items it was reached from.
            return QuickView(selection.Select(i => i.ItemName), Text.QuickViewOperationPeople, new Filter<IViewPerson>(nameof(IViewPerson.Id), FilterOperation.IsElementIn, selection.Select(i => i.PersonId).Distinct().ToArray()));
        }

        /// <summary>
        /// The people of the given time slices.
        /// </summary>
        [QuickViewOperation(nameof(Text.QuickViewOperationPeople))]
        public static QuickViewSettings<IViewPerson> QuickViewPeople(IEnumerable<IViewPeriod> periods)
        {
            var selection = periods.ToList();
            // As with assignments, the title names the work items of the slices, while the filter
            // selects their people with duplicates removed.
            return QuickView(selection.Select(p => p.ItemName), Text.QuickViewOperationPeople, new Filter<IViewPerson>(nameof(IViewPerson.Id), FilterOperation.IsElementIn, selection.Select(p => p.PersonId).Distinct().ToArray()));
        }

        /// <summary>
        /// The time slices of the given work items.
        /// </summary>
        [QuickViewOperation(nameof(Text.QuickViewOperationPeriods))]
        public static QuickViewSettings<IViewPeriod> QuickViewPeriods(IEnumerable<IViewItem> items)
        {
            var selection = items.ToList();
            // Period views go through ThrottledPeriods so that the optional day limit can be
            // combined with the ItemId filter.
            return ThrottledPeriods(selection, selection.Select(i => i.Name), new Filter<IViewPeriod>(nameof(IViewPeriod.ItemId), FilterOperation.IsElementIn, selection.Select(i => i.Id).ToArray()));
        }

        /// <summary>
        /// The time slices of the given people.
        /// </summary>
        [QuickViewOperation(nameof(Text.QuickViewOperationPeriods))]
        public static QuickViewSettings<IViewPeriod> QuickViewPeriods(IEnumerable<IViewPerson> people)
        {
            var selection = people.ToList();
            return ThrottledPeriods(selection, selection.Select(p => p.Name), new Filter<IViewPeriod>(nameof(IViewPeriod.PersonId), FilterOperation.IsElementIn, selection.Select(p => p.Id).ToArray()));
        }

        /// <summary>
        /// The time slices of the given assignments.
        /// </summary>
        [QuickViewOperation(nameof(Text.QuickViewOperationPeriods))]
        public static QuickViewSettings<IViewPeriod> QuickViewPeriods(IEnumerable<IViewInterest> interests)
        {
            var selection = interests.ToList();
            // The ids are cast to Guid? so that the array's element type matches
            // IViewPeriod.InterestId, which can be null.
            return ThrottledPeriods(selection, selection.Select(i => i.ItemName), new Filter<IViewPeriod>(nameof(IViewPeriod.InterestId), FilterOperation.IsElementIn, selection.Select(i => (Guid?)i.Id).ToArray()));
        }

        /// <summary>
        /// The people timing the given work items now.
        /// </summary>
        [QuickViewOperation(nameof(Text.QuickViewOperationActiveTimeTrackers))]
        public static QuickViewSettings<IViewPerson> QuickViewActiveTimeTrackers(IEnumerable<IViewItem> items)
        {
            var selection = items.ToList();
            // As with the periods, the ids are made nullable so they can be compared with
            // IViewPerson.ItemId.
            return QuickView(selection.Select(i => i.Name), Text.QuickViewOperationActiveTimeTrackers, new Filter<IViewPerson>(nameof(IViewPerson.ItemId), FilterOperation.IsElementIn, selection.Select(i => (Guid?)i.Id).ToArray()));
        }

        /// <summary>
        /// A view named after the selection and the operation, sorted by its first column.
        /// </summary>
        private static QuickViewSettings<T> QuickView<T>(IEnumerable<string> names, string operation, params Filter<T>[] filters) where T : IViewEntityBase => new QuickViewSettings<T>
        {
            // Distinct stops repeated names from appearing twice in the title: slices of Alpha,
            // Alpha and Beta with the operation text X give "Alpha, Beta X". SortColumnIndex 0
            // replaces the settings default of -1, which MoveColumn treats as no sorted column.
            // Null filters, such as the one ThrottledPeriods passes when no throttle is set, are
            // removed before the predicate is built.
            BaseSettings = new ViewBaseSettings { Name = string.Join(", ", names.Distinct()) + " " + operation, SortColumnIndex = 0 },
            PredicateDefinition = new PredicateDefinition<T>(filters.Where(f => f != null).ToArray())
        };

        /// <summary>
        /// Time slices, with PeriodQuickViewThrottle set only those that ended in its last days:
        /// the CalendarDaysSinceEnd limit that GetMaxCalendarDaysSinceEnd and TuneViewsAsync read.
        /// </summary>
        private static QuickViewSettings<IViewPeriod> ThrottledPeriods(IEnumerable<IViewItemAttributeValueContainerEntityBase> selection, IEnumerable<string> names, Filter<IViewPeriod> filter)
        {
            // Only the first selected entity's client proxy is consulted. An empty selection or an
            // unset throttle gives null.
            var throttle = selection.FirstOrDefault()?.WrapViewItemAttributeValueContainerBaseTarget.ClientProxy.PeriodQuickViewThrottle;
            // With a throttle of 30, the second filter keeps slices whose CalendarDaysSinceEnd is
            // at most 30. Without a throttle, null is passed and QuickView drops it.
            return QuickView(names, Text.QuickViewOperationPeriods, filter, throttle == null ? null : new Filter<IViewPeriod>(nameof(IViewPeriod.CalendarDaysSinceEnd), FilterOperation.LessThanOrEqualTo, throttle.Value));
        }
    }
}
