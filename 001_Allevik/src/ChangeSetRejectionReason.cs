/*
 * Lists the reasons a change set can be rejected: general failures, references to entities that
 * are missing or may not be altered, time values with fractional seconds or not in UTC, and
 * failures of the backing store, permissions or a server plugin.
 */
namespace Allevik
{
  public enum ChangeSetRejectionReason
  {
    /// <summary>
    /// None is zero, the value an unset field of this type holds. Every later member takes the next
    /// integer in order, so inserting or reordering members renumbers those after it.
    /// </summary>
    None,
    Unknown,
    UnexpectedChangeSetType,
    RollbackTestEnabled,
    Disconnected,
    AttributeReferencedByAttributeValueDoesNotExist,
    AttributeReferencedByEnumerationValueCannotBeAltered,
    AttributeReferencedByEnumerationValueDoesNotExist,
    AttributeReferencedByEnumerationValueIsNotEnumerated,
    AttributeTypeCannotBeAltered,
    AttributeValueReferencedAttributeAndEnumerationValueDoNotMatch,
    AttributeValueReferencingEnumeratedAttributeMustAlsoReferenceValidEnumerationValue,
    CannotDeleteNonExistentAttribute,
    CannotDeleteNonExistentAttributeValue,
    CannotDeleteNonExistentEnumerationValue,
    CannotDeleteNonExistentInterest,
    CannotDeleteNonExistentItem,
    CannotDeleteNonExistentPeriod,
    CannotDeleteNonExistentPerson,
    CannotStopTimingAPeriodThatIsNotBeingTimed,
    CannotStartTimingNonExistentPeriod,
    CannotStartTimingMoreThanOnePeriodPerPerson,
    ItemReferencedByAttributeValueDoesNotExist,
    ItemReferencedByInterestCannotBeAltered,
    ItemReferencedByInterestDoesNotExist,
    ItemReferencedByPeriodDoesNotExist,
    PeriodEndMayNotPrecedeStart,
    PersonReferencedByInterestCannotBeAltered,
    PersonReferencedByInterestDoesNotExist,
    PersonReferencedByPeriodCannotBeAltered,
    PersonReferencedByPeriodDoesNotExist,
    /// <summary>
    /// Six time fields must hold whole seconds. From PersonWentAwayMayNotContainNonWholeSecond
    /// onward, five of them must also be UTC; the interest estimate has no UTC member.
    /// </summary>
    InterestCompleteMayNotContainNonWholeSecond,
    InterestDueMayNotContainNonWholeSecond,
    InterestEstimateMayNotContainNonWholeSecond,
    PeriodStartMayNotContainNonWholeSecond,
    PeriodEndMayNotContainNonWholeSecond,
    PersonWentAwayMayNotContainNonWholeSecond,
    InterestCompleteMustBeUTC,
    InterestDueMustBeUTC,
    PeriodStartMustBeUTC,
    PeriodEndMustBeUTC,
    PersonWentAwayMustBeUTC,
    BackingStoreFailedToCommit,
    IncorrectChangeSetIdentifier,
    PermissionDenied,
    ServerPluginRejected,
    CannotStopTimingAPeriodAndNotUpdateEnd,
    SomeOfflineChangesRejected,
    LocalFastForwardRejected
  }
}
