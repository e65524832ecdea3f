/*
 * Describes a person as a set of read-only values for a view: dates, time spans and counts, plus
 * totals of period hours in several rounded forms. Each property carries a ViewProperty attribute
 * whose positional arguments hold that property's own settings. Implementers must also raise
 * INotifyPropertyChanged, expose the wrapped ViewPerson through IWrapped<ViewPerson>, and support
 * Dispose. RoundingMode, declared after the interface, names the three rounding choices that the
 * rounding-hour properties pass to their attribute.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;


namespace Allevik.Client.Views.Entities
{
    /// <summary>
    /// <para>Provides source and loading information for the ViewPerson entity.</para>
    /// </summary>
    public interface IViewPerson : IViewItemAttributeValueContainerEntityBase, IViewEntityBase, INotifyPropertyChanged, IWrapped<ViewPerson>, IDisposable
    {
        /// <summary>
        /// The nine calendar counts share one attribute setting and are nullable int, so null
        /// stands for "no value" apart from a count of zero, and callers must check HasValue before
        /// doing arithmetic with them.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false)]
        int? CalendarDaysSinceLatestComplete { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false)]
        int? CalendarDaysSinceLatestPeriodEnd { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false)]
        int? CalendarDaysUntilEarliestDue { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false)]
        int? CalendarMonthsSinceLatestComplete { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false)]
        int? CalendarMonthsSinceLatestPeriodEnd { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false)]
        int? CalendarMonthsUntilEarliestDue { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false)]
        int? CalendarWeeksSinceLatestComplete { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false)]
        int? CalendarWeeksSinceLatestPeriodEnd { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false)]
        int? CalendarWeeksUntilEarliestDue { get; }

        /// <summary>
        /// The date properties pass true as third argument and 135 as sixth, where the calendar
        /// counts pass false and 100; editing one attribute changes only that property's settings.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 135, false, false, null, false, 0, false)]
        DateTime? EarliestDue { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 135, false, false, null, false, 0, false)]
        DateTime? EarliestPeriodStart { get; }

        /// <summary>
        /// Id and ItemId are the only two properties whose FilterIdType is not None, Person here
        /// and Item below.
        /// </summary>
        [ViewProperty(FilterIdType.Person, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false)]
        Guid Id { get; }

        /// <summary>
        /// IsAway passes true as its last argument, as do ItemName and Name; every other property
        /// passes false in that position.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, false, 0, true)]
        bool IsAway { get; }
        /// <summary>
        /// ItemId is nullable, unlike Id, so a person can be exposed with no item, and ItemName, a
        /// string, can likewise be null.
        /// </summary>
        [ViewProperty(FilterIdType.Item, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false)]
        Guid? ItemId { get; }

        /// <summary>
        /// ItemName passes a thirteenth argument, 1, which the twelve-argument attributes on the
        /// other properties omit.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, false, 0, true, 1)]
        string ItemName { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 135, false, false, null, false, 0, false)]
        DateTime? LatestComplete { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 135, false, false, null, false, 0, false)]
        DateTime? LatestPeriodEnd { get; }

        /// <summary>
        /// Name is the only property that passes true as fourth argument, 0 rather than -1 as
        /// fifth, and true as seventh.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, true, 0, 100, true, false, null, false, 0, true)]
        string Name { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 70, false, false, null, false, 0, false)]
        TimeSpan? TimeSinceLatestComplete { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 70, false, false, null, false, 0, false)]
        TimeSpan? TimeSinceLatestPeriodEnd { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 70, false, false, null, false, 0, false)]
        TimeSpan? TimeUntilEarliestDue { get; }

        /// <summary>
        /// The totals from here through TotalPeriods are non-nullable, so they cannot signal
        /// absence with null, and all of them pass true as tenth argument; TotalPeriodDuration also
        /// passes 1 as eleventh.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 70, false, false, null, true, 0, false)]
        TimeSpan TotalEstimate { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, true, 0, false)]
        int TotalInterests { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 70, false, false, null, true, 1, false)]
        TimeSpan TotalPeriodDuration { get; }

        /// <summary>
        /// "N4" is the standard .NET numeric format string for four decimal places with group
        /// separators, so 1234.5 reads 1,234.5000 in an English culture.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, "N4", true, 0, false)]
        double TotalPeriodHours { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, true, 0, false)]
        double TotalPeriodHoursToQuarters { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, true, 0, false)]
        double TotalPeriodHoursToTenths { get; }

        /// <summary>
        /// The six rounding properties pass sixteen arguments, ending with a step and a
        /// RoundingMode: 0.25 for each Quarters variant and 0.1 for each Tenths one. TowardZero
        /// truncates, so at whole-number scale 1.9 becomes 1 and -1.9 becomes -1.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, true, 0, false, 0, false, 0.25, RoundingMode.TowardZero)]
        double TotalPeriodHoursRoundDownToQuarters { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, true, 0, false, 0, false, 0.1, RoundingMode.TowardZero)]
        double TotalPeriodHoursRoundDownToTenths { get; }
        /// <summary>
        /// MidpointAwayFromZero differs from banker's rounding only at an exact half: 2.5 goes to 3
        /// and -2.5 to -3, where banker's rounding gives 2 and -2.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, true, 0, false, 0, false, 0.25, RoundingMode.MidpointAwayFromZero)]
        double TotalPeriodHoursRoundToQuarters { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, true, 0, false, 0, false, 0.1, RoundingMode.MidpointAwayFromZero)]
        double TotalPeriodHoursRoundToTenths { get; }
        /// <summary>
        /// AwayFromZero pushes any fraction outward, so 1.1 becomes 2 and -1.1 becomes -2. All six
        /// rounding properties pass false as third argument, unlike the Quarters and Tenths totals
        /// above them.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, true, 0, false, 0, false, 0.25, RoundingMode.AwayFromZero)]
        double TotalPeriodHoursRoundUpToQuarters { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, true, 0, false, 0, false, 0.1, RoundingMode.AwayFromZero)]
        double TotalPeriodHoursRoundUpToTenths { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, true, 0, false)]
        int TotalPeriods { get; }

        /// <summary>
        /// WentAway is nullable while IsAway is a plain bool, and the interface does not require
        /// WentAway to have a value when IsAway is true.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, false, 0, false)]
        DateTime? WentAway { get; }
    }

    /// <summary>
    /// Suggestion for rounding when "rounding" 
    /// </summary>
    public enum RoundingMode
        : int
    {
        /// <summary>
        /// When a number is halfway between two others, it is rounded toward the nearest number that is away from zero. 
        /// </summary>
        MidpointAwayFromZero = 0,
        /// <summary>
        /// Round away from zero.
        /// </summary>
        AwayFromZero = 1,
        /// <summary>
        /// Round towards zero; means the same as Math.truncate(value)
        /// </summary>
        TowardZero = 2
    }
}
