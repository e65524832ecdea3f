/*
 * Declares the read-only contract for a view row of an interest. Alongside the interest's own Id,
 * it exposes the Guid members ItemId and PersonId with their names, due and completion dates,
 * estimates, and period totals. Implementers must provide change notification, disposal, the
 * wrapped ViewInterest, and the members of IViewItemAttributeValueContainerEntityBase. Each getter
 * carries a ViewProperty attribute in the same sixteen-argument shape used by the
 * enumeration-value view. The TotalPeriodHours* and TotalPeriods members repeat that view's
 * attribute values, while TotalPeriodDuration differs.
 */
using System;
using System.ComponentModel;

namespace Allevik.Client.Views.Entities
{
    /// <summary>
    /// Unlike IViewEnumerationValue, this interface also inherits
    /// IViewItemAttributeValueContainerEntityBase, so an implementer owes that contract's members
    /// on top of the getters declared here. No setters are declared.
    /// </summary>
    public interface IViewInterest : IViewItemAttributeValueContainerEntityBase, IViewEntityBase, INotifyPropertyChanged, IWrapped<ViewInterest>, IDisposable
    {
        /// <summary>
        /// The nine nullable Calendar* counts are measured against Complete, LatestPeriodEnd and
        /// Due rather than the Earliest/Latest forms used by the enumeration-value view. All nine
        /// pass identical attribute arguments. A null means no value is available and must not be
        /// read as zero.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Nullable<int> CalendarDaysSinceComplete { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Nullable<int> CalendarDaysSinceLatestPeriodEnd { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Nullable<int> CalendarDaysUntilDue { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Nullable<int> CalendarMonthsSinceComplete { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Nullable<int> CalendarMonthsSinceLatestPeriodEnd { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Nullable<int> CalendarMonthsUntilDue { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Nullable<int> CalendarWeeksSinceComplete { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Nullable<int> CalendarWeeksSinceLatestPeriodEnd { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Nullable<int> CalendarWeeksUntilDue { get; }

        /// <summary>
        /// Complete and Due take positions 2 and 3 in the fifth-argument sequence, after ItemName
        /// (0) and PersonName (1) and before Estimate (4) and TotalPeriodDuration (5). The existing
        /// numbers run from 0 to 5 without gaps, so any renumbering has to be checked against all
        /// six. Both pass 100 in the sixth argument, whereas the other DateTime members,
        /// EarliestPeriodStart and LatestPeriodEnd, pass 135.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, true, 2, 100, false, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Nullable<System.DateTime> Complete { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, true, true, 3, 100, false, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Nullable<System.DateTime> Due { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 135, false, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Nullable<System.DateTime> EarliestPeriodStart { get; }

        /// <summary>
        /// Estimate is the only nullable member with true in the tenth argument, a flag that every
        /// Total* member here also sets.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, true, 4, 70, false, false, null, true, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Nullable<System.TimeSpan> Estimate { get; }

        /// <summary>
        /// EstimateRatio and EstimateRemaining are both nullable, so consumers must handle rows
        /// that carry no value.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Nullable<double> EstimateRatio { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 70, false, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Nullable<System.TimeSpan> EstimateRemaining { get; }

        /// <summary>
        /// Id, ItemId and PersonId are the only members with a FilterIdType other than None. Each
        /// is tagged with the value matching its name: Interest, Item and Person.
        /// </summary>
        [ViewProperty(FilterIdType.Interest, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Guid Id { get; }

        /// <summary>
        /// IsComplete, IsDue and IsOverdue are plain bools that share one attribute shape. Their
        /// true in the twelfth argument is also set on ItemName and PersonName.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, false, 0, true, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        bool IsComplete { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, false, 0, true, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        bool IsDue { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, false, 0, true, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        bool IsOverdue { get; }

        [ViewProperty(FilterIdType.Item, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Guid ItemId { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, true, true, 0, 100, false, false, null, false, 0, true, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        string ItemName { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 135, false, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Nullable<System.DateTime> LatestPeriodEnd { get; }

        [ViewProperty(FilterIdType.Person, FilterOperation.None, false, false, -1, 100, false, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Guid PersonId { get; }

        /// <summary>
        /// PersonName is the only member with 1 in the thirteenth argument; all others pass 0.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, true, 1, 100, false, false, null, false, 0, true, 1, true, 0d, RoundingMode.MidpointAwayFromZero)]
        string PersonName { get; }

        /// <summary>
        /// The TimeSince* and TimeUntil* spans pass 70 in the sixth argument. Estimate,
        /// EstimateRemaining and TotalPeriodDuration do the same, so every TimeSpan member of this
        /// interface shares that value.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 70, false, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Nullable<System.TimeSpan> TimeSinceComplete { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 70, false, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Nullable<System.TimeSpan> TimeSinceLatestPeriodEnd { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 70, false, false, null, false, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.Nullable<System.TimeSpan> TimeUntilDue { get; }

        /// <summary>
        /// TotalPeriodDuration closes the fifth-argument sequence at 5 and is the only member with
        /// 1 in the eleventh argument. In IViewEnumerationValue, the property of the same name sits
        /// at position 2 and passes 100 in the sixth argument.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, true, 5, 70, false, false, null, true, 1, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        System.TimeSpan TotalPeriodDuration { get; }

        /// <summary>
        /// "N4" in the ninth argument is unique to TotalPeriodHours. It matches the standard .NET
        /// numeric format with four decimals, under which 2.5 renders as 2.5000.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, "N4", true, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        double TotalPeriodHours { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, true, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        double TotalPeriodHoursToQuarters { get; }

        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, true, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        double TotalPeriodHoursToTenths { get; }

        /// <summary>
        /// The six Round* variants differ only in their last two arguments: a 0.25 or 0.1 step
        /// paired with TowardZero, MidpointAwayFromZero or AwayFromZero. They are the only members
        /// with false in the fourteenth argument, and each passes false as the third, unlike
        /// ToQuarters and ToTenths above.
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
        /// TotalPeriods repeats the enumeration-value view's attribute values exactly. A change to
        /// it in one view needs the same change in the other to keep the two aligned.
        /// </summary>
        [ViewProperty(FilterIdType.None, FilterOperation.None, true, false, -1, 100, false, false, null, true, 0, false, 0, true, 0d, RoundingMode.MidpointAwayFromZero)]
        int TotalPeriods { get; }
    }
}
