/*
 * Declares the read-only contract for one period in a view. It covers the period's Id; the Item,
 * Interest and Person Guids it refers to; start, end, due and completion times; durations; hour
 * totals in several rounded forms; and date parts such as DayOfMonth, WeekOfYear and Year. It
 * builds on IViewItemAttributeValueContainerEntityBase for the Guid-keyed attribute dictionaries,
 * reports changes through PropertyChanged, wraps a ViewPeriod and is disposable. Every property
 * declared here is get-only and tagged with a ViewProperty attribute, and the nullable types mark
 * which values may be absent.
 */
using System;
using System.ComponentModel;

namespace Allevik.Client.Views.Entities
{
    /// <summary>
    /// As with IViewItem, IDisposable is part of the contract, so code holding an instance should
    /// dispose it when done. PropertyChanged is the only way to learn that a value changed.
    /// </summary>
    public interface IViewPeriod : IViewItemAttributeValueContainerEntityBase, IViewEntityBase, INotifyPropertyChanged, IWrapped<ViewPeriod>, IDisposable
    {
        #region ViewPeriod Extension Properties

        /// <summary>
        /// The nullability follows the underlying dates. Counts tied to End are plain int, because
        /// End is a non-nullable DateTime. Counts tied to Complete or Due are int?, because
        /// Complete and Due are DateTime?.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        int? CalendarDaysSinceComplete { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        int CalendarDaysSinceEnd { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        int? CalendarDaysUntilDue { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        int? CalendarMonthsSinceComplete { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        int CalendarMonthsSinceEnd { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        int? CalendarMonthsUntilDue { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        int? CalendarWeeksSinceComplete { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        int CalendarWeeksSinceEnd { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        int? CalendarWeeksUntilDue { get; }
        /// <summary>
        /// Complete is the only property here whose fifth argument is set (2) while its fourth is
        /// false. It is nullable, so a period may report no completion time.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, 2, 100, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        DateTime? Complete { get; }
        /// <summary>
        /// The ninth argument "d" is the standard .NET short date pattern, so the rendered text
        /// depends on the current culture. Week uses the same pattern.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, "d", false, 0, true, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        DateTime Date { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, false, 0, true, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        int DayOfMonth { get; }
        /// <summary>
        /// DayOfWeek is the System.DayOfWeek enum, running from Sunday as 0 to Saturday as 6. It is
        /// the only property outside the rounding group whose fourteenth argument is false.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, false, 0, true, 0, false, 0, RoundingMode.MidpointAwayFromZero)]
        DayOfWeek DayOfWeek { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, false, 0, true, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        int DayOfYear { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        DateTime? Due { get; }
        /// <summary>
        /// Duration uses 3 as its fifth argument, after ItemName 0, PersonName 1 and Start 2. Like
        /// TotalPeriodDuration in IViewItem, it sets the tenth and eleventh arguments (true, 1).
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, true, 3, 70, false, false, null, true, 1, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        TimeSpan Duration { get; }
        /// <summary>
        /// End is non-nullable and shares a true seventh argument with Start. Every period
        /// therefore reports both ends.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 135, true, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        DateTime End { get; }
        /// <summary>
        /// Estimate and EstimateRemaining are TimeSpan?, and EstimateRatio is double?. Any of them
        /// may be null independently of Duration, which always has a value.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 70, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        TimeSpan? Estimate { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        double? EstimateRatio { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 70, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        TimeSpan? EstimateRemaining { get; }
        /// <summary>
        /// "N4" formats Hours with four decimal places, so for example 2.5 becomes 2.5000.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, "N4", true, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        double Hours { get; }
        /// <summary>
        /// These six rounded-hour properties mirror TotalPeriodHoursRound* in IViewItem. Only the
        /// step (0.25 or 0.1) and RoundingMode vary, and the third and fourteenth arguments are
        /// false.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, true, 0, false, 0, false, 0.25, RoundingMode.TowardZero)]
        double HoursRoundDownToQuarters { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, true, 0, false, 0, false, 0.1, RoundingMode.TowardZero)]
        double HoursRoundDownToTenths { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, true, 0, false, 0, false, 0.25, RoundingMode.MidpointAwayFromZero)]
        double HoursRoundToQuarters { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, true, 0, false, 0, false, 0.1, RoundingMode.MidpointAwayFromZero)]
        double HoursRoundToTenths { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, true, 0, false, 0, false, 0.25, RoundingMode.AwayFromZero)]
        double HoursRoundUpToQuarters { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, true, 0, false, 0, false, 0.1, RoundingMode.AwayFromZero)]
        double HoursRoundUpToTenths { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, true, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        double HoursToQuarters { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, true, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        double HoursToTenths { get; }
        /// <summary>
        /// Each Guid here carries a different FilterIdType: Period for Id, Interest for InterestId,
        /// Item for ItemId and Person for PersonId. InterestId is Guid?, so a period may have none.
        /// The three reference Guids set the eighth argument to true, while Id does not.
        /// </summary>
        [ViewProperty(FilterIdType.Period, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        Guid Id { get; }
        [ViewProperty(FilterIdType.Interest, FilterOperation.None, false, false, -1, 100, false, true, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        Guid? InterestId { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, false, 0, true, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        bool IsComplete { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, false, 0, true, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        bool IsDue { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, false, 0, true, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        bool IsOverdue { get; }
        [ViewProperty(FilterIdType.Item, FilterOperation.None, false, false, -1, 100, false, true, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        Guid ItemId { get; }
        /// <summary>
        /// ItemName takes fifth argument 0 and thirteenth 1, as Name does in IViewItem, but with
        /// 130 rather than 250 as its sixth argument.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, true, 0, 130, false, false, null, false, 0, true, 1, true, 0, RoundingMode.MidpointAwayFromZero)]
        string ItemName { get; }
        /// <summary>
        /// "MMM yyyy" is a .NET custom date format that shows the abbreviated month name followed
        /// by the four-digit year.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, "MMM yyyy", false, 0, true, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        DateTime Month { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, false, 0, true, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        int MonthOfYear { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, true, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        string Notes { get; }
        [ViewProperty(FilterIdType.Person, FilterOperation.None, false, false, -1, 100, false, true, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        Guid PersonId { get; }
        /// <summary>
        /// PersonName takes fifth argument 1, and Start takes 2 with 150 as the sixth and a true
        /// seventh. ItemName, PersonName, Start and Duration are the only properties here with a
        /// true fourth argument.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, true, 1, 100, false, false, null, false, 0, true, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        string PersonName { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, true, 2, 150, true, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        DateTime Start { get; }
        /// <summary>
        /// TimeSinceEnd is a plain TimeSpan because End always exists. TimeSinceComplete and
        /// TimeUntilDue are nullable to match Complete and Due.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 70, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        TimeSpan? TimeSinceComplete { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 70, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        TimeSpan TimeSinceEnd { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 70, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        TimeSpan? TimeUntilDue { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, "d", false, 0, true, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        DateTime Week { get; }
        /// <summary>
        /// WeekOfMonth, WeekOfYear and Year, like the other date-part properties, set the twelfth
        /// argument to true with thirteenth 0.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, false, 0, true, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        int WeekOfMonth { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, false, 0, true, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        int WeekOfYear { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, false, 0, true, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        int Year { get; }

        #endregion ViewPeriod Extension Properties
    }
}
