/*
 * Declares a read-only contract for a view row of an enumeration value. Every member is a getter,
 * and each carries a ViewProperty attribute whose sixteen positional arguments are the only
 * per-column metadata in this interface. Implementers also provide change notification through
 * INotifyPropertyChanged, a wrapped ViewEnumerationValue through IWrapped, and disposal. Code
 * holding this interface can therefore subscribe to updates and must release the object when done.
 * Identifier, name, date, time-span and total members all use the same attribute shape, which
 * opens with a FilterIdType and ends with a RoundingMode.
 */
using System;
using System.ComponentModel;

namespace Allevik.Client.Views.Entities
{
    /// <summary>
    /// No setters are declared, so callers can only read values through this interface.
    /// PropertyChanged is the only way this contract lets its consumers learn that a value has
    /// changed.
    /// </summary>
    public interface IViewEnumerationValue : IViewEntityBase, INotifyPropertyChanged, IWrapped<ViewEnumerationValue>, IDisposable
    {
        /// <summary>
        /// AttributeId and Id are the only members tagged with a FilterIdType other than None:
        /// Attribute here and EnumerationValue on Id. AttributeId is also the only member with true
        /// in the eighth argument.
        /// </summary>
        [ViewProperty(FilterIdType.Attribute, FilterOperation.None, false, false, -1, 100, false, true, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Guid AttributeId { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, false, 0, true, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        string AttributeName { get; }

        /// <summary>
        /// The nine Calendar* counts are nullable ints that pass identical attribute arguments, so
        /// a change to how one is described normally has to be repeated across all nine. A null
        /// result means no value is available and must not be read as zero.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Nullable<int> CalendarDaysSinceLatestComplete { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Nullable<int> CalendarDaysSinceLatestPeriodEnd { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Nullable<int> CalendarDaysUntilEarliestDue { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Nullable<int> CalendarMonthsSinceLatestComplete { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Nullable<int> CalendarMonthsSinceLatestPeriodEnd { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Nullable<int> CalendarMonthsUntilEarliestDue { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Nullable<int> CalendarWeeksSinceLatestComplete { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Nullable<int> CalendarWeeksSinceLatestPeriodEnd { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Nullable<int> CalendarWeeksUntilEarliestDue { get; }

        /// <summary>
        /// The four DateTime members share one attribute shape. It differs from the Calendar*
        /// counts only in the third argument, which is true here, and the sixth, which is 135
        /// instead of 100.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 135, false, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Nullable<System.DateTime> EarliestDue { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 135, false, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Nullable<System.DateTime> EarliestPeriodStart { get; }

        [ViewProperty(FilterIdType.EnumerationValue, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Guid Id { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 135, false, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Nullable<System.DateTime> LatestComplete { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 135, false, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Nullable<System.DateTime> LatestPeriodEnd { get; }

        /// <summary>
        /// Name is the only member with true in the seventh argument, 150 in the sixth and 1 in the
        /// thirteenth. Its fourth and fifth arguments, true and 0, start a sequence that TotalItems
        /// (1) and TotalPeriodDuration (2) continue. Every member whose fourth argument is false
        /// passes -1 in the fifth.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, true, 0, 150, true, false, null, false, 0, true, 1, true, 0d, RoundingMode.MidpointAwayFromZero)]
        string Name { get; }

        /// <summary>
        /// These nullable spans and TotalEstimate pass 70 in the sixth argument.
        /// TotalPeriodDuration, the remaining TimeSpan member, passes 100 instead.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 70, false, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Nullable<System.TimeSpan> TimeSinceLatestComplete { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 70, false, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Nullable<System.TimeSpan> TimeSinceLatestPeriodEnd { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 70, false, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Nullable<System.TimeSpan> TimeUntilEarliestDue { get; }

        /// <summary>
        /// From TotalEstimate to the end of the interface, every member is non-nullable and passes
        /// true as the tenth argument. No member above this point does.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 70, false, false, null, true, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.TimeSpan TotalEstimate { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, true, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        int TotalInterests { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, true, true, 1, 100, false, false, null, true, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        int TotalItems { get; }

        /// <summary>
        /// TotalPeriodDuration is the only member with 1 in the eleventh argument; every other
        /// member passes 0.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, true, 2, 100, false, false, null, true, 1, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.TimeSpan TotalPeriodDuration { get; }

        /// <summary>
        /// TotalPeriodHours is the only member whose ninth argument is a string rather than null.
        /// "N4" matches the standard .NET numeric format with four decimals and group separators,
        /// under which 1234.5 renders as 1,234.5000.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, "N4", true, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        double TotalPeriodHours { get; }

        /// <summary>
        /// ToQuarters and ToTenths keep true in the third argument and a 0d step, as the ordinary
        /// totals do, so their attribute values differ from those of the six Round* variants below.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, true, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        double TotalPeriodHoursToQuarters { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, true, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        double TotalPeriodHoursToTenths { get; }

        /// <summary>
        /// The six Round* variants differ from one another only in the last two arguments. Each
        /// pairs a step of 0.25 or 0.1 with TowardZero, MidpointAwayFromZero or AwayFromZero,
        /// covering all three modes for both steps. They are also the only members with false in
        /// the fourteenth argument, and all of them pass false as the third.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, true, 0, false, 0, false, 0.25, RoundingMode.TowardZero)]
        double TotalPeriodHoursRoundDownToQuarters { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, true, 0, false, 0, false, 0.1, RoundingMode.TowardZero)]
        double TotalPeriodHoursRoundDownToTenths { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, true, 0, false, 0, false, 0.25, RoundingMode.MidpointAwayFromZero)]
        double TotalPeriodHoursRoundToQuarters { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, true, 0, false, 0, false, 0.1, RoundingMode.MidpointAwayFromZero)]
        double TotalPeriodHoursRoundToTenths { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, true, 0, false, 0, false, 0.25, RoundingMode.AwayFromZero)]
        double TotalPeriodHoursRoundUpToQuarters { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, true, 0, false, 0, false, 0.1, RoundingMode.AwayFromZero)]
        double TotalPeriodHoursRoundUpToTenths { get; }

        /// <summary>
        /// TotalPeriods passes exactly the same attribute arguments as TotalInterests.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, true, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        int TotalPeriods { get; }
    }
}
