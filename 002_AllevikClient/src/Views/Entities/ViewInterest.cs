/*
 * A view entity for a person's interest in an item, with completion, due and estimate times and
 * derived figures. SetAssociatedEntities resolves the item and person from the frame being
 * processed. Until then ItemId and PersonId read as Guid.Empty and the names as null. Attribute
 * values come from the associated item, and own periods are those matching both ids. The calendar
 * counts rely on the base class's LocalNow, which the Recalculate methods update.
 */
using System;
using System.Collections.Generic;

namespace Allevik.Client.Views.Entities
{
    /// <summary>
    /// A person's assignment to an item; its times are set by the proxy's temporal updates.
    /// </summary>
    public class ViewInterest : ViewItemAttributeValueContainerEntityBase, IViewInterest
    {
        private DateTime? _Complete;
        private DateTime? _Due;
        private TimeSpan? _Estimate;
        private bool _IsComplete;
        private bool _IsDue;
        private bool _IsOverdue;
        private TimeSpan? _TimeSinceComplete;
        private TimeSpan? _TimeUntilDue;

        public ViewInterest(ClientProxy clientProxy, Guid id, DateTime? complete, DateTime? due, TimeSpan? estimate)
            : base(clientProxy, id)
        {
            _Complete = complete;
            _Due = due;
            _Estimate = estimate;
            // The flags start from whether each time is present; their internal setters can change
            // them later, apart from the times.
            _IsComplete = complete.HasValue;
            _IsDue = due.HasValue;
        }

        internal IViewItem AssociatedItem { get; private set; }
        internal IViewPerson AssociatedPerson { get; private set; }

        /// <summary>
        /// Links the interest to its item and person as the frame being processed holds them.
        /// </summary>
        internal void SetAssociatedEntities()
        {
            // The processing frame must hold this id, and both dictionaries must hold the
            // correlated ids, or the lookups fail. The empty name signals that every property may
            // have changed.
            var correlation = ClientProxy.ProcessingFrame.Interests[Id];
            AssociatedItem = ClientProxy.ItemsById[correlation.ItemId];
            AssociatedPerson = ClientProxy.PeopleById[correlation.PersonId];
            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Null until associated, so no attribute values come through before then.
        /// </summary>
        protected override ViewItemAttributeValueContainerEntityBase AttributeValueSource => AssociatedItem?.WrapTarget;
        /// <summary>
        /// Before association both ids are Guid.Empty, so only periods with empty ids would match.
        /// </summary>
        protected override IEnumerable<IViewPeriod> OwnPeriods => PeriodsWhere(p => p.ItemId == ItemId && p.PersonId == PersonId);

        /// <summary>
        /// Both methods only update LocalNow and announce every property, which refreshes all the
        /// calendar counts at once.
        /// </summary>
        internal void RecalculateCompleteCalendarProperties(DateTime localNow) => Set(ref LocalNow, localNow, string.Empty);
        internal void RecalculateDueCalendarProperties(DateTime localNow) => Set(ref LocalNow, localNow, string.Empty);

        public DateTime? Complete { get => _Complete; internal set => Set(ref _Complete, value); }
        public DateTime? Due { get => _Due; internal set => Set(ref _Due, value); }
        public TimeSpan? Estimate { get => _Estimate; internal set => Set(ref _Estimate, value); }
        public bool IsComplete { get => _IsComplete; internal set => Set(ref _IsComplete, value); }
        public bool IsDue { get => _IsDue; internal set => Set(ref _IsDue, value); }
        public bool IsOverdue { get => _IsOverdue; internal set => Set(ref _IsOverdue, value); }
        public TimeSpan? TimeSinceComplete { get => _TimeSinceComplete; internal set => Set(ref _TimeSinceComplete, value); }
        public TimeSpan? TimeUntilDue { get => _TimeUntilDue; internal set => Set(ref _TimeUntilDue, value); }
        /// <summary>
        /// For example, 3 hours of periods against a 2-hour estimate gives 1.5. A null or zero
        /// estimate fails the lifted comparison and gives null.
        /// </summary>
        public double? EstimateRatio => Estimate > TimeSpan.Zero ? (double?)(TotalPeriodDuration.Ticks / (double)Estimate.Value.Ticks) : null;
        /// <summary>
        /// The lifted subtraction gives null with no estimate and can go negative: a 2-hour
        /// estimate with 3 hours logged gives minus 1 hour.
        /// </summary>
        public TimeSpan? EstimateRemaining => Estimate - TotalPeriodDuration;
        public Guid ItemId => AssociatedItem?.Id ?? Guid.Empty;
        public string ItemName => AssociatedItem?.Name;
        public Guid PersonId => AssociatedPerson?.Id ?? Guid.Empty;
        public string PersonName => AssociatedPerson?.Name;
        public int? CalendarDaysSinceComplete => CalendarDaysSince(Complete);
        public int? CalendarWeeksSinceComplete => CalendarWeeksSince(Complete);
        public int? CalendarMonthsSinceComplete => CalendarMonthsSince(Complete);
        /// <summary>
        /// Negating the "since" count keeps null as null when there is no due time.
        /// </summary>
        public int? CalendarDaysUntilDue => -CalendarDaysSince(Due);
        public int? CalendarWeeksUntilDue => -CalendarWeeksSince(Due);
        public int? CalendarMonthsUntilDue => -CalendarMonthsSince(Due);
        public ViewInterest WrapTarget => this;
    }
}
