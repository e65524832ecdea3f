/*
 * Represents one stretch of a person's time on an item, with its own start, end and notes and with
 * values borrowed from the linked item, person and interest. SetAssociatedEntitiesAsync fills
 * those links from the proxy's processing frame; until then, the item and person fields read as
 * empty ids and null names. Attribute values come from the linked item, and completion, due and
 * estimate values come from the linked interest. The hours and calendar fields derive from Start
 * and End. Calendar counts compare against LocalNow, which RecalculateCalendarProperties advances.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace Allevik.Client.Views.Entities
{
    /// <summary>
    /// A time slice; completion, due and estimate come from the interest of its item and person.
    /// </summary>
    public class ViewPeriod : ViewItemAttributeValueContainerEntityBase, IViewPeriod
    {
        private DateTime _Start;
        private DateTime _End;
        private string _Notes;
        /// <summary>
        /// Stored rather than derived; it changes only through its internal setter.
        /// </summary>
        private TimeSpan _TimeSinceEnd;
        private IViewItem _AssociatedItem;
        private IViewInterest _AssociatedInterest;

        public ViewPeriod(ClientProxy clientProxy, Guid id, DateTime start, DateTime end, string notes)
            : base(clientProxy, id)
        {
            _Start = start;
            _End = end;
            _Notes = notes;
        }

        /// <summary>
        /// Raises a change for all properties, since most of this period's values read through the
        /// link.
        /// </summary>
        internal IViewItem AssociatedItem { get => _AssociatedItem; set => Set(ref _AssociatedItem, value, string.Empty); }
        internal IViewInterest AssociatedInterest { get => _AssociatedInterest; set => Set(ref _AssociatedInterest, value, string.Empty); }
        internal IViewPerson AssociatedPerson { get; private set; }

        /// <summary>
        /// Links the period to its item, person and interest as the frame being processed holds them.
        /// </summary>
        internal Task SetAssociatedEntitiesAsync()
        {
            // The frame's correlation for this period gives the item and person ids.
            var correlation = ClientProxy.ProcessingFrame.Periods[Id];
            AssociatedPerson = ClientProxy.PeopleById[correlation.PersonId];
            // An absent interest leaves null, so the interest-based values read null or false.
            ClientProxy.InterestsByItemPerson.TryGetValue((correlation.ItemId, correlation.PersonId), out var interest);
            // Set on the field without an event; the AssociatedItem assignment below then raises
            // all properties once, covering the person and interest too, so it has to stay last.
            _AssociatedInterest = interest;
            AssociatedItem = ClientProxy.ItemsById[correlation.ItemId];
            return Task.CompletedTask;
        }

        protected override ViewItemAttributeValueContainerEntityBase AttributeValueSource => AssociatedItem?.WrapTarget;

        /// <summary>
        /// Sets LocalNow and raises all properties, so every calendar count is re-read against the
        /// new time.
        /// </summary>
        internal void RecalculateCalendarProperties(DateTime localNow) => Set(ref LocalNow, localNow, string.Empty);

        public DateTime Start { get => _Start; internal set => Set(ref _Start, value); }
        public DateTime End { get => _End; internal set => Set(ref _End, value); }
        public string Notes { get => _Notes; internal set => Set(ref _Notes, value); }
        public TimeSpan TimeSinceEnd { get => _TimeSinceEnd; internal set => Set(ref _TimeSinceEnd, value); }
        /// <summary>
        /// End minus Start; the Hours values and their rounded forms all derive from it.
        /// </summary>
        public TimeSpan Duration => End - Start;
        public double Hours => Duration.TotalHours;
        public double HoursToQuarters => ToStep(Duration, 0.25);
        public double HoursToTenths => ToStep(Duration, 0.1);
        /// <summary>
        /// Reports round these per bucket by their attribute's RoundingUnit and RoundingMode.
        /// </summary>
        public double HoursRoundDownToQuarters => Hours;
        public double HoursRoundDownToTenths => Hours;
        public double HoursRoundToQuarters => Hours;
        public double HoursRoundToTenths => Hours;
        public double HoursRoundUpToQuarters => Hours;
        public double HoursRoundUpToTenths => Hours;
        /// <summary>
        /// Guid.Empty when the period is not linked to an item.
        /// </summary>
        public Guid ItemId => AssociatedItem?.Id ?? Guid.Empty;
        public string ItemName => AssociatedItem?.Name;
        public Guid PersonId => AssociatedPerson?.Id ?? Guid.Empty;
        public string PersonName => AssociatedPerson?.Name;
        public Guid? InterestId => AssociatedInterest?.Id;
        public DateTime? Complete => AssociatedInterest?.Complete;
        public DateTime? Due => AssociatedInterest?.Due;
        public TimeSpan? Estimate => AssociatedInterest?.Estimate;
        public double? EstimateRatio => AssociatedInterest?.EstimateRatio;
        public TimeSpan? EstimateRemaining => AssociatedInterest?.EstimateRemaining;
        public bool IsComplete => AssociatedInterest?.IsComplete ?? false;
        public bool IsDue => AssociatedInterest?.IsDue ?? false;
        public bool IsOverdue => AssociatedInterest?.IsOverdue ?? false;
        public TimeSpan? TimeSinceComplete => AssociatedInterest?.TimeSinceComplete;
        public TimeSpan? TimeUntilDue => AssociatedInterest?.TimeUntilDue;
        /// <summary>
        /// Computed here from Complete against this period's LocalNow, not taken from the interest.
        /// </summary>
        public int? CalendarDaysSinceComplete => CalendarDaysSince(Complete);
        public int? CalendarWeeksSinceComplete => CalendarWeeksSince(Complete);
        public int? CalendarMonthsSinceComplete => CalendarMonthsSince(Complete);
        public int? CalendarDaysUntilDue => -CalendarDaysSince(Due);
        public int? CalendarWeeksUntilDue => -CalendarWeeksSince(Due);
        public int? CalendarMonthsUntilDue => -CalendarMonthsSince(Due);
        /// <summary>
        /// End is never null, so the count always has a value and Value does not throw.
        /// </summary>
        public int CalendarDaysSinceEnd => CalendarDaysSince(End).Value;
        public int CalendarWeeksSinceEnd => CalendarWeeksSince(End).Value;
        public int CalendarMonthsSinceEnd => CalendarMonthsSince(End).Value;
        /// <summary>
        /// The calendar fields of the local start.
        /// </summary>
        public DateTime Date => Start.ToLocalTime().Date;
        public int DayOfMonth => Date.Day;
        public DayOfWeek DayOfWeek => Date.DayOfWeek;
        public int DayOfYear => Date.DayOfYear;
        public DateTime Week => WeekStart(Date);
        /// <summary>
        /// Week number within the month, counted from Sunday: if the 1st is a Wednesday (3), day 5
        /// gives (5 + 3 - 1) / 7 + 1 = 2, because that Sunday opens the second week.
        /// </summary>
        public int WeekOfMonth => (Date.Day + (int)new DateTime(Date.Year, Date.Month, 1).DayOfWeek - 1) / 7 + 1;
        /// <summary>
        /// Follows the current culture's week rule and first day of the week, unlike WeekOfMonth.
        /// </summary>
        public int WeekOfYear => CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(Date, CultureInfo.CurrentCulture.DateTimeFormat.CalendarWeekRule, CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek);
        /// <summary>
        /// First day of the month of the local start, so periods in the same month share one value.
        /// </summary>
        public DateTime Month => new DateTime(Date.Year, Date.Month, 1);
        public int MonthOfYear => Date.Month;
        public int Year => Date.Year;
        public ViewPeriod WrapTarget => this;
    }
}
