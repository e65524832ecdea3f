/*
 * Holds what every view entity shares: change notification that the client proxy can switch off,
 * an item's attribute value dictionaries, and the derived totals and calendar counts. Subclasses
 * choose which periods and interests count as their own and which entity supplies attribute
 * values. A period or person with no item gets empty dictionaries. Derived values are computed on
 * each read by scanning the proxy's Periods and Interests, so raising a change for all properties
 * is enough to refresh them. Elapsed times use the live UTC clock, while the calendar counts
 * compare against LocalNow.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Allevik.Client.Views.Entities
{
    /// <summary>
    /// Shared base of the view entities: change notification, the item attribute values (an
    /// item's own, or those of the item another entity belongs to) and the calendar and hour
    /// arithmetic of the derived properties, which read the client proxy's current entities.
    /// </summary>
    public abstract class ViewItemAttributeValueContainerEntityBase : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Shared empty results for entities whose attribute source is null, so readers never get
        /// null.
        /// </summary>
        private static readonly IReadOnlyDictionary<Guid, Guid> NoEnumeratedValues = new Dictionary<Guid, Guid>();
        private static readonly IReadOnlyDictionary<Guid, string> NoTextValues = new Dictionary<Guid, string>();

        internal ClientProxy ClientProxy { get; }
        /// <summary>
        /// The Reset methods replace this dictionary; SetItemTextAttributeValue changes TextValues
        /// in place.
        /// </summary>
        internal Dictionary<Guid, Guid> EnumeratedValues = new Dictionary<Guid, Guid>();
        internal Dictionary<Guid, string> TextValues = new Dictionary<Guid, string>();
        /// <summary>
        /// Local time of the last recalculation, the basis of the calendar properties.
        /// </summary>
        protected DateTime LocalNow = DateTime.Now;

        protected ViewItemAttributeValueContainerEntityBase(ClientProxy clientProxy, Guid id)
        {
            ClientProxy = clientProxy;
            Id = id;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Events go out when the proxy enables them or when there is no proxy; with events
            // disabled, values still change but no subscriber is told.
            if (ClientProxy?.AreEntityPropertyChangeEventsEnabled ?? true)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Sets a stored value and tells every derived property to be read again.
        /// </summary>
        protected void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            OnPropertyChanged(propertyName);
            // By the PropertyChangedEventArgs convention an empty name means every property
            // changed, which refreshes the derived values that read the stored field.
            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Drops all subscribers at once; Dispose relies on this.
        /// </summary>
        public void ClearPropertyChangedEventHandlers() => PropertyChanged = null;

        public virtual void Dispose() => ClearPropertyChangedEventHandlers();

        /// <summary>
        /// Always 1 for a single entity; summing it over entities gives their number.
        /// </summary>
        public int Count => 1;
        public Guid Id { get; }

        /// <summary>
        /// The entity whose attribute values this one shows.
        /// </summary>
        protected virtual ViewItemAttributeValueContainerEntityBase AttributeValueSource => this;

        /// <summary>
        /// Reads through AttributeValueSource, so periods and people show their item's values.
        /// </summary>
        public IReadOnlyDictionary<Guid, Guid> ItemEnumeratedAttributeValues => AttributeValueSource?.EnumeratedValues ?? NoEnumeratedValues;
        public IReadOnlyDictionary<Guid, string> ItemTextAttributeValues => AttributeValueSource?.TextValues ?? NoTextValues;
        public ViewItemAttributeValueContainerEntityBase WrapViewItemAttributeValueContainerBaseTarget => this;

        internal void SetItemTextAttributeValue(Guid attributeId, string value)
        {
            TextValues[attributeId] = value;
            // Raises only ItemTextAttributeValues, not all properties, so ViewItem's cached
            // TextSearchText stays as it is until ResetTextSearchText is called.
            OnPropertyChanged(nameof(ItemTextAttributeValues));
        }

        /// <summary>
        /// Copies the given dictionary so later edits by the caller do not show through; assigning
        /// the new instance raises ItemEnumeratedAttributeValues and all properties.
        /// </summary>
        internal void ResetItemEnumeratedAttributeValues(Dictionary<Guid, Guid> values) => Set(ref EnumeratedValues, new Dictionary<Guid, Guid>(values), nameof(ItemEnumeratedAttributeValues));

        internal void ResetItemTextAttributeValues(Dictionary<Guid, string> values) => Set(ref TextValues, new Dictionary<Guid, string>(values), nameof(ItemTextAttributeValues));

        #region Derived values

        /// <summary>
        /// ToList takes a snapshot, so each call scans all of the proxy's periods once and the
        /// caller enumerates a fixed list.
        /// </summary>
        protected IEnumerable<IViewPeriod> PeriodsWhere(Func<IViewPeriod, bool> predicate) => ClientProxy.Periods.Where(predicate).ToList();
        protected IEnumerable<IViewInterest> InterestsWhere(Func<IViewInterest, bool> predicate) => ClientProxy.Interests.Where(predicate).ToList();

        protected static TimeSpan Sum(IEnumerable<IViewPeriod> periods) => new TimeSpan(periods.Sum(p => p.Duration.Ticks));
        /// <summary>
        /// Interests without an estimate add zero.
        /// </summary>
        protected static TimeSpan SumEstimates(IEnumerable<IViewInterest> interests) => new TimeSpan(interests.Sum(i => i.Estimate?.Ticks ?? 0));
        /// <summary>
        /// Nulls are dropped, and an empty sequence gives null rather than throwing, as LINQ's Min
        /// and Max do for nullable types.
        /// </summary>
        protected static DateTime? Min(IEnumerable<DateTime?> values) => values.Where(v => v != null).Min();
        protected static DateTime? Max(IEnumerable<DateTime?> values) => values.Where(v => v != null).Max();

        /// <summary>
        /// Hours rounded to the nearest step, a midpoint away from zero.
        /// </summary>
        protected static double ToStep(TimeSpan duration, double step) => Math.Round(duration.TotalHours / step, MidpointRounding.AwayFromZero) * step;

        /// <summary>
        /// Uses the live UTC clock, unlike the calendar counts, which use LocalNow.
        /// </summary>
        protected static TimeSpan? Elapsed(DateTime? utc) => utc == null ? null : (TimeSpan?)(DateTime.UtcNow - utc.Value);
        protected static TimeSpan? Remaining(DateTime? utc) => utc == null ? null : (TimeSpan?)(utc.Value - DateTime.UtcNow);

        /// <summary>
        /// Local calendar days, weeks (from the culture's first day of the week) or months from
        /// the given time to the last recalculation; negative for a time after it.
        /// </summary>
        protected int? CalendarDaysSince(DateTime? utc) => utc == null ? null : (int?)(LocalNow.Date - utc.Value.ToLocalTime().Date).Days;
        /// <summary>
        /// Example with weeks starting Monday: now on a Wednesday and the time on the Sunday
        /// before. The week starts are this Monday and the Monday six days before that Sunday, 7
        /// days apart, giving 1.
        /// </summary>
        protected int? CalendarWeeksSince(DateTime? utc) => utc == null ? null : (int?)((WeekStart(LocalNow) - WeekStart(utc.Value.ToLocalTime())).Days / 7);
        protected int? CalendarMonthsSince(DateTime? utc)
        {
            if (utc == null) return null;
            var local = utc.Value.ToLocalTime();
            // Counts month boundaries only, whatever the days: now in January and the time in the
            // November of the year before gives 12 + 1 - 11 = 2.
            return (LocalNow.Year - local.Year) * 12 + LocalNow.Month - local.Month;
        }

        protected static DateTime WeekStart(DateTime local)
        {
            var date = local.Date;
            // Steps back to the culture's first day of the week; adding 7 before the modulo keeps
            // the offset in 0 to 6. With Monday first, a Sunday (0) gives (0 - 1 + 7) % 7 = 6 days
            // back.
            return date.AddDays(-(((int)date.DayOfWeek - (int)CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek + 7) % 7));
        }

        #endregion

        #region Totals over the entity's own periods and interests

        /// <summary>
        /// No periods or interests by default, so the totals read zero, null or empty unless a
        /// subclass overrides these.
        /// </summary>
        protected virtual IEnumerable<IViewPeriod> OwnPeriods => new IViewPeriod[0];
        protected virtual IEnumerable<IViewInterest> OwnInterests => new IViewInterest[0];

        /// <summary>
        /// Each total reads OwnPeriods again, so each one rescans the proxy's periods.
        /// </summary>
        public TimeSpan TotalPeriodDuration => Sum(OwnPeriods);
        public double TotalPeriodHours => TotalPeriodDuration.TotalHours;
        public double TotalPeriodHoursToQuarters => ToStep(TotalPeriodDuration, 0.25);
        public double TotalPeriodHoursToTenths => ToStep(TotalPeriodDuration, 0.1);
        /// <summary>
        /// Reports round these per bucket by their attribute's RoundingUnit and RoundingMode.
        /// </summary>
        public double TotalPeriodHoursRoundDownToQuarters => TotalPeriodHours;
        public double TotalPeriodHoursRoundDownToTenths => TotalPeriodHours;
        public double TotalPeriodHoursRoundToQuarters => TotalPeriodHours;
        public double TotalPeriodHoursRoundToTenths => TotalPeriodHours;
        public double TotalPeriodHoursRoundUpToQuarters => TotalPeriodHours;
        public double TotalPeriodHoursRoundUpToTenths => TotalPeriodHours;
        public int TotalPeriods => OwnPeriods.Count();
        public DateTime? EarliestPeriodStart => Min(OwnPeriods.Select(p => (DateTime?)p.Start));
        public DateTime? LatestPeriodEnd => Max(OwnPeriods.Select(p => (DateTime?)p.End));
        public TimeSpan? TimeSinceLatestPeriodEnd => Elapsed(LatestPeriodEnd);
        public int? CalendarDaysSinceLatestPeriodEnd => CalendarDaysSince(LatestPeriodEnd);
        public int? CalendarWeeksSinceLatestPeriodEnd => CalendarWeeksSince(LatestPeriodEnd);
        public int? CalendarMonthsSinceLatestPeriodEnd => CalendarMonthsSince(LatestPeriodEnd);

        public TimeSpan TotalEstimate => SumEstimates(OwnInterests);
        public int TotalInterests => OwnInterests.Count();
        public DateTime? EarliestDue => Min(OwnInterests.Select(i => i.Due));
        public DateTime? LatestComplete => Max(OwnInterests.Select(i => i.Complete));
        public TimeSpan? TimeSinceLatestComplete => Elapsed(LatestComplete);
        public TimeSpan? TimeUntilEarliestDue => Remaining(EarliestDue);
        public int? CalendarDaysSinceLatestComplete => CalendarDaysSince(LatestComplete);
        public int? CalendarWeeksSinceLatestComplete => CalendarWeeksSince(LatestComplete);
        public int? CalendarMonthsSinceLatestComplete => CalendarMonthsSince(LatestComplete);
        /// <summary>
        /// Negating a null keeps it null; a due time three local days ahead gives a since count of
        /// -3, so until gives 3.
        /// </summary>
        public int? CalendarDaysUntilEarliestDue => -CalendarDaysSince(EarliestDue);
        public int? CalendarWeeksUntilEarliestDue => -CalendarWeeksSince(EarliestDue);
        public int? CalendarMonthsUntilEarliestDue => -CalendarMonthsSince(EarliestDue);

        #endregion
    }
}
