/*
 * Applies a ChangeSet through ApplyChangesAsync and, each time the attempt is rejected with a
 * ChangeSetRejectedException whose reason points at one offending change, removes that change and
 * tries again with what is left. Every removed change is merged into a second change set that
 * grows across retries and becomes the result when an attempt finally succeeds. A count comparison
 * before each attempt stops the loop when a rejection removed nothing, so the same failure is not
 * retried forever. Giving up, a rejection reason that is not handled, or any other exception
 * raised during an attempt ends the loop and hands back the caller's original change set instead.
 */
namespace Allevik
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading.Tasks;

	using Entities;

	public abstract partial class Transactor
	{
		/// <summary>
		/// Sets the count to the number of changes still being attempted, over all sixteen
		/// collections.
		/// </summary>
		private void UpdateAttemptingChangeCount(ChangeSet attemptingChanges, ref int attemptingChangesCount)
		{
			// The value comes straight from ChangeSet.Count. The retry loop compares it with the
			// previous value, so a handled rejection has to make it smaller or the loop stops.
			attemptingChangesCount = attemptingChanges.Count;
		}

		/// <summary>
		/// There are three outcomes: null when the first attempt succeeds; the merged set of every
		/// change removed after a rejection when a later attempt succeeds; or the caller's
		/// changeSet itself when the loop gives up. A non-null result therefore means either some
		/// changes were dropped or the whole set was abandoned, and callers must tell these apart
		/// themselves.
		/// </summary>
		protected async Task<ChangeSet> ApplyChangesRetryingAsNecessaryAsync(ChangeSet changeSet, Func<ChangeSet, ChangeSet> attemptedChangeSetTransform = null)
		{
			// Stays null until the first rejection is handled, so the first call to
			// ChangeSet.Merge always gets null as its left argument.
			ChangeSet alteredChangeSet = null;
			// Never changed in place. Each handled rejection builds a new ChangeSet from it, which
			// keeps the caller's changeSet intact for the give-up paths that return it.
			var attemptingChanges = changeSet;
			// Starting at int.MaxValue means the first comparison matches only if the set's Count
			// is itself int.MaxValue, so the first attempt is otherwise always made.
			var attemptingChangesCount = int.MaxValue;

			while (true)
			{
				try
				{
					// This is the progress guard. Example: 5 changes, attribute A is rejected and
					// removed, and Count becomes 4; 5 != 4, so another attempt runs. If a
					// rejection named a key that is not in the collection its case filters,
					// nothing is removed, Count stays 4, and the next pass stops here.
					var oldAttemptingChangesCount = attemptingChangesCount;
					this.UpdateAttemptingChangeCount(attemptingChanges, ref attemptingChangesCount);
					if (oldAttemptingChangesCount == attemptingChangesCount)
					{
						// Nothing was removed since the last attempt, so another try would fail
						// the same way. Any removals gathered so far are dropped, and the original
						// set is returned.
						alteredChangeSet = changeSet;
						break;
					}
					// When a transform is given, it runs again on every attempt against the
					// current remaining set. The count above and every later removal both work on
					// the untransformed attemptingChanges, not on what the transform produced.
					await this.ApplyChangesAsync(attemptedChangeSetTransform == null ? attemptingChanges : attemptedChangeSetTransform(attemptingChanges)).ConfigureAwait(false);
					// On success alteredChangeSet holds whatever earlier rejections merged into
					// it, or null if there were none, and that becomes the return value.
					break;
				}
				catch (ChangeSetRejectedException x)
				{
					// Each handled reason fixes which collection the offending change belongs to.
					// The case casts OffendingEntityKey to that collection's key type, merges the
					// change into alteredChangeSet, rebuilds attemptingChanges without it, and
					// continues the loop. For create-or-update dictionaries the stored value is
					// x.OffendingEntity; for delete and timing lists only the key is recorded.
					switch (x.Reason)
					{
						// A rejected attribute creation or update. The key is a Guid, and the
						// offending entity is cast to Entities.Attribute.
						case ChangeSetRejectionReason.AttributeTypeCannotBeAltered:
							{
								var key = (Guid)x.OffendingEntityKey;

								// Named arguments build a ChangeSet that fills only one
								// collection, holding just the offending entry, so it can be
								// merged into the running result.
								alteredChangeSet = ChangeSet.Merge(alteredChangeSet, new ChangeSet(
									createOrUpdateAttributes: new Dictionary<Guid, Entities.Attribute>() { { key, (Entities.Attribute)x.OffendingEntity } }
								));

								// The constructor takes all sixteen collections positionally in
								// this fixed order, and every rebuild in the switch depends on it:
								// swapping two arguments would move changes into the wrong
								// collection. Only the first argument is filtered here; its
								// dictionary is rebuilt without the key and passed through
								// NullIfZeroCount.
								attemptingChanges = new ChangeSet(
									attemptingChanges.CreateOrUpdateAttributes.Where(kv => kv.Key != key).ToDictionary(kv => kv.Key, kv => kv.Value).NullIfZeroCount(),
									attemptingChanges.CreateOrUpdateAttributeValues,
									attemptingChanges.CreateOrUpdateEnumerationValues,
									attemptingChanges.CreateOrUpdateInterests,
									attemptingChanges.CreateOrUpdateItems,
									attemptingChanges.CreateOrUpdatePeople,
									attemptingChanges.CreateOrUpdatePeriods,
									attemptingChanges.DeleteAttributes,
									attemptingChanges.DeleteAttributeValues,
									attemptingChanges.DeleteEnumerationValues,
									attemptingChanges.DeleteInterests,
									attemptingChanges.DeleteItems,
									attemptingChanges.DeletePeople,
									attemptingChanges.DeletePeriods,
									attemptingChanges.PeriodsStartTiming,
									attemptingChanges.PeriodsStopTiming
								);

								// This continue sits inside a switch inside a catch, and in C# it
								// applies to the enclosing while loop. Control returns to the
								// progress check and a new attempt, not to the statements after
								// the switch.
								continue;
							}
						// Attribute value rejections, covering a missing attribute or item and an
						// enumeration value that does not fit the attribute. These use an
						// AttributeObjectCompositeKey instead of a Guid.
						case ChangeSetRejectionReason.AttributeReferencedByAttributeValueDoesNotExist:
						case ChangeSetRejectionReason.AttributeValueReferencedAttributeAndEnumerationValueDoNotMatch:
						case ChangeSetRejectionReason.AttributeValueReferencingEnumeratedAttributeMustAlsoReferenceValidEnumerationValue:
						case ChangeSetRejectionReason.ItemReferencedByAttributeValueDoesNotExist:
							{
								var key = (AttributeObjectCompositeKey)x.OffendingEntityKey;

								// The entity is stored as a plain object because the attribute
								// value dictionary's value type is object.
								alteredChangeSet = ChangeSet.Merge(alteredChangeSet, new ChangeSet(
									createOrUpdateAttributeValues: new Dictionary<AttributeObjectCompositeKey, object>() { { key, x.OffendingEntity } }
								));

								// Only the second positional argument, the attribute values, is
								// filtered. An entry is dropped when kv.Key != key, as that
								// operator is defined for AttributeObjectCompositeKey.
								attemptingChanges = new ChangeSet(
									attemptingChanges.CreateOrUpdateAttributes,
									attemptingChanges.CreateOrUpdateAttributeValues.Where(kv => kv.Key != key).ToDictionary(kv => kv.Key, kv => kv.Value).NullIfZeroCount(),
									attemptingChanges.CreateOrUpdateEnumerationValues,
									attemptingChanges.CreateOrUpdateInterests,
									attemptingChanges.CreateOrUpdateItems,
									attemptingChanges.CreateOrUpdatePeople,
									attemptingChanges.CreateOrUpdatePeriods,
									attemptingChanges.DeleteAttributes,
									attemptingChanges.DeleteAttributeValues,
									attemptingChanges.DeleteEnumerationValues,
									attemptingChanges.DeleteInterests,
									attemptingChanges.DeleteItems,
									attemptingChanges.DeletePeople,
									attemptingChanges.DeletePeriods,
									attemptingChanges.PeriodsStartTiming,
									attemptingChanges.PeriodsStopTiming
								);

								// Retries with one attribute value fewer.
								continue;
							}
						// Enumeration value rejections, including a referenced attribute that is
						// missing, cannot be altered, or is not enumerated. The entity is an
						// AttributeCorrelation<EnumerationValue>.
						case ChangeSetRejectionReason.AttributeReferencedByEnumerationValueCannotBeAltered:
						case ChangeSetRejectionReason.AttributeReferencedByEnumerationValueDoesNotExist:
						case ChangeSetRejectionReason.AttributeReferencedByEnumerationValueIsNotEnumerated:
							{
								var key = (Guid)x.OffendingEntityKey;

								alteredChangeSet = ChangeSet.Merge(alteredChangeSet, new ChangeSet(
									createOrUpdateEnumerationValues: new Dictionary<Guid, AttributeCorrelation<EnumerationValue>>() { { key, (AttributeCorrelation<EnumerationValue>)x.OffendingEntity } }
								));

								// Only the third positional argument, the enumeration values, is
								// filtered; all others pass through unchanged.
								attemptingChanges = new ChangeSet(
									attemptingChanges.CreateOrUpdateAttributes,
									attemptingChanges.CreateOrUpdateAttributeValues,
									attemptingChanges.CreateOrUpdateEnumerationValues.Where(kv => kv.Key != key).ToDictionary(kv => kv.Key, kv => kv.Value).NullIfZeroCount(),
									attemptingChanges.CreateOrUpdateInterests,
									attemptingChanges.CreateOrUpdateItems,
									attemptingChanges.CreateOrUpdatePeople,
									attemptingChanges.CreateOrUpdatePeriods,
									attemptingChanges.DeleteAttributes,
									attemptingChanges.DeleteAttributeValues,
									attemptingChanges.DeleteEnumerationValues,
									attemptingChanges.DeleteInterests,
									attemptingChanges.DeleteItems,
									attemptingChanges.DeletePeople,
									attemptingChanges.DeletePeriods,
									attemptingChanges.PeriodsStartTiming,
									attemptingChanges.PeriodsStopTiming
								);

								continue;
							}
						// Every interest rejection is handled the same way by dropping that
						// interest, whether it is about the referenced item or person or about the
						// complete, due and estimate values not being whole seconds or UTC.
						case ChangeSetRejectionReason.ItemReferencedByInterestCannotBeAltered:
						case ChangeSetRejectionReason.ItemReferencedByInterestDoesNotExist:
						case ChangeSetRejectionReason.PersonReferencedByInterestCannotBeAltered:
						case ChangeSetRejectionReason.PersonReferencedByInterestDoesNotExist:
						case ChangeSetRejectionReason.InterestCompleteMayNotContainNonWholeSecond:
						case ChangeSetRejectionReason.InterestDueMayNotContainNonWholeSecond:
						case ChangeSetRejectionReason.InterestEstimateMayNotContainNonWholeSecond:
						case ChangeSetRejectionReason.InterestCompleteMustBeUTC:
						case ChangeSetRejectionReason.InterestDueMustBeUTC:
							{
								var key = (Guid)x.OffendingEntityKey;

								// The entity is cast to ItemPersonCorrelation<Interest>. A failed
								// cast here is raised inside the catch block, so the bare catch
								// below does not handle it and it leaves the method.
								alteredChangeSet = ChangeSet.Merge(alteredChangeSet, new ChangeSet(
									createOrUpdateInterests: new Dictionary<Guid, ItemPersonCorrelation<Interest>>() { { key, (ItemPersonCorrelation<Interest>)x.OffendingEntity } }
								));

								// The fourth positional argument, interests, is the only one
								// filtered.
								attemptingChanges = new ChangeSet(
									attemptingChanges.CreateOrUpdateAttributes,
									attemptingChanges.CreateOrUpdateAttributeValues,
									attemptingChanges.CreateOrUpdateEnumerationValues,
									attemptingChanges.CreateOrUpdateInterests.Where(kv => kv.Key != key).ToDictionary(kv => kv.Key, kv => kv.Value).NullIfZeroCount(),
									attemptingChanges.CreateOrUpdateItems,
									attemptingChanges.CreateOrUpdatePeople,
									attemptingChanges.CreateOrUpdatePeriods,
									attemptingChanges.DeleteAttributes,
									attemptingChanges.DeleteAttributeValues,
									attemptingChanges.DeleteEnumerationValues,
									attemptingChanges.DeleteInterests,
									attemptingChanges.DeleteItems,
									attemptingChanges.DeletePeople,
									attemptingChanges.DeletePeriods,
									attemptingChanges.PeriodsStartTiming,
									attemptingChanges.PeriodsStopTiming
								);

								continue;
							}
						// Person rejections handled by removal are about the went-away timestamp
						// only. The whole person create-or-update entry is dropped, not just that
						// field.
						case ChangeSetRejectionReason.PersonWentAwayMayNotContainNonWholeSecond:
						case ChangeSetRejectionReason.PersonWentAwayMustBeUTC:
							{
								var key = (Guid)x.OffendingEntityKey;

								alteredChangeSet = ChangeSet.Merge(alteredChangeSet, new ChangeSet(
									createOrUpdatePeople: new Dictionary<Guid, Person>() { { key, (Person)x.OffendingEntity } }
								));

								// The sixth positional argument, people, is filtered.
								attemptingChanges = new ChangeSet(
									attemptingChanges.CreateOrUpdateAttributes,
									attemptingChanges.CreateOrUpdateAttributeValues,
									attemptingChanges.CreateOrUpdateEnumerationValues,
									attemptingChanges.CreateOrUpdateInterests,
									attemptingChanges.CreateOrUpdateItems,
									attemptingChanges.CreateOrUpdatePeople.Where(kv => kv.Key != key).ToDictionary(kv => kv.Key, kv => kv.Value).NullIfZeroCount(),
									attemptingChanges.CreateOrUpdatePeriods,
									attemptingChanges.DeleteAttributes,
									attemptingChanges.DeleteAttributeValues,
									attemptingChanges.DeleteEnumerationValues,
									attemptingChanges.DeleteInterests,
									attemptingChanges.DeleteItems,
									attemptingChanges.DeletePeople,
									attemptingChanges.DeletePeriods,
									attemptingChanges.PeriodsStartTiming,
									attemptingChanges.PeriodsStopTiming
								);

								continue;
							}
						// Period rejections, covering the referenced item and person, end before
						// start, and start or end values that are not whole seconds or not UTC.
						case ChangeSetRejectionReason.ItemReferencedByPeriodDoesNotExist:
						case ChangeSetRejectionReason.PeriodEndMayNotPrecedeStart:
						case ChangeSetRejectionReason.PersonReferencedByPeriodCannotBeAltered:
						case ChangeSetRejectionReason.PersonReferencedByPeriodDoesNotExist:
						case ChangeSetRejectionReason.PeriodStartMayNotContainNonWholeSecond:
						case ChangeSetRejectionReason.PeriodEndMayNotContainNonWholeSecond:
						case ChangeSetRejectionReason.PeriodStartMustBeUTC:
						case ChangeSetRejectionReason.PeriodEndMustBeUTC:
							{
								var key = (Guid)x.OffendingEntityKey;

								// The entity is an ItemPersonCorrelation<Period>, the same
								// correlation shape used for interests.
								alteredChangeSet = ChangeSet.Merge(alteredChangeSet, new ChangeSet(
									createOrUpdatePeriods: new Dictionary<Guid, ItemPersonCorrelation<Period>>() { { key, (ItemPersonCorrelation<Period>)x.OffendingEntity } }
								));

								// The seventh positional argument, periods, is filtered. Any start
								// or stop timing request for the same period key stays in the set.
								attemptingChanges = new ChangeSet(
									attemptingChanges.CreateOrUpdateAttributes,
									attemptingChanges.CreateOrUpdateAttributeValues,
									attemptingChanges.CreateOrUpdateEnumerationValues,
									attemptingChanges.CreateOrUpdateInterests,
									attemptingChanges.CreateOrUpdateItems,
									attemptingChanges.CreateOrUpdatePeople,
									attemptingChanges.CreateOrUpdatePeriods.Where(kv => kv.Key != key).ToDictionary(kv => kv.Key, kv => kv.Value).NullIfZeroCount(),
									attemptingChanges.DeleteAttributes,
									attemptingChanges.DeleteAttributeValues,
									attemptingChanges.DeleteEnumerationValues,
									attemptingChanges.DeleteInterests,
									attemptingChanges.DeleteItems,
									attemptingChanges.DeletePeople,
									attemptingChanges.DeletePeriods,
									attemptingChanges.PeriodsStartTiming,
									attemptingChanges.PeriodsStopTiming
								);

								continue;
							}
						// From here on the rejected change is a request in a list of keys, not a
						// dictionary entry, so only the key is recorded in alteredChangeSet.
						case ChangeSetRejectionReason.CannotDeleteNonExistentAttribute:
							{
								var key = (Guid)x.OffendingEntityKey;

								alteredChangeSet = ChangeSet.Merge(alteredChangeSet, new ChangeSet(
									deleteAttributes: new Guid[] { key }
								));

								// Enumerable.Except yields distinct elements, so besides removing
								// the key it collapses any duplicates in DeleteAttributes. Count
								// can then drop by more than one in a single retry.
								attemptingChanges = new ChangeSet(
									attemptingChanges.CreateOrUpdateAttributes,
									attemptingChanges.CreateOrUpdateAttributeValues,
									attemptingChanges.CreateOrUpdateEnumerationValues,
									attemptingChanges.CreateOrUpdateInterests,
									attemptingChanges.CreateOrUpdateItems,
									attemptingChanges.CreateOrUpdatePeople,
									attemptingChanges.CreateOrUpdatePeriods,
									attemptingChanges.DeleteAttributes.Except(new Guid[] { key }).ToList().NullIfZeroCount(),
									attemptingChanges.DeleteAttributeValues,
									attemptingChanges.DeleteEnumerationValues,
									attemptingChanges.DeleteInterests,
									attemptingChanges.DeleteItems,
									attemptingChanges.DeletePeople,
									attemptingChanges.DeletePeriods,
									attemptingChanges.PeriodsStartTiming,
									attemptingChanges.PeriodsStopTiming
								);

								continue;
							}
						// Deleting an attribute value that does not exist. The key is composite,
						// like the attribute value create-or-update cases.
						case ChangeSetRejectionReason.CannotDeleteNonExistentAttributeValue:
							{
								var key = (AttributeObjectCompositeKey)x.OffendingEntityKey;

								alteredChangeSet = ChangeSet.Merge(alteredChangeSet, new ChangeSet(
									deleteAttributeValues: new AttributeObjectCompositeKey[] { key }
								));

								// The ninth positional argument, DeleteAttributeValues, is
								// filtered with Except on the composite key.
								attemptingChanges = new ChangeSet(
									attemptingChanges.CreateOrUpdateAttributes,
									attemptingChanges.CreateOrUpdateAttributeValues,
									attemptingChanges.CreateOrUpdateEnumerationValues,
									attemptingChanges.CreateOrUpdateInterests,
									attemptingChanges.CreateOrUpdateItems,
									attemptingChanges.CreateOrUpdatePeople,
									attemptingChanges.CreateOrUpdatePeriods,
									attemptingChanges.DeleteAttributes,
									attemptingChanges.DeleteAttributeValues.Except(new AttributeObjectCompositeKey[] { key }).ToList().NullIfZeroCount(),
									attemptingChanges.DeleteEnumerationValues,
									attemptingChanges.DeleteInterests,
									attemptingChanges.DeleteItems,
									attemptingChanges.DeletePeople,
									attemptingChanges.DeletePeriods,
									attemptingChanges.PeriodsStartTiming,
									attemptingChanges.PeriodsStopTiming
								);

								continue;
							}
						// Enumeration value deletes use the tenth positional argument.
						case ChangeSetRejectionReason.CannotDeleteNonExistentEnumerationValue:
							{
								var key = (Guid)x.OffendingEntityKey;

								alteredChangeSet = ChangeSet.Merge(alteredChangeSet, new ChangeSet(
									deleteEnumerationValues: new Guid[] { key }
								));

								attemptingChanges = new ChangeSet(
									attemptingChanges.CreateOrUpdateAttributes,
									attemptingChanges.CreateOrUpdateAttributeValues,
									attemptingChanges.CreateOrUpdateEnumerationValues,
									attemptingChanges.CreateOrUpdateInterests,
									attemptingChanges.CreateOrUpdateItems,
									attemptingChanges.CreateOrUpdatePeople,
									attemptingChanges.CreateOrUpdatePeriods,
									attemptingChanges.DeleteAttributes,
									attemptingChanges.DeleteAttributeValues,
									attemptingChanges.DeleteEnumerationValues.Except(new Guid[] { key }).ToList().NullIfZeroCount(),
									attemptingChanges.DeleteInterests,
									attemptingChanges.DeleteItems,
									attemptingChanges.DeletePeople,
									attemptingChanges.DeletePeriods,
									attemptingChanges.PeriodsStartTiming,
									attemptingChanges.PeriodsStopTiming
								);

								continue;
							}
						// Interest deletes use the eleventh positional argument.
						case ChangeSetRejectionReason.CannotDeleteNonExistentInterest:
							{
								var key = (Guid)x.OffendingEntityKey;

								alteredChangeSet = ChangeSet.Merge(alteredChangeSet, new ChangeSet(
									deleteInterests: new Guid[] { key }
								));

								attemptingChanges = new ChangeSet(
									attemptingChanges.CreateOrUpdateAttributes,
									attemptingChanges.CreateOrUpdateAttributeValues,
									attemptingChanges.CreateOrUpdateEnumerationValues,
									attemptingChanges.CreateOrUpdateInterests,
									attemptingChanges.CreateOrUpdateItems,
									attemptingChanges.CreateOrUpdatePeople,
									attemptingChanges.CreateOrUpdatePeriods,
									attemptingChanges.DeleteAttributes,
									attemptingChanges.DeleteAttributeValues,
									attemptingChanges.DeleteEnumerationValues,
									attemptingChanges.DeleteInterests.Except(new Guid[] { key }).ToList().NullIfZeroCount(),
									attemptingChanges.DeleteItems,
									attemptingChanges.DeletePeople,
									attemptingChanges.DeletePeriods,
									attemptingChanges.PeriodsStartTiming,
									attemptingChanges.PeriodsStopTiming
								);

								continue;
							}
						// Item deletes use the twelfth positional argument.
						case ChangeSetRejectionReason.CannotDeleteNonExistentItem:
							{
								var key = (Guid)x.OffendingEntityKey;

								alteredChangeSet = ChangeSet.Merge(alteredChangeSet, new ChangeSet(
									deleteItems: new Guid[] { key }
								));

								attemptingChanges = new ChangeSet(
									attemptingChanges.CreateOrUpdateAttributes,
									attemptingChanges.CreateOrUpdateAttributeValues,
									attemptingChanges.CreateOrUpdateEnumerationValues,
									attemptingChanges.CreateOrUpdateInterests,
									attemptingChanges.CreateOrUpdateItems,
									attemptingChanges.CreateOrUpdatePeople,
									attemptingChanges.CreateOrUpdatePeriods,
									attemptingChanges.DeleteAttributes,
									attemptingChanges.DeleteAttributeValues,
									attemptingChanges.DeleteEnumerationValues,
									attemptingChanges.DeleteInterests,
									attemptingChanges.DeleteItems.Except(new Guid[] { key }).ToList().NullIfZeroCount(),
									attemptingChanges.DeletePeople,
									attemptingChanges.DeletePeriods,
									attemptingChanges.PeriodsStartTiming,
									attemptingChanges.PeriodsStopTiming
								);

								continue;
							}
						// Period deletes use the fourteenth positional argument. Timing requests
						// for the same key are left alone.
						case ChangeSetRejectionReason.CannotDeleteNonExistentPeriod:
							{
								var key = (Guid)x.OffendingEntityKey;

								alteredChangeSet = ChangeSet.Merge(alteredChangeSet, new ChangeSet(
									deletePeriods: new Guid[] { key }
								));

								attemptingChanges = new ChangeSet(
									attemptingChanges.CreateOrUpdateAttributes,
									attemptingChanges.CreateOrUpdateAttributeValues,
									attemptingChanges.CreateOrUpdateEnumerationValues,
									attemptingChanges.CreateOrUpdateInterests,
									attemptingChanges.CreateOrUpdateItems,
									attemptingChanges.CreateOrUpdatePeople,
									attemptingChanges.CreateOrUpdatePeriods,
									attemptingChanges.DeleteAttributes,
									attemptingChanges.DeleteAttributeValues,
									attemptingChanges.DeleteEnumerationValues,
									attemptingChanges.DeleteInterests,
									attemptingChanges.DeleteItems,
									attemptingChanges.DeletePeople,
									attemptingChanges.DeletePeriods.Except(new Guid[] { key }).ToList().NullIfZeroCount(),
									attemptingChanges.PeriodsStartTiming,
									attemptingChanges.PeriodsStopTiming
								);

								continue;
							}
						// Person deletes use the thirteenth positional argument, which comes
						// before periods in the constructor's order.
						case ChangeSetRejectionReason.CannotDeleteNonExistentPerson:
							{
								var key = (Guid)x.OffendingEntityKey;

								alteredChangeSet = ChangeSet.Merge(alteredChangeSet, new ChangeSet(
									deletePeople: new Guid[] { key }
								));

								attemptingChanges = new ChangeSet(
									attemptingChanges.CreateOrUpdateAttributes,
									attemptingChanges.CreateOrUpdateAttributeValues,
									attemptingChanges.CreateOrUpdateEnumerationValues,
									attemptingChanges.CreateOrUpdateInterests,
									attemptingChanges.CreateOrUpdateItems,
									attemptingChanges.CreateOrUpdatePeople,
									attemptingChanges.CreateOrUpdatePeriods,
									attemptingChanges.DeleteAttributes,
									attemptingChanges.DeleteAttributeValues,
									attemptingChanges.DeleteEnumerationValues,
									attemptingChanges.DeleteInterests,
									attemptingChanges.DeleteItems,
									attemptingChanges.DeletePeople.Except(new Guid[] { key }).ToList().NullIfZeroCount(),
									attemptingChanges.DeletePeriods,
									attemptingChanges.PeriodsStartTiming,
									attemptingChanges.PeriodsStopTiming
								);

								continue;
							}
						// A start-timing request is dropped both when its period is missing and
						// when that person would be timing more than one period. A create or
						// update of the same period stays in the set.
						case ChangeSetRejectionReason.CannotStartTimingNonExistentPeriod:
						case ChangeSetRejectionReason.CannotStartTimingMoreThanOnePeriodPerPerson:
							{
								var key = (Guid)x.OffendingEntityKey;

								alteredChangeSet = ChangeSet.Merge(alteredChangeSet, new ChangeSet(
									periodsStartTiming: new Guid[] { key }
								));

								// The fifteenth positional argument, PeriodsStartTiming, is
								// filtered.
								attemptingChanges = new ChangeSet(
									attemptingChanges.CreateOrUpdateAttributes,
									attemptingChanges.CreateOrUpdateAttributeValues,
									attemptingChanges.CreateOrUpdateEnumerationValues,
									attemptingChanges.CreateOrUpdateInterests,
									attemptingChanges.CreateOrUpdateItems,
									attemptingChanges.CreateOrUpdatePeople,
									attemptingChanges.CreateOrUpdatePeriods,
									attemptingChanges.DeleteAttributes,
									attemptingChanges.DeleteAttributeValues,
									attemptingChanges.DeleteEnumerationValues,
									attemptingChanges.DeleteInterests,
									attemptingChanges.DeleteItems,
									attemptingChanges.DeletePeople,
									attemptingChanges.DeletePeriods,
									attemptingChanges.PeriodsStartTiming.Except(new Guid[] { key }).ToList().NullIfZeroCount(),
									attemptingChanges.PeriodsStopTiming
								);

								continue;
							}
						// A stop-timing request is dropped when the period is not being timed or
						// when its end is not updated alongside. Only the sixteenth list is
						// filtered, so any period update with the same key remains.
						case ChangeSetRejectionReason.CannotStopTimingAPeriodThatIsNotBeingTimed:
						case ChangeSetRejectionReason.CannotStopTimingAPeriodAndNotUpdateEnd:
							{
								var key = (Guid)x.OffendingEntityKey;

								alteredChangeSet = ChangeSet.Merge(alteredChangeSet, new ChangeSet(
									periodsStopTiming: new Guid[] { key }
								));

								attemptingChanges = new ChangeSet(
									attemptingChanges.CreateOrUpdateAttributes,
									attemptingChanges.CreateOrUpdateAttributeValues,
									attemptingChanges.CreateOrUpdateEnumerationValues,
									attemptingChanges.CreateOrUpdateInterests,
									attemptingChanges.CreateOrUpdateItems,
									attemptingChanges.CreateOrUpdatePeople,
									attemptingChanges.CreateOrUpdatePeriods,
									attemptingChanges.DeleteAttributes,
									attemptingChanges.DeleteAttributeValues,
									attemptingChanges.DeleteEnumerationValues,
									attemptingChanges.DeleteInterests,
									attemptingChanges.DeleteItems,
									attemptingChanges.DeletePeople,
									attemptingChanges.DeletePeriods,
									attemptingChanges.PeriodsStartTiming,
									attemptingChanges.PeriodsStopTiming.Except(new Guid[] { key }).ToList().NullIfZeroCount()
								);

								continue;
							}
						// PermissionDenied carries no collection of its own. The key's type, and
						// then which remaining collection holds it, decide what gets removed.
						case ChangeSetRejectionReason.PermissionDenied:
							{
								var offendingKey = x.OffendingEntityKey;

								// A composite key can only belong to the two attribute value
								// collections, so only those are searched.
								if (offendingKey is AttributeObjectCompositeKey)
								{
									var key = (AttributeObjectCompositeKey)offendingKey;

									// The ?. together with ?? false treats a null collection as
									// not containing the key, since NullIfZeroCount-filtered
									// collections from earlier retries may be null.
									if (attemptingChanges.CreateOrUpdateAttributeValues?.ContainsKey(key) ?? false)
									{
										alteredChangeSet = ChangeSet.Merge(alteredChangeSet, new ChangeSet(
											createOrUpdateAttributeValues: new Dictionary<AttributeObjectCompositeKey, object>() { { key, x.OffendingEntity } }
										));

										attemptingChanges = new ChangeSet(
											attemptingChanges.CreateOrUpdateAttributes,
											attemptingChanges.CreateOrUpdateAttributeValues.Where(kv => kv.Key != key).ToDictionary(kv => kv.Key, kv => kv.Value).NullIfZeroCount(),
											attemptingChanges.CreateOrUpdateEnumerationValues,
											attemptingChanges.CreateOrUpdateInterests,
											attemptingChanges.CreateOrUpdateItems,
											attemptingChanges.CreateOrUpdatePeople,
											attemptingChanges.CreateOrUpdatePeriods,
											attemptingChanges.DeleteAttributes,
											attemptingChanges.DeleteAttributeValues,
											attemptingChanges.DeleteEnumerationValues,
											attemptingChanges.DeleteInterests,
											attemptingChanges.DeleteItems,
											attemptingChanges.DeletePeople,
											attemptingChanges.DeletePeriods,
											attemptingChanges.PeriodsStartTiming,
											attemptingChanges.PeriodsStopTiming
										);

										continue;
									}
									else if (attemptingChanges.DeleteAttributeValues?.Contains(key) ?? false)
									{
										// A denied attribute value delete is recorded by key
										// alone, like the CannotDeleteNonExistentAttributeValue
										// case.
										alteredChangeSet = ChangeSet.Merge(alteredChangeSet, new ChangeSet(
											deleteAttributeValues: new AttributeObjectCompositeKey[] { key }
										));

										attemptingChanges = new ChangeSet(
											attemptingChanges.CreateOrUpdateAttributes,
											attemptingChanges.CreateOrUpdateAttributeValues,
											attemptingChanges.CreateOrUpdateEnumerationValues,
											attemptingChanges.CreateOrUpdateInterests,
											attemptingChanges.CreateOrUpdateItems,
											attemptingChanges.CreateOrUpdatePeople,
											attemptingChanges.CreateOrUpdatePeriods,
											attemptingChanges.DeleteAttributes,
											attemptingChanges.DeleteAttributeValues.Except(new AttributeObjectCompositeKey[] { key }).ToList().NullIfZeroCount(),
											attemptingChanges.DeleteEnumerationValues,
											attemptingChanges.DeleteInterests,
											attemptingChanges.DeleteItems,
											attemptingChanges.DeletePeople,
											attemptingChanges.DeletePeriods,
											attemptingChanges.PeriodsStartTiming,
											attemptingChanges.PeriodsStopTiming
										);

										continue;
									}
									else
									{
										// The key is in neither collection, so nothing can be
										// removed. This break leaves only the switch; the
										// statements after the switch then end the loop.
										alteredChangeSet = changeSet;
										break;
									}
								}
								else
								{
									// Any key that is not composite is unboxed as a Guid and
									// searched for in all fourteen Guid-keyed collections.
									var key = (Guid)offendingKey;

									// Collections are checked in constructor order: the six
									// create-or-update dictionaries first, then the six delete
									// lists, then the two timing lists. A key found in several is
									// removed only from the first. Example: a period key in both
									// CreateOrUpdatePeriods and PeriodsStopTiming loses its update
									// on the first denial and its stop request on a second denial.
									if (attemptingChanges.CreateOrUpdateAttributes?.ContainsKey(key) ?? false)
									{
										alteredChangeSet = ChangeSet.Merge(alteredChangeSet, new ChangeSet(
											createOrUpdateAttributes: new Dictionary<Guid, Entities.Attribute>() { { key, (Entities.Attribute)x.OffendingEntity } }
										));

										attemptingChanges = new ChangeSet(
											attemptingChanges.CreateOrUpdateAttributes.Where(kv => kv.Key != key).ToDictionary(kv => kv.Key, kv => kv.Value).NullIfZeroCount(),
											attemptingChanges.CreateOrUpdateAttributeValues,
											attemptingChanges.CreateOrUpdateEnumerationValues,
											attemptingChanges.CreateOrUpdateInterests,
											attemptingChanges.CreateOrUpdateItems,
											attemptingChanges.CreateOrUpdatePeople,
											attemptingChanges.CreateOrUpdatePeriods,
											attemptingChanges.DeleteAttributes,
											attemptingChanges.DeleteAttributeValues,
											attemptingChanges.DeleteEnumerationValues,
											attemptingChanges.DeleteInterests,
											attemptingChanges.DeleteItems,
											attemptingChanges.DeletePeople,
											attemptingChanges.DeletePeriods,
											attemptingChanges.PeriodsStartTiming,
											attemptingChanges.PeriodsStopTiming
										);

										continue;
									}
									else if (attemptingChanges.CreateOrUpdateEnumerationValues?.ContainsKey(key) ?? false)
									{
										// A denied enumeration value creation or update; the
										// entity is cast as in the enumeration value rejection
										// cases.
										alteredChangeSet = ChangeSet.Merge(alteredChangeSet, new ChangeSet(
											createOrUpdateEnumerationValues: new Dictionary<Guid, AttributeCorrelation<EnumerationValue>>() { { key, (AttributeCorrelation<EnumerationValue>)x.OffendingEntity } }
										));

										attemptingChanges = new ChangeSet(
											attemptingChanges.CreateOrUpdateAttributes,
											attemptingChanges.CreateOrUpdateAttributeValues,
											attemptingChanges.CreateOrUpdateEnumerationValues.Where(kv => kv.Key != key).ToDictionary(kv => kv.Key, kv => kv.Value).NullIfZeroCount(),
											attemptingChanges.CreateOrUpdateInterests,
											attemptingChanges.CreateOrUpdateItems,
											attemptingChanges.CreateOrUpdatePeople,
											attemptingChanges.CreateOrUpdatePeriods,
											attemptingChanges.DeleteAttributes,
											attemptingChanges.DeleteAttributeValues,
											attemptingChanges.DeleteEnumerationValues,
											attemptingChanges.DeleteInterests,
											attemptingChanges.DeleteItems,
											attemptingChanges.DeletePeople,
											attemptingChanges.DeletePeriods,
											attemptingChanges.PeriodsStartTiming,
											attemptingChanges.PeriodsStopTiming
										);

										continue;
									}
									else if (attemptingChanges.CreateOrUpdateInterests?.ContainsKey(key) ?? false)
									{
										// A denied interest creation or update.
										alteredChangeSet = ChangeSet.Merge(alteredChangeSet, new ChangeSet(
											createOrUpdateInterests: new Dictionary<Guid, ItemPersonCorrelation<Interest>>() { { key, (ItemPersonCorrelation<Interest>)x.OffendingEntity } }
										));

										attemptingChanges = new ChangeSet(
											attemptingChanges.CreateOrUpdateAttributes,
											attemptingChanges.CreateOrUpdateAttributeValues,
											attemptingChanges.CreateOrUpdateEnumerationValues,
											attemptingChanges.CreateOrUpdateInterests.Where(kv => kv.Key != key).ToDictionary(kv => kv.Key, kv => kv.Value).NullIfZeroCount(),
											attemptingChanges.CreateOrUpdateItems,
											attemptingChanges.CreateOrUpdatePeople,
											attemptingChanges.CreateOrUpdatePeriods,
											attemptingChanges.DeleteAttributes,
											attemptingChanges.DeleteAttributeValues,
											attemptingChanges.DeleteEnumerationValues,
											attemptingChanges.DeleteInterests,
											attemptingChanges.DeleteItems,
											attemptingChanges.DeletePeople,
											attemptingChanges.DeletePeriods,
											attemptingChanges.PeriodsStartTiming,
											attemptingChanges.PeriodsStopTiming
										);

										continue;
									}
									else if (attemptingChanges.CreateOrUpdateItems?.ContainsKey(key) ?? false)
									{
										// Item creations and updates are removed only through this
										// permission branch; no other rejection reason here
										// touches CreateOrUpdateItems. The entity is cast to Item.
										alteredChangeSet = ChangeSet.Merge(alteredChangeSet, new ChangeSet(
											createOrUpdateItems: new Dictionary<Guid, Item>() { { key, (Item)x.OffendingEntity } }
										));

										attemptingChanges = new ChangeSet(
											attemptingChanges.CreateOrUpdateAttributes,
											attemptingChanges.CreateOrUpdateAttributeValues,
											attemptingChanges.CreateOrUpdateEnumerationValues,
											attemptingChanges.CreateOrUpdateInterests,
											attemptingChanges.CreateOrUpdateItems.Where(kv => kv.Key != key).ToDictionary(kv => kv.Key, kv => kv.Value).NullIfZeroCount(),
											attemptingChanges.CreateOrUpdatePeople,
											attemptingChanges.CreateOrUpdatePeriods,
											attemptingChanges.DeleteAttributes,
											attemptingChanges.DeleteAttributeValues,
											attemptingChanges.DeleteEnumerationValues,
											attemptingChanges.DeleteInterests,
											attemptingChanges.DeleteItems,
											attemptingChanges.DeletePeople,
											attemptingChanges.DeletePeriods,
											attemptingChanges.PeriodsStartTiming,
											attemptingChanges.PeriodsStopTiming
										);

										continue;
									}
									else if (attemptingChanges.CreateOrUpdatePeople?.ContainsKey(key) ?? false)
									{
										// A denied person creation or update.
										alteredChangeSet = ChangeSet.Merge(alteredChangeSet, new ChangeSet(
											createOrUpdatePeople: new Dictionary<Guid, Person>() { { key, (Person)x.OffendingEntity } }
										));

										attemptingChanges = new ChangeSet(
											attemptingChanges.CreateOrUpdateAttributes,
											attemptingChanges.CreateOrUpdateAttributeValues,
											attemptingChanges.CreateOrUpdateEnumerationValues,
											attemptingChanges.CreateOrUpdateInterests,
											attemptingChanges.CreateOrUpdateItems,
											attemptingChanges.CreateOrUpdatePeople.Where(kv => kv.Key != key).ToDictionary(kv => kv.Key, kv => kv.Value).NullIfZeroCount(),
											attemptingChanges.CreateOrUpdatePeriods,
											attemptingChanges.DeleteAttributes,
											attemptingChanges.DeleteAttributeValues,
											attemptingChanges.DeleteEnumerationValues,
											attemptingChanges.DeleteInterests,
											attemptingChanges.DeleteItems,
											attemptingChanges.DeletePeople,
											attemptingChanges.DeletePeriods,
											attemptingChanges.PeriodsStartTiming,
											attemptingChanges.PeriodsStopTiming
										);

										continue;
									}
									else if (attemptingChanges.CreateOrUpdatePeriods?.ContainsKey(key) ?? false)
									{
										// A denied period creation or update. Timing requests for
										// the same key are checked later and stay for now.
										alteredChangeSet = ChangeSet.Merge(alteredChangeSet, new ChangeSet(
											createOrUpdatePeriods: new Dictionary<Guid, ItemPersonCorrelation<Period>>() { { key, (ItemPersonCorrelation<Period>)x.OffendingEntity } }
										));

										attemptingChanges = new ChangeSet(
											attemptingChanges.CreateOrUpdateAttributes,
											attemptingChanges.CreateOrUpdateAttributeValues,
											attemptingChanges.CreateOrUpdateEnumerationValues,
											attemptingChanges.CreateOrUpdateInterests,
											attemptingChanges.CreateOrUpdateItems,
											attemptingChanges.CreateOrUpdatePeople,
											attemptingChanges.CreateOrUpdatePeriods.Where(kv => kv.Key != key).ToDictionary(kv => kv.Key, kv => kv.Value).NullIfZeroCount(),
											attemptingChanges.DeleteAttributes,
											attemptingChanges.DeleteAttributeValues,
											attemptingChanges.DeleteEnumerationValues,
											attemptingChanges.DeleteInterests,
											attemptingChanges.DeleteItems,
											attemptingChanges.DeletePeople,
											attemptingChanges.DeletePeriods,
											attemptingChanges.PeriodsStartTiming,
											attemptingChanges.PeriodsStopTiming
										);

										continue;
									}
									else if (attemptingChanges.DeleteAttributes?.Contains(key) ?? false)
									{
										// The delete lists begin here; from this point only keys
										// are recorded, and Except also removes duplicates.
										alteredChangeSet = ChangeSet.Merge(alteredChangeSet, new ChangeSet(
											deleteAttributes: new Guid[] { key }
										));

										attemptingChanges = new ChangeSet(
											attemptingChanges.CreateOrUpdateAttributes,
											attemptingChanges.CreateOrUpdateAttributeValues,
											attemptingChanges.CreateOrUpdateEnumerationValues,
											attemptingChanges.CreateOrUpdateInterests,
											attemptingChanges.CreateOrUpdateItems,
											attemptingChanges.CreateOrUpdatePeople,
											attemptingChanges.CreateOrUpdatePeriods,
											attemptingChanges.DeleteAttributes.Except(new Guid[] { key }).ToList().NullIfZeroCount(),
											attemptingChanges.DeleteAttributeValues,
											attemptingChanges.DeleteEnumerationValues,
											attemptingChanges.DeleteInterests,
											attemptingChanges.DeleteItems,
											attemptingChanges.DeletePeople,
											attemptingChanges.DeletePeriods,
											attemptingChanges.PeriodsStartTiming,
											attemptingChanges.PeriodsStopTiming
										);

										continue;
									}
									else if (attemptingChanges.DeleteEnumerationValues?.Contains(key) ?? false)
									{
										// A denied enumeration value delete.
										alteredChangeSet = ChangeSet.Merge(alteredChangeSet, new ChangeSet(
											deleteEnumerationValues: new Guid[] { key }
										));

										attemptingChanges = new ChangeSet(
											attemptingChanges.CreateOrUpdateAttributes,
											attemptingChanges.CreateOrUpdateAttributeValues,
											attemptingChanges.CreateOrUpdateEnumerationValues,
											attemptingChanges.CreateOrUpdateInterests,
											attemptingChanges.CreateOrUpdateItems,
											attemptingChanges.CreateOrUpdatePeople,
											attemptingChanges.CreateOrUpdatePeriods,
											attemptingChanges.DeleteAttributes,
											attemptingChanges.DeleteAttributeValues,
											attemptingChanges.DeleteEnumerationValues.Except(new Guid[] { key }).ToList().NullIfZeroCount(),
											attemptingChanges.DeleteInterests,
											attemptingChanges.DeleteItems,
											attemptingChanges.DeletePeople,
											attemptingChanges.DeletePeriods,
											attemptingChanges.PeriodsStartTiming,
											attemptingChanges.PeriodsStopTiming
										);

										continue;
									}
									else if (attemptingChanges.DeleteInterests?.Contains(key) ?? false)
									{
										// A denied interest delete.
										alteredChangeSet = ChangeSet.Merge(alteredChangeSet, new ChangeSet(
											deleteInterests: new Guid[] { key }
										));

										attemptingChanges = new ChangeSet(
											attemptingChanges.CreateOrUpdateAttributes,
											attemptingChanges.CreateOrUpdateAttributeValues,
											attemptingChanges.CreateOrUpdateEnumerationValues,
											attemptingChanges.CreateOrUpdateInterests,
											attemptingChanges.CreateOrUpdateItems,
											attemptingChanges.CreateOrUpdatePeople,
											attemptingChanges.CreateOrUpdatePeriods,
											attemptingChanges.DeleteAttributes,
											attemptingChanges.DeleteAttributeValues,
											attemptingChanges.DeleteEnumerationValues,
											attemptingChanges.DeleteInterests.Except(new Guid[] { key }).ToList().NullIfZeroCount(),
											attemptingChanges.DeleteItems,
											attemptingChanges.DeletePeople,
											attemptingChanges.DeletePeriods,
											attemptingChanges.PeriodsStartTiming,
											attemptingChanges.PeriodsStopTiming
										);

										continue;
									}
									else if (attemptingChanges.DeleteItems?.Contains(key) ?? false)
									{
										// A denied item delete.
										alteredChangeSet = ChangeSet.Merge(alteredChangeSet, new ChangeSet(
											deleteItems: new Guid[] { key }
										));

										attemptingChanges = new ChangeSet(
											attemptingChanges.CreateOrUpdateAttributes,
											attemptingChanges.CreateOrUpdateAttributeValues,
											attemptingChanges.CreateOrUpdateEnumerationValues,
											attemptingChanges.CreateOrUpdateInterests,
											attemptingChanges.CreateOrUpdateItems,
											attemptingChanges.CreateOrUpdatePeople,
											attemptingChanges.CreateOrUpdatePeriods,
											attemptingChanges.DeleteAttributes,
											attemptingChanges.DeleteAttributeValues,
											attemptingChanges.DeleteEnumerationValues,
											attemptingChanges.DeleteInterests,
											attemptingChanges.DeleteItems.Except(new Guid[] { key }).ToList().NullIfZeroCount(),
											attemptingChanges.DeletePeople,
											attemptingChanges.DeletePeriods,
											attemptingChanges.PeriodsStartTiming,
											attemptingChanges.PeriodsStopTiming
										);

										continue;
									}
									else if (attemptingChanges.DeletePeople?.Contains(key) ?? false)
									{
										// A denied person delete.
										alteredChangeSet = ChangeSet.Merge(alteredChangeSet, new ChangeSet(
											deletePeople: new Guid[] { key }
										));

										attemptingChanges = new ChangeSet(
											attemptingChanges.CreateOrUpdateAttributes,
											attemptingChanges.CreateOrUpdateAttributeValues,
											attemptingChanges.CreateOrUpdateEnumerationValues,
											attemptingChanges.CreateOrUpdateInterests,
											attemptingChanges.CreateOrUpdateItems,
											attemptingChanges.CreateOrUpdatePeople,
											attemptingChanges.CreateOrUpdatePeriods,
											attemptingChanges.DeleteAttributes,
											attemptingChanges.DeleteAttributeValues,
											attemptingChanges.DeleteEnumerationValues,
											attemptingChanges.DeleteInterests,
											attemptingChanges.DeleteItems,
											attemptingChanges.DeletePeople.Except(new Guid[] { key }).ToList().NullIfZeroCount(),
											attemptingChanges.DeletePeriods,
											attemptingChanges.PeriodsStartTiming,
											attemptingChanges.PeriodsStopTiming
										);

										continue;
									}
									else if (attemptingChanges.DeletePeriods?.Contains(key) ?? false)
									{
										// A denied period delete.
										alteredChangeSet = ChangeSet.Merge(alteredChangeSet, new ChangeSet(
											deletePeriods: new Guid[] { key }
										));

										attemptingChanges = new ChangeSet(
											attemptingChanges.CreateOrUpdateAttributes,
											attemptingChanges.CreateOrUpdateAttributeValues,
											attemptingChanges.CreateOrUpdateEnumerationValues,
											attemptingChanges.CreateOrUpdateInterests,
											attemptingChanges.CreateOrUpdateItems,
											attemptingChanges.CreateOrUpdatePeople,
											attemptingChanges.CreateOrUpdatePeriods,
											attemptingChanges.DeleteAttributes,
											attemptingChanges.DeleteAttributeValues,
											attemptingChanges.DeleteEnumerationValues,
											attemptingChanges.DeleteInterests,
											attemptingChanges.DeleteItems,
											attemptingChanges.DeletePeople,
											attemptingChanges.DeletePeriods.Except(new Guid[] { key }).ToList().NullIfZeroCount(),
											attemptingChanges.PeriodsStartTiming,
											attemptingChanges.PeriodsStopTiming
										);

										continue;
									}
									else if (attemptingChanges.PeriodsStartTiming?.Contains(key) ?? false)
									{
										// A denied start-timing request, checked only after every
										// create-or-update and delete collection.
										alteredChangeSet = ChangeSet.Merge(alteredChangeSet, new ChangeSet(
											periodsStartTiming: new Guid[] { key }
										));

										attemptingChanges = new ChangeSet(
											attemptingChanges.CreateOrUpdateAttributes,
											attemptingChanges.CreateOrUpdateAttributeValues,
											attemptingChanges.CreateOrUpdateEnumerationValues,
											attemptingChanges.CreateOrUpdateInterests,
											attemptingChanges.CreateOrUpdateItems,
											attemptingChanges.CreateOrUpdatePeople,
											attemptingChanges.CreateOrUpdatePeriods,
											attemptingChanges.DeleteAttributes,
											attemptingChanges.DeleteAttributeValues,
											attemptingChanges.DeleteEnumerationValues,
											attemptingChanges.DeleteInterests,
											attemptingChanges.DeleteItems,
											attemptingChanges.DeletePeople,
											attemptingChanges.DeletePeriods,
											attemptingChanges.PeriodsStartTiming.Except(new Guid[] { key }).ToList().NullIfZeroCount(),
											attemptingChanges.PeriodsStopTiming
										);

										continue;
									}
									else if (attemptingChanges.PeriodsStopTiming?.Contains(key) ?? false)
									{
										// A denied stop-timing request, the last collection
										// checked.
										alteredChangeSet = ChangeSet.Merge(alteredChangeSet, new ChangeSet(
											periodsStopTiming: new Guid[] { key }
										));

										attemptingChanges = new ChangeSet(
											attemptingChanges.CreateOrUpdateAttributes,
											attemptingChanges.CreateOrUpdateAttributeValues,
											attemptingChanges.CreateOrUpdateEnumerationValues,
											attemptingChanges.CreateOrUpdateInterests,
											attemptingChanges.CreateOrUpdateItems,
											attemptingChanges.CreateOrUpdatePeople,
											attemptingChanges.CreateOrUpdatePeriods,
											attemptingChanges.DeleteAttributes,
											attemptingChanges.DeleteAttributeValues,
											attemptingChanges.DeleteEnumerationValues,
											attemptingChanges.DeleteInterests,
											attemptingChanges.DeleteItems,
											attemptingChanges.DeletePeople,
											attemptingChanges.DeletePeriods,
											attemptingChanges.PeriodsStartTiming,
											attemptingChanges.PeriodsStopTiming.Except(new Guid[] { key }).ToList().NullIfZeroCount()
										);

										continue;
									}
									else
									{
										// The Guid is in none of the fourteen collections, so as
										// with composite keys, the switch is left and the original
										// set is returned.
										alteredChangeSet = changeSet;
										break;
									}
								}
							}
						// Any rejection reason not listed above is not handled by removal, and the
						// attempt ends with the original set.
						default:
							{
								alteredChangeSet = changeSet;
								break;
							}
					}

					// Reached only when a switch section breaks instead of continuing, meaning the
					// default case or a permission key that was not found; every handled case
					// continues the loop.
					alteredChangeSet = changeSet;
					break;
				}
				catch
				{
					// Any exception other than ChangeSetRejectedException from the count, the
					// transform or ApplyChangesAsync is not rethrown. The original set is
					// returned, as on every other give-up path.
					alteredChangeSet = changeSet;
					break;
				}
			}

			// Null, the merged removed changes, or the caller's original changeSet, depending on
			// which exit the loop took.
			return alteredChangeSet;
		}
	}
}
