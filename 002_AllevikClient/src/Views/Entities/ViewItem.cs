/*
 * Exposes one work item to the views: its name, notes and attribute values, totals over every
 * person's periods and interests on it, and My values limited to the proxy's own person. The
 * totals and the My values are read from the client proxy's collections on each access, so they
 * are never cached. Only the joined search text is cached, until ResetTextSearchText clears it.
 * Setters are internal and go through Set, which raises a change for the property and for all
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Allevik.Client.Views.Entities
{
    /// <summary>
    /// A work item; the My properties cover the interest and periods of the proxy's person.
    /// </summary>
    public class ViewItem : ViewItemAttributeValueContainerEntityBase, IViewItem
    {
        private string _Name;
        private string _Notes;
        /// <summary>
        /// Cache for TextSearchText; null means it is rebuilt on the next read.
        /// </summary>
        private string _TextSearchText;

        /// <summary>
        /// Null attribute dictionaries become empty ones, so the base class's
        /// ItemEnumeratedAttributeValues and ItemTextAttributeValues never see null; non-null ones
        /// are stored as given.
        /// </summary>
        public ViewItem(ClientProxy clientProxy, Guid id, string name, string notes, Dictionary<Guid, Guid> enumeratedAttributeValues, Dictionary<Guid, string> textAttributeValues)
            : base(clientProxy, id)
        {
            _Name = name;
            _Notes = notes;
            EnumeratedValues = enumeratedAttributeValues ?? new Dictionary<Guid, Guid>();
            TextValues = textAttributeValues ?? new Dictionary<Guid, string>();
        }

        /// <summary>
        /// Every person's periods on this item, whereas MyPeriods keeps only those of the proxy's
        /// person.
        /// </summary>
        protected override IEnumerable<IViewPeriod> OwnPeriods => PeriodsWhere(p => p.ItemId == Id);
        protected override IEnumerable<IViewInterest> OwnInterests => InterestsWhere(i => i.ItemId == Id);
        /// <summary>
        /// Looks up the single interest keyed by this item and the proxy's person; with none, the
        /// My interest properties below read null, zero or false.
        /// </summary>
        private IViewInterest MyInterest => ClientProxy.InterestsByItemPerson.TryGetValue((Id, ClientProxy.PersonId), out var interest) ? interest : null;
        private IEnumerable<IViewPeriod> MyPeriods => PeriodsWhere(p => p.ItemId == Id && p.PersonId == ClientProxy.PersonId);

        internal IEnumerable<IViewEnumerationValue> AssociatedEnumerationValues { get; set; }

        public string Name { get => _Name; internal set => Set(ref _Name, value); }
        public string Notes { get => _Notes; internal set => Set(ref _Notes, value); }
        /// <summary>
        /// The item's property texts in one string, for searching; rebuilt by ResetTextSearchText.
        /// </summary>
        public string TextSearchText => _TextSearchText ?? (_TextSearchText = string.Join(" ", TextValues.Values));
        /// <summary>
        /// Clearing the cache through Set raises TextSearchText and all properties, so bound views
        /// re-read the rebuilt text.
        /// </summary>
        internal void ResetTextSearchText() => Set(ref _TextSearchText, null, nameof(TextSearchText));

        public DateTime? MyComplete => MyInterest?.Complete;
        public DateTime? MyDue => MyInterest?.Due;
        /// <summary>
        /// With no interest, or an interest without an estimate, the estimate reads as zero rather
        /// than null.
        /// </summary>
        public TimeSpan MyEstimate => MyInterest?.Estimate ?? TimeSpan.Zero;
        public double? MyEstimateRatio => MyInterest?.EstimateRatio;
        public bool MyIsComplete => MyInterest?.IsComplete ?? false;
        public bool MyIsDue => MyInterest?.IsDue ?? false;
        public bool MyIsOverdue => MyInterest?.IsOverdue ?? false;
        public TimeSpan? MyTimeSinceComplete => MyInterest?.TimeSinceComplete;
        public TimeSpan? MyTimeUntilDue => MyInterest?.TimeUntilDue;
        public int? MyCalendarDaysSinceComplete => MyInterest?.CalendarDaysSinceComplete;
        public int? MyCalendarWeeksSinceComplete => MyInterest?.CalendarWeeksSinceComplete;
        public int? MyCalendarMonthsSinceComplete => MyInterest?.CalendarMonthsSinceComplete;
        public int? MyCalendarDaysUntilDue => MyInterest?.CalendarDaysUntilDue;
        public int? MyCalendarWeeksUntilDue => MyInterest?.CalendarWeeksUntilDue;
        public int? MyCalendarMonthsUntilDue => MyInterest?.CalendarMonthsUntilDue;
        /// <summary>
        /// Null when the person has no periods here, because Min over an empty nullable sequence
        /// gives null.
        /// </summary>
        public DateTime? MyEarliestPeriodStart => Min(MyPeriods.Select(p => (DateTime?)p.Start));
        public DateTime? MyLatestPeriodEnd => Max(MyPeriods.Select(p => (DateTime?)p.End));
        public TimeSpan? MyTimeSinceLatestPeriodEnd => Elapsed(MyLatestPeriodEnd);
        public int? MyCalendarDaysSinceLatestPeriodEnd => CalendarDaysSince(MyLatestPeriodEnd);
        public int? MyCalendarWeeksSinceLatestPeriodEnd => CalendarWeeksSince(MyLatestPeriodEnd);
        public int? MyCalendarMonthsSinceLatestPeriodEnd => CalendarMonthsSince(MyLatestPeriodEnd);
        public TimeSpan MyTotalPeriodDuration => Sum(MyPeriods);
        public double MyTotalPeriodHours => MyTotalPeriodDuration.TotalHours;
        /// <summary>
        /// For 1 h 20 min: 1.333 / 0.25 = 5.33, rounded to 5, times 0.25 gives 1.25; the tenths
        /// version gives 1.3.
        /// </summary>
        public double MyTotalPeriodHoursToQuarters => ToStep(MyTotalPeriodDuration, 0.25);
        public double MyTotalPeriodHoursToTenths => ToStep(MyTotalPeriodDuration, 0.1);
        public int MyTotalPeriods => MyPeriods.Count();
        /// <summary>
        /// Lets code holding the IViewItem interface reach this concrete object, as ViewPeriod and
        /// ViewPerson do for their attribute values.
        /// </summary>
        public ViewItem WrapTarget => this;
    }
}
