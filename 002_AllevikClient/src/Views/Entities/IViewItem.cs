/*
 * Declares read-only contracts for view items and the attribute-value container they share. Every
 * member is a get-only property, so consumers only read values. Any change has to come from the
 * implementing type, which reports it through INotifyPropertyChanged's PropertyChanged event.
 * Almost every property carries a ViewProperty attribute with sixteen positional arguments. In
 * order, these are a FilterIdType, a FilterOperation, flags, integers, an optional format string,
 * a step and a RoundingMode. IViewItem adds IWrapped<ViewItem> and IDisposable on top of the
 * container's two Guid-keyed dictionaries, so a holder of an instance should call Dispose when
 * finished with it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Allevik.Client.Views.Entities
{
    /// <summary>
    /// The contract combines the attribute dictionaries inherited from the container base with
    /// item-level dates, counts, durations and hour totals. Because IDisposable is part of the
    /// contract, code that stops using an instance should dispose it. PropertyChanged is the only
    /// signal that a get-only value here has moved.
    /// </summary>
    public interface IViewItem : IViewItemAttributeValueContainerEntityBase, IViewEntityBase, INotifyPropertyChanged, IWrapped<ViewItem>, IDisposable
    {
        #region ViewItem Extension Properties

        /// <summary>
        /// The nine Calendar* counts that follow share one attribute argument list, with a false
        /// third argument and 100 as the sixth. They return int?, so null is a possible value
        /// distinct from 0, and sorting or summing code has to handle it separately.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        int? CalendarDaysSinceLatestComplete { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        int? CalendarDaysSinceLatestPeriodEnd { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        int? CalendarDaysUntilEarliestDue { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        int? CalendarMonthsSinceLatestComplete { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        int? CalendarMonthsSinceLatestPeriodEnd { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        int? CalendarMonthsUntilEarliestDue { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        int? CalendarWeeksSinceLatestComplete { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        int? CalendarWeeksSinceLatestPeriodEnd { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        int? CalendarWeeksUntilEarliestDue { get; }
        /// <summary>
        /// The four DateTime? properties in this block set the third argument to true and the sixth
        /// to 135, unlike the int? counts. All of them may be null, so callers must check HasValue
        /// before reading a date.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 135, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        DateTime? EarliestDue { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 135, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        DateTime? EarliestPeriodStart { get; }
        /// <summary>
        /// Id is the only IViewItem property whose first attribute argument is FilterIdType.Item
        /// instead of FilterIdType.None. As a non-nullable Guid it always has a value, though
        /// Guid.Empty is not excluded by the type.
        /// </summary>
        [ViewProperty(FilterIdType.Item, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        Guid Id { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 135, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        DateTime? LatestComplete { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 135, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        DateTime? LatestPeriodEnd { get; }
        /// <summary>
        /// The My* int? counts repeat the attribute argument list of the Calendar* counts above
        /// exactly. Like them, they can be null and need the same null handling.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        int? MyCalendarDaysSinceComplete { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        int? MyCalendarDaysSinceLatestPeriodEnd { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        int? MyCalendarDaysUntilDue { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        int? MyCalendarMonthsSinceComplete { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        int? MyCalendarMonthsSinceLatestPeriodEnd { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        int? MyCalendarMonthsUntilDue { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        int? MyCalendarWeeksSinceComplete { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        int? MyCalendarWeeksSinceLatestPeriodEnd { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        int? MyCalendarWeeksUntilDue { get; }
        /// <summary>
        /// MyComplete, MyDue and MyEarliestPeriodStart use the same attribute arguments as the
        /// other DateTime? properties (third true, sixth 135) and may also be null.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 135, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        DateTime? MyComplete { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 135, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        DateTime? MyDue { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 135, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        DateTime? MyEarliestPeriodStart { get; }
        /// <summary>
        /// MyEstimate is a non-nullable TimeSpan, so callers always get a value, possibly
        /// TimeSpan.Zero, and never null. Its tenth argument is true and its sixth is 70, which it
        /// shares with TotalEstimate.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 70, false, false, null, true, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        TimeSpan MyEstimate { get; }
        /// <summary>
        /// Unlike MyEstimate, this ratio is double? and may be null, so arithmetic on it must first
        /// test HasValue.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        double? MyEstimateRatio { get; }
        /// <summary>
        /// These three bool flags set the twelfth attribute argument to true and the thirteenth to
        /// 0. Name shares the true twelfth argument but uses 1 as its thirteenth.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, false, 0, true, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        bool MyIsComplete { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, false, 0, true, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        bool MyIsDue { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, false, 0, true, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        bool MyIsOverdue { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 135, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        DateTime? MyLatestPeriodEnd { get; }
        /// <summary>
        /// The three TimeSpan? values here use 70 as the sixth argument but leave the tenth false,
        /// which separates them from the non-nullable MyEstimate and TotalEstimate.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 70, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        TimeSpan? MyTimeSinceComplete { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 70, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        TimeSpan? MyTimeSinceLatestPeriodEnd { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 70, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        TimeSpan? MyTimeUntilDue { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, true, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        TimeSpan MyTotalPeriodDuration { get; }
        /// <summary>
        /// The ninth argument "N4" is a standard .NET numeric format string: four decimal places
        /// with group separators. For example, 1234.5 renders as 1,234.5000 in a culture that uses
        /// comma grouping.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, "N4", true, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        double MyTotalPeriodHours { get; }
        /// <summary>
        /// The ToQuarters and ToTenths totals keep the step at 0 and the fourteenth argument true.
        /// This differs from the TotalPeriodHoursRound* properties further down, which set both.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, true, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        double MyTotalPeriodHoursToQuarters { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, true, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        double MyTotalPeriodHoursToTenths { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, true, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        int MyTotalPeriods { get; }
        /// <summary>
        /// Name is one of only two IViewItem properties with a true fourth argument. It uses 0 as
        /// its fifth argument, while TotalPeriodDuration uses 1 and every other property uses -1.
        /// It is also the only one here with a true seventh argument, and it carries the largest
        /// sixth value, 250.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, true, 0, 250, true, false, null, false, 0, true, 1, true, 0, RoundingMode.MidpointAwayFromZero)]
        string Name { get; }
        /// <summary>
        /// Notes sets the eighth argument to true, the same flag set on both attribute dictionaries
        /// in the container base.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, true, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        string Notes { get; }
        /// <summary>
        /// TextSearchText is the only IViewItem property with no ViewProperty attribute. Any code
        /// that picks properties by looking for that attribute will not see it.
        /// </summary>
        string TextSearchText { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 70, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        TimeSpan? TimeSinceLatestComplete { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 70, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        TimeSpan? TimeSinceLatestPeriodEnd { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 70, false, false, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        TimeSpan? TimeUntilEarliestDue { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 70, false, false, null, true, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        TimeSpan TotalEstimate { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, true, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        int TotalInterests { get; }
        /// <summary>
        /// TotalPeriodDuration pairs a true fourth argument with fifth 1 and eleventh 1. It is the
        /// only IViewItem property with a nonzero eleventh argument.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, true, 1, 100, false, false, null, true, 1, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        TimeSpan TotalPeriodDuration { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, "N4", true, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        double TotalPeriodHours { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, true, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        double TotalPeriodHoursToQuarters { get; }
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, true, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        double TotalPeriodHoursToTenths { get; }
        /// <summary>
        /// The six TotalPeriodHoursRound* properties differ from one another only in the step (0.25
        /// or 0.1) and the RoundingMode (TowardZero, MidpointAwayFromZero or AwayFromZero). All six
        /// set the third and fourteenth arguments to false, where the ToQuarters and ToTenths
        /// totals set them to true.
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
        /// TotalPeriods shares its attribute list with MyTotalPeriods. As a non-nullable int, an
        /// item with nothing to count still reports a number rather than null.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, true, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        int TotalPeriods { get; }

        #endregion ViewItem Extension Properties
    }

    /// <summary>
    /// This base contract is shared by IViewItem and IViewPeriod. It gives both the same two
    /// attribute-value dictionaries and the accessor for the wrapped container object.
    /// </summary>
    public interface IViewItemAttributeValueContainerEntityBase : IViewEntityBase, INotifyPropertyChanged
    {
        #region ViewItemAttributeValueContainerEntityBase Extension Properties

        /// <summary>
        /// The dictionary maps one Guid to another. Its first attribute argument is
        /// FilterIdType.EnumerationValue, the only such tag here. Being IReadOnlyDictionary, it
        /// offers no way for callers to add or remove entries, and each key appears at most once.
        /// </summary>
        [ViewProperty(FilterIdType.EnumerationValue, FilterOperation.None, false, false, -1, 100, false, true, null, false, 0, false, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        IReadOnlyDictionary<Guid, Guid> ItemEnumeratedAttributeValues { get; }
        /// <summary>
        /// This dictionary maps a Guid key to a string value. Unlike the enumerated dictionary, it
        /// sets the third and twelfth arguments to true.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, true, null, false, 0, true, 0, true, 0, RoundingMode.MidpointAwayFromZero)]
        IReadOnlyDictionary<Guid, string> ItemTextAttributeValues { get; }
        /// <summary>
        /// The accessor returns the underlying ViewItemAttributeValueContainerEntityBase. Like
        /// TextSearchText, it carries no ViewProperty attribute.
        /// </summary>
        ViewItemAttributeValueContainerEntityBase WrapViewItemAttributeValueContainerBaseTarget { get; }

        #endregion ViewItemAttributeValueContainerEntityBase Extension Properties
    }
}
