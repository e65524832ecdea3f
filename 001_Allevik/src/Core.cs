using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Nito.AsyncEx;
using Allevik.Entities;
using Allevik.Localization;
using Attribute = Allevik.Entities.Attribute;

namespace Allevik
{
	/// <summary>
	/// Represents the data model used by the application.
	/// </summary>
	public class Core : Transactor
	{
		#region Public Interfaces

		/// <summary>
		/// Without a backing store, no change-tracking sets are built and BackingStoreCommitAsync
		/// is never called.
		/// </summary>
		public Core(
			Boolean hasBackingStore = false)
		{
			this.HasBackingStore = hasBackingStore;

			// The frame is set up at construction, so a snapshot can be read before any change set
			// is applied.
			this.FlushFrame();
		}

		/// <summary>
		/// Applies a set of changes to the data model.
		/// </summary>
		protected override async Task<bool> ProcessChangesBeforeApplicationAsync(
			ChangeSet changesToBeApplied)
		{
			// Initialize data used only if there's a backing store
			var newEnumerationIds
				= this.HasBackingStore
				? new List<Guid>()
				: null;

			var deletedEnumerationIds
				= this.HasBackingStore
				? new List<Guid>()
				: null;

			var changedAttributeValueKeys
				= this.HasBackingStore
				? new HashSet<AttributeObjectCompositeKey>()
				: null;

			var changedIds
				= this.HasBackingStore
				? new HashSet<Guid>()
				: null;

			// Record all of the actions that were taken in the datastore in case we must roll everything back
			var appliedActions = new List<Action>();

			// Every mutation below records its inverse in appliedActions straight after it is
			// made. Any exception in this block then restores the previous state. Keep that
			// pairing when adding a step, or a rejected change set leaves partial edits behind.
			try
			{
				// Handle create or update of attributes
				if (changesToBeApplied.CreateOrUpdateAttributes != null)
				{
					foreach (var kv in changesToBeApplied.CreateOrUpdateAttributes)
					{
						Attribute existingAttribute;

						var attributeId = kv.Key;
						var submittedAttribute = kv.Value;

						if (this.Attributes.TryGetValue(attributeId, out existingAttribute))
						{
							// Guard against is enumeration not being the same
							if (submittedAttribute.IsEnumeration != existingAttribute.IsEnumeration)
							{
								throw new ChangeSetRejectedException(this,
									ChangeSetRejectionReason.AttributeTypeCannotBeAltered,
									string.Format(Text.AttributeTypeCannotBeAltered, attributeId),
									attributeId,
									null);
							}

							// This is an update
							var attributeSnapshot = existingAttribute.Clone();

							existingAttribute.Name = submittedAttribute.Name;
							existingAttribute.Notes = submittedAttribute.Notes;

							appliedActions.Add(() =>
							{
								existingAttribute.Notes = attributeSnapshot.Notes;
								existingAttribute.Name = attributeSnapshot.Name;
							});

							// Only updates are recorded, because creations reach the store through
							// the change set. changedIds is null without a backing store, so ?.
							// skips the call.
							changedIds?.Add(attributeId); // Only if there IS a backing store!
						}
						else
						{
							// Add the attribute
							var clonedAttribute = submittedAttribute.Clone();

							// A clone is stored, so later edits to the submitted object do not
							// reach the model.
							this.Attributes.Add(attributeId, clonedAttribute);

							// If the attribute is enumerated, create an enumeration list
							if (clonedAttribute.IsEnumeration)
							{
								// Only enumerated attributes get an enumeration list. Code that
								// indexes EnumerationValueIdsByAttributeId must check
								// IsEnumeration first.
								this.EnumerationValueIdsByAttributeId.Add(attributeId, new List<Guid>());

								newEnumerationIds?.Add(attributeId); // Only if there IS a backing store!!
							}

							// Create a list to track corresponding values
							this.AttributeValueKeysByAttributeId.Add(attributeId, new List<AttributeObjectCompositeKey>());

							appliedActions.Add(() =>
							{
								// Remove created lists
								this.AttributeValueKeysByAttributeId.Remove(attributeId);
								// The enumeration list only exists for enumerated attributes, so
								// removing it is conditional in the same way.
								if (clonedAttribute.IsEnumeration) this.EnumerationValueIdsByAttributeId.Remove(attributeId);

								// Remove from collection
								this.Attributes.Remove(attributeId);
							});
						}
					}
				}

				// Handle create or update of items
				if (changesToBeApplied.CreateOrUpdateItems != null)
				{
					foreach (var kv in changesToBeApplied.CreateOrUpdateItems)
					{
						Item existingItem;

						var itemId = kv.Key;
						var submittedItem = kv.Value;

						if (this.Items.TryGetValue(itemId, out existingItem))
						{
							// This is an update
							var itemSnapshot = existingItem.Clone();

							existingItem.Name = submittedItem.Name;
							existingItem.Notes = submittedItem.Notes;

							appliedActions.Add(() =>
							{
								existingItem.Notes = itemSnapshot.Notes;
								existingItem.Name = itemSnapshot.Name;
							});


							changedIds?.Add(itemId); // Only if there IS a backing store!
						}
						else
						{
							// Add the item
							this.Items.Add(itemId, submittedItem.Clone());

							// Create a lists to track corresponding values
							this.AttributeValueKeysByObjectId.Add(itemId, new List<AttributeObjectCompositeKey>());
							this.InterestIdsByItemId.Add(itemId, new List<Guid>());
							this.PeriodIdsByItemId.Add(itemId, new List<Guid>());

							appliedActions.Add(() =>
							{
								// Remove created lists
								this.PeriodIdsByItemId.Remove(itemId);
								this.InterestIdsByItemId.Remove(itemId);
								this.AttributeValueKeysByObjectId.Remove(itemId);

								// Remove from collection
								this.Items.Remove(itemId);
							});
						}
					}
				}

				// Handle create or update of people
				if (changesToBeApplied.CreateOrUpdatePeople != null)
				{
					foreach (var kv in changesToBeApplied.CreateOrUpdatePeople)
					{
						Person existingPerson;

						var personId = kv.Key;
						var submittedPerson = kv.Value;

						if (submittedPerson.WentAway.HasValue &&
							(submittedPerson.WentAway.Value.Kind != DateTimeKind.Utc))
						{
							throw new ChangeSetRejectedException(this,
								ChangeSetRejectionReason.PersonWentAwayMustBeUTC,
								string.Format(Text.PersonWentAwayMustBeUTC, personId),
								personId,
								kv.Value);
						}

						// Null passes this check, because ApplyGranularity of null is compared
						// with null. Otherwise the value must already sit on a whole second, for
						// example 12:00:05.000 and not 12:00:05.250.
						if (submittedPerson.WentAway.ApplyGranularity(TemporalGranularity.Second) != submittedPerson.WentAway)
						{
							throw new ChangeSetRejectedException(this,
								ChangeSetRejectionReason.PersonWentAwayMayNotContainNonWholeSecond,
								string.Format(Text.PersonWentAwayMayNotContainNonWholeSecond, personId),
								personId,
								kv.Value);
						}

						if (this.People.TryGetValue(personId, out existingPerson))
						{
							// This is an update
							var personSnapshot = existingPerson.Clone();

							existingPerson.Name = submittedPerson.Name;
							existingPerson.WentAway = submittedPerson.WentAway;

							appliedActions.Add(() =>
							{
								existingPerson.Name = personSnapshot.Name;
								existingPerson.WentAway = personSnapshot.WentAway;
							});

							changedIds?.Add(personId); // Only if there IS a backing store!
						}
						else
						{
							// Add the person
							this.People.Add(personId, submittedPerson.Clone());

							// Create a lists to track corresponding values
							this.InterestIdsByPersonId.Add(personId, new List<Guid>());
							this.PeriodIdsByPersonId.Add(personId, new List<Guid>());

							appliedActions.Add(() =>
							{
								// Remove created lists
								this.PeriodIdsByPersonId.Remove(personId);
								this.InterestIdsByPersonId.Remove(personId);

								// Remove from collection
								this.People.Remove(personId);
							});
						}
					}
				}

				// Handle create or update of interests
				if (changesToBeApplied.CreateOrUpdateInterests != null)
				{
					foreach (var kv in changesToBeApplied.CreateOrUpdateInterests)
					{
						ItemPersonCorrelation<Interest> existingCorrelation;

						var interestId = kv.Key;
						var submittedCorrelation = kv.Value;

						if (!this.Items.ContainsKey(submittedCorrelation.ItemId))
						{
							throw new ChangeSetRejectedException(this,
								ChangeSetRejectionReason.ItemReferencedByInterestDoesNotExist,
								string.Format(Text.ItemReferencedByInterestDoesNotExist, submittedCorrelation.ItemId, interestId),
								interestId,
								kv.Value);
						}

						if (!this.People.ContainsKey(submittedCorrelation.PersonId))
						{
							throw new ChangeSetRejectedException(this,
								ChangeSetRejectionReason.PersonReferencedByInterestDoesNotExist,
								string.Format(Text.PersonReferencedByInterestDoesNotExist, submittedCorrelation.PersonId, interestId),
								interestId,
								kv.Value);
						}

						var submittedInterest = submittedCorrelation.CorrelatedEntity;

						if (submittedInterest.Complete.HasValue
							&& (submittedInterest.Complete.Value.Kind != DateTimeKind.Utc))
						{
							throw new ChangeSetRejectedException(this,
								ChangeSetRejectionReason.InterestCompleteMustBeUTC,
								string.Format(Text.InterestCompleteMustBeUTC, interestId),
								interestId,
								kv.Value);
						}

						if (submittedInterest.Due.HasValue
							&& (submittedInterest.Due.Value.Kind != DateTimeKind.Utc))
						{
							throw new ChangeSetRejectedException(this,
								ChangeSetRejectionReason.InterestDueMustBeUTC,
								string.Format(Text.InterestDueMustBeUTC, interestId),
								interestId,
								kv.Value);
						}

						if (submittedInterest.Complete.ApplyGranularity(TemporalGranularity.Second) !=
							submittedInterest.Complete)
						{
							throw new ChangeSetRejectedException(this,
								ChangeSetRejectionReason.InterestCompleteMayNotContainNonWholeSecond,
								string.Format(Text.InterestCompleteMayNotContainNonWholeSecond, interestId),
								interestId,
								kv.Value);
						}

						if (submittedInterest.Due.ApplyGranularity(TemporalGranularity.Second) !=
							submittedInterest.Due)
						{
							throw new ChangeSetRejectedException(this,
								ChangeSetRejectionReason.InterestDueMayNotContainNonWholeSecond,
								string.Format(Text.InterestDueMayNotContainNonWholeSecond, interestId),
								interestId,
								kv.Value);
						}

						if (submittedInterest.Estimate.ApplyGranularity(TemporalGranularity.Second) !=
							submittedInterest.Estimate)
						{
							throw new ChangeSetRejectedException(this,
								ChangeSetRejectionReason.InterestEstimateMayNotContainNonWholeSecond,
								string.Format(Text.InterestEstimateMayNotContainNonWholeSecond, interestId),
								interestId,
								kv.Value);
						}

						if (this.Interests.TryGetValue(interestId, out existingCorrelation))
						{
							// An interest's item and person are fixed once it is created. Only
							// Complete, Due and Estimate can be updated.
							if (existingCorrelation.ItemId != submittedCorrelation.ItemId)
							{
								throw new ChangeSetRejectedException(this,
									ChangeSetRejectionReason.ItemReferencedByInterestCannotBeAltered,
									string.Format(Text.ItemReferencedByInterestCannotBeAltered, existingCorrelation.ItemId, interestId),
									interestId,
									kv.Value);
							}

							if (existingCorrelation.PersonId != submittedCorrelation.PersonId)
							{
								throw new ChangeSetRejectedException(this,
									ChangeSetRejectionReason.PersonReferencedByInterestCannotBeAltered,
									string.Format(Text.PersonReferencedByInterestCannotBeAltered, existingCorrelation.PersonId, interestId),
									interestId,
									kv.Value);
							}

							// This is an update
							var existingInterest = existingCorrelation.CorrelatedEntity;
							var snapshotCorrelation = existingCorrelation.Clone();
							var snapshotInterest = snapshotCorrelation.CorrelatedEntity;

							existingInterest.Complete = submittedInterest.Complete;
							existingInterest.Due = submittedInterest.Due;
							existingInterest.Estimate = submittedInterest.Estimate;

							appliedActions.Add(() =>
							{
								existingInterest.Estimate = snapshotInterest.Estimate;
								existingInterest.Due = snapshotInterest.Due;
								existingInterest.Complete = snapshotInterest.Complete;
							});

							changedIds?.Add(interestId); // Only if there IS a backing store!
						}
						else
						{
							// Add the interest
							this.Interests.Add(interestId, submittedCorrelation.Clone());

							// Create a lists to track corresponding values
							this.InterestIdsByItemId[submittedCorrelation.ItemId].Add(interestId);
							this.InterestIdsByPersonId[submittedCorrelation.PersonId].Add(interestId);

							appliedActions.Add(() =>
							{
								// Remove created lists
								this.InterestIdsByPersonId[submittedCorrelation.PersonId].Remove(interestId);
								this.InterestIdsByItemId[submittedCorrelation.ItemId].Remove(interestId);

								// Remove from collection
								this.Interests.Remove(interestId);
							});
						}
					}
				}

				// Handle create or update of periods
				if (changesToBeApplied.CreateOrUpdatePeriods != null)
				{
					foreach (var kv in changesToBeApplied.CreateOrUpdatePeriods)
					{
						ItemPersonCorrelation<Period> existingCorrelation;

						var periodId = kv.Key;
						var submittedCorrelation = kv.Value;

						if (!this.Items.ContainsKey(submittedCorrelation.ItemId))
						{
							throw new ChangeSetRejectedException(this,
								ChangeSetRejectionReason.ItemReferencedByPeriodDoesNotExist,
								string.Format(Text.ItemReferencedByPeriodDoesNotExist, submittedCorrelation.ItemId, periodId),
								periodId,
								kv.Value);
						}

						if (!this.People.ContainsKey(submittedCorrelation.PersonId))
						{
							throw new ChangeSetRejectedException(this,
								ChangeSetRejectionReason.PersonReferencedByPeriodDoesNotExist,
								string.Format(Text.PersonReferencedByPeriodDoesNotExist, submittedCorrelation.PersonId, periodId),
								periodId,
								kv.Value);
						}

						var submittedPeriod = submittedCorrelation.CorrelatedEntity;

						// DateTime comparison ignores Kind, so the order check holds whatever the
						// Kind. The UTC checks that follow reject non-UTC times separately.
						if (submittedPeriod.End < submittedPeriod.Start)
						{
							throw new ChangeSetRejectedException(this,
								ChangeSetRejectionReason.PeriodEndMayNotPrecedeStart,
								string.Format(Text.PeriodEndMayNotPrecedeStart, periodId),
								periodId,
								kv.Value);
						}

						if (submittedPeriod.Start.Kind != DateTimeKind.Utc)
						{
							throw new ChangeSetRejectedException(this,
								ChangeSetRejectionReason.PeriodStartMustBeUTC,
								string.Format(Text.PeriodStartMustBeUTC, periodId),
								periodId,
								kv.Value);
						}

						if (submittedPeriod.End.Kind != DateTimeKind.Utc)
						{
							throw new ChangeSetRejectedException(this,
								ChangeSetRejectionReason.PeriodEndMustBeUTC,
								string.Format(Text.PeriodEndMustBeUTC, periodId),
								periodId,
								kv.Value);
						}

						if (submittedPeriod.Start.ApplyGranularity(TemporalGranularity.Second) != submittedPeriod.Start)
						{
							throw new ChangeSetRejectedException(this,
								ChangeSetRejectionReason.PeriodStartMayNotContainNonWholeSecond,
								string.Format(Text.PeriodStartMayNotContainNonWholeSecond, periodId),
								periodId,
								kv.Value);
						}

						if (submittedPeriod.End.ApplyGranularity(TemporalGranularity.Second) != submittedPeriod.End)
						{
							throw new ChangeSetRejectedException(this,
								ChangeSetRejectionReason.PeriodEndMayNotContainNonWholeSecond,
								string.Format(Text.PeriodEndMayNotContainNonWholeSecond, periodId),
								periodId,
								kv.Value);
						}

						if (this.Periods.TryGetValue(periodId, out existingCorrelation))
						{
							// A period's person is fixed, but its item may change. The move is
							// handled below.
							if (existingCorrelation.PersonId != submittedCorrelation.PersonId)
							{
								throw new ChangeSetRejectedException(this,
									ChangeSetRejectionReason.PersonReferencedByPeriodCannotBeAltered,
									string.Format(Text.PersonReferencedByPeriodCannotBeAltered, existingCorrelation.PersonId, periodId),
									periodId,
									kv.Value);
							}
							// This is an update
							var existingPeriod = existingCorrelation.CorrelatedEntity;
							var snapshotCorrelation = existingCorrelation.Clone();
							var snapshotPeriod = snapshotCorrelation.CorrelatedEntity;


							existingPeriod.End = submittedPeriod.End;
							existingPeriod.Notes = submittedPeriod.Notes;
							existingPeriod.Start = submittedPeriod.Start;

							appliedActions.Add(() =>
							{
								existingPeriod.End = snapshotPeriod.End;
								existingPeriod.Notes = snapshotPeriod.Notes;
								existingPeriod.Start = snapshotPeriod.Start;
							});

							// The period moves between item lists. The undo runs while
							// existingCorrelation.ItemId still holds the new item, so it removes
							// from the new list and re-adds to the snapshot's item.
							if (existingCorrelation.ItemId != submittedCorrelation.ItemId)
							{
								this.PeriodIdsByItemId[existingCorrelation.ItemId].Remove(periodId);
								existingCorrelation.ItemId = submittedCorrelation.ItemId;
								this.PeriodIdsByItemId[existingCorrelation.ItemId].Add(periodId);

								appliedActions.Add(() =>
								{
									this.PeriodIdsByItemId[existingCorrelation.ItemId].Remove(periodId);
									existingCorrelation.ItemId = snapshotCorrelation.ItemId;
									this.PeriodIdsByItemId[existingCorrelation.ItemId].Add(periodId);
								});
							}

							changedIds?.Add(periodId); // Only if there IS a backing store!
						}
						else
						{
							// Add the period
							this.Periods.Add(periodId, submittedCorrelation.Clone());

							// Create a lists to track corresponding values
							this.PeriodIdsByItemId[submittedCorrelation.ItemId].Add(periodId);
							this.PeriodIdsByPersonId[submittedCorrelation.PersonId].Add(periodId);

							appliedActions.Add(() =>
							{
								// Remove created lists
								this.PeriodIdsByPersonId[submittedCorrelation.PersonId].Remove(periodId);
								this.PeriodIdsByItemId[submittedCorrelation.ItemId].Remove(periodId);

								// Remove from collection
								this.Periods.Remove(periodId);
							});
						}
					}
				}

				// Handle create or update of enumeration values
				if (changesToBeApplied.CreateOrUpdateEnumerationValues != null)
				{
					foreach (var enumerationValueKv in changesToBeApplied.CreateOrUpdateEnumerationValues)
					{
						AttributeCorrelation<EnumerationValue> existingCorrelatedEnumerationValue;

						var enumerationValueId = enumerationValueKv.Key;
						var submittedCorrelatedEnumerationValue = enumerationValueKv.Value;

						Attribute relatedAttribute;
						if (!this.Attributes.TryGetValue(submittedCorrelatedEnumerationValue.AttributeId, out relatedAttribute))
						{
							throw new ChangeSetRejectedException(this,
								ChangeSetRejectionReason.AttributeReferencedByEnumerationValueDoesNotExist,
								string.Format(Text.AttributeReferencedByEnumerationValueDoesNotExist, submittedCorrelatedEnumerationValue.AttributeId, enumerationValueId),
								enumerationValueId,
								enumerationValueKv.Value);
						}

						if (!relatedAttribute.IsEnumeration)
						{
							throw new ChangeSetRejectedException(this,
								ChangeSetRejectionReason.AttributeReferencedByEnumerationValueIsNotEnumerated,
								string.Format(Text.AttributeReferencedByEnumerationValueIsNotEnumerated, submittedCorrelatedEnumerationValue.AttributeId, enumerationValueId),
								enumerationValueId,
								enumerationValueKv.Value);
						}

						var submittedEnumerationValue = submittedCorrelatedEnumerationValue.CorrelatedEntity;

						if (this.EnumerationValues.TryGetValue(enumerationValueId, out existingCorrelatedEnumerationValue))
						{
							// This is an update
							if (existingCorrelatedEnumerationValue.AttributeId != submittedCorrelatedEnumerationValue.AttributeId)
							{
								throw new ChangeSetRejectedException(this,
									ChangeSetRejectionReason.AttributeReferencedByEnumerationValueCannotBeAltered,
									string.Format(Text.AttributeReferencedByEnumerationValueCannotBeAltered, existingCorrelatedEnumerationValue.AttributeId, enumerationValueId),
									enumerationValueId,
									enumerationValueKv.Value);
							}

							var enumerationValue = existingCorrelatedEnumerationValue.CorrelatedEntity;
							var snapshotEnumerationValue = enumerationValue.Clone();

							enumerationValue.Name = submittedEnumerationValue.Name;

							appliedActions.Add(() =>
							{
								enumerationValue.Name = snapshotEnumerationValue.Name;
							});

							changedIds?.Add(enumerationValueId); // Only if there IS a backing store!
						}
						else
						{
							// Add the attribute value
							this.EnumerationValues.Add(enumerationValueId, submittedCorrelatedEnumerationValue.Clone());

							this.EnumerationValueIdsByAttributeId[submittedCorrelatedEnumerationValue.AttributeId].Add(enumerationValueId);

							// Every enumeration value starts with an empty reverse list of the
							// attribute values that point to it.
							this.AttributeValueKeysByEnumerationValueId.Add(enumerationValueKv.Key, new List<AttributeObjectCompositeKey>());

							appliedActions.Add(() =>
							{
								this.AttributeValueKeysByEnumerationValueId.Remove(enumerationValueKv.Key);

								this.EnumerationValueIdsByAttributeId[submittedCorrelatedEnumerationValue.AttributeId].Remove(enumerationValueId);

								// Remove from collection
								this.EnumerationValues.Remove(enumerationValueId);
							});

							// Added values are automatically persisted, we don't need to record their keys
						}
					}
				}

				// Handle create or update of attribute values

				if (changesToBeApplied.CreateOrUpdateAttributeValues != null)
				{
					foreach (var kv in changesToBeApplied.CreateOrUpdateAttributeValues)
					{
						var attributeValueKey = kv.Key;

						if (!this.Attributes.ContainsKey(attributeValueKey.AttributeId))
						{
							throw new ChangeSetRejectedException(this,
								ChangeSetRejectionReason.AttributeReferencedByAttributeValueDoesNotExist,
								string.Format(Text.AttributeReferencedByAttributeValueDoesNotExist, attributeValueKey.AttributeId, attributeValueKey.ObjectId),
								attributeValueKey,
								kv.Value);
						}

						if (!this.Items.ContainsKey(attributeValueKey.ObjectId))
						{
							throw new ChangeSetRejectedException(this,
								ChangeSetRejectionReason.ItemReferencedByAttributeValueDoesNotExist,
								string.Format(Text.ItemReferencedByAttributeValueDoesNotExist, attributeValueKey.ObjectId, attributeValueKey.AttributeId),
								attributeValueKey,
								kv.Value);
						}

						var submittedAttributeValue = kv.Value;

						// A Guid value is taken as a reference to an enumeration value. That value
						// must belong to the same attribute as the key.
						if ((submittedAttributeValue is Guid) &&
							this.EnumerationValues[(Guid)submittedAttributeValue].AttributeId !=
							attributeValueKey.AttributeId)
						{
							throw new ChangeSetRejectedException(this,
								ChangeSetRejectionReason.AttributeValueReferencedAttributeAndEnumerationValueDoNotMatch,
								string.Format(Text.AttributeValueReferencedAttributeAndEnumerationValueDoNotMatch, attributeValueKey.AttributeId, submittedAttributeValue),
								attributeValueKey,
								kv.Value);
						}

						// An enumerated attribute accepts only Guid values. A non-enumerated
						// attribute accepts any value except one that passes the Guid check above.
						if (!(submittedAttributeValue is Guid) &&
							this.Attributes[attributeValueKey.AttributeId].IsEnumeration)
						{
							throw new ChangeSetRejectedException(this,
								ChangeSetRejectionReason.AttributeValueReferencingEnumeratedAttributeMustAlsoReferenceValidEnumerationValue,
								Text.AttributeValueReferencingEnumeratedAttributeMustAlsoReferenceValidEnumerationValue,
								attributeValueKey,
								kv.Value);
						}

						if (this.AttributeValues.ContainsKey(attributeValueKey))
						{
							var snapshotValue = this.AttributeValues[attributeValueKey];

							this.AttributeValues[attributeValueKey] = submittedAttributeValue;

							appliedActions.Add(() =>
							{
								this.AttributeValues[attributeValueKey] = snapshotValue;
							});

							// The old enumeration value no longer lists this key, so the reverse
							// index follows the new value.
							if (snapshotValue is Guid)
							{
								// NB: This const of the original might have been deleted earlier if the attribute is being deleted, so below we check if the value still exists before removing from its container

								List<AttributeObjectCompositeKey> enumerationValueAttributeValues;

								if (this.AttributeValueKeysByEnumerationValueId.TryGetValue((Guid)snapshotValue, out enumerationValueAttributeValues))
								{
									enumerationValueAttributeValues.Remove(attributeValueKey);

									appliedActions.Add(() =>
									{
										enumerationValueAttributeValues.Add(attributeValueKey);
									});
								}
							}

							// Record enumeration updates
							if (submittedAttributeValue is Guid)
							{
								List<AttributeObjectCompositeKey> enumerationValueAttributeValues;

								// The reverse list is created on demand when missing. Its removal
								// is recorded so rollback does not leave an empty list behind.
								if (!this.AttributeValueKeysByEnumerationValueId.TryGetValue((Guid)submittedAttributeValue, out enumerationValueAttributeValues))
								{
									enumerationValueAttributeValues = new List<AttributeObjectCompositeKey>();

									this.AttributeValueKeysByEnumerationValueId.Add((Guid)submittedAttributeValue, enumerationValueAttributeValues);

									appliedActions.Add(() =>
									{
										this.AttributeValueKeysByEnumerationValueId.Remove((Guid)submittedAttributeValue);
									});
								}

								enumerationValueAttributeValues.Add(attributeValueKey);

								appliedActions.Add(() =>
								{
									enumerationValueAttributeValues.Remove(attributeValueKey);
								});
							}

							// Only updates are recorded for the backing store. New values travel
							// inside the change set itself.
							changedAttributeValueKeys?.Add(attributeValueKey); // Only if there IS a backing store!
						}
						else
						{
							// Add the attribute value
							this.AttributeValues.Add(attributeValueKey, submittedAttributeValue);

							this.AttributeValueKeysByAttributeId[attributeValueKey.AttributeId].Add(attributeValueKey);
							this.AttributeValueKeysByObjectId[attributeValueKey.ObjectId].Add(attributeValueKey);

							appliedActions.Add(() =>
							{
								this.AttributeValueKeysByObjectId[attributeValueKey.ObjectId].Remove(attributeValueKey);
								this.AttributeValueKeysByAttributeId[attributeValueKey.AttributeId].Remove(attributeValueKey);

								// Remove from collection
								this.AttributeValues.Remove(attributeValueKey);
							});

							if (submittedAttributeValue is Guid)
							{
								List<AttributeObjectCompositeKey> enumerationValueAttributeValues;

								// The enumeration's reverse list is created on demand, and its
								// removal is recorded for rollback.
								if (!this.AttributeValueKeysByEnumerationValueId.TryGetValue((Guid)submittedAttributeValue, out enumerationValueAttributeValues))
								{
									enumerationValueAttributeValues = new List<AttributeObjectCompositeKey>();

									this.AttributeValueKeysByEnumerationValueId.Add((Guid)submittedAttributeValue, enumerationValueAttributeValues);

									appliedActions.Add(() =>
									{
										this.AttributeValueKeysByEnumerationValueId.Remove((Guid)submittedAttributeValue);
									});
								}

								enumerationValueAttributeValues.Add(attributeValueKey);

								appliedActions.Add(() =>
								{
									enumerationValueAttributeValues.Remove(attributeValueKey);
								});
							}

							// Added values are automatically persisted, we don't need to record their keys
						}
					}
				}

				// Handle deletion of attribute values
				if (changesToBeApplied.DeleteAttributeValues != null)
				{
					// Deletions run after all creates and updates, from the leaves upward:
					// attribute values, enumeration values, interests, periods, attributes, items,
					// people. Parents are removed last, so each cascade finds its child lists
					// still present.
					foreach (var attributeValueKey in changesToBeApplied.DeleteAttributeValues)
					{
						// Delete the attribute value from supporting collections and (if we can) from underlying store

						this.DeleteAttributeValue(attributeValueKey, appliedActions);
					}
				}

				// Handle deletion of enumeration values
				if (changesToBeApplied.DeleteEnumerationValues != null)
				{
					foreach (var enumerationValueId in changesToBeApplied.DeleteEnumerationValues)
					{
						// Delete the enumeration value from supporting collections and (if we can) from the underlying datastore
						this.DeleteEnumerationValue(enumerationValueId, appliedActions);
					}
				}

				// Handle deletion of interests
				if (changesToBeApplied.DeleteInterests != null)
				{
					foreach (var interestId in changesToBeApplied.DeleteInterests)
					{
						this.DeleteInterest(interestId, appliedActions);
					}
				}

				// Handle deletion of periods
				if (changesToBeApplied.DeletePeriods != null)
				{
					foreach (var periodId in changesToBeApplied.DeletePeriods)
					{
						// Delete the period from supporting collections and (if we can) from underlying store

						this.DeletePeriod(periodId, appliedActions);
					}
				}

				// Handle deletion of attributes
				if (changesToBeApplied.DeleteAttributes != null)
				{
					foreach (var attributeId in changesToBeApplied.DeleteAttributes)
					{
						// Delete the attribute from supporting collections and (if we can) from underlying datastore

						this.DeleteAttribute(attributeId, appliedActions, deletedEnumerationIds);
					}
				}

				// Handle deletion of items
				if (changesToBeApplied.DeleteItems != null)
				{
					foreach (var itemId in changesToBeApplied.DeleteItems)
					{
						// Delete the item from supporting collections and (if we can) from underlying store

						this.DeleteItem(itemId, appliedActions);
					}
				}

				// Handle deletion of people
				if (changesToBeApplied.DeletePeople != null)
				{
					foreach (var personId in changesToBeApplied.DeletePeople)
					{
						// Delete the person from supporting collections and (if we can) from underlying store

						this.DeletePerson(personId, appliedActions);
					}
				}

				// Handle stopping of periods
				if (changesToBeApplied.PeriodsStopTiming != null)
				{
					// Timing is stopped after deletions, so a period deleted in this change set
					// has already left the timing maps. Stopping it here too is then rejected as
					// not being timed.
					foreach (var periodId in changesToBeApplied.PeriodsStopTiming)
					{
						Guid personId;

						// Stop timing the period

						if (!this.TimingByPeriodId.TryGetValue(periodId, out personId))
						{
							throw new ChangeSetRejectedException(this,
								ChangeSetRejectionReason.CannotStopTimingAPeriodThatIsNotBeingTimed,
								string.Format(Text.CannotStopTimingAPeriodThatIsNotBeingTimed, periodId),
								periodId);
						}

						// The snapshot is taken before removal, so rollback can add the entry
						// back.
						var snapshotTimingByPeriodId = this.TimingByPeriodId[periodId];

						this.TimingByPeriodId.Remove(periodId);

						appliedActions.Add(() =>
						{
							this.TimingByPeriodId.Add(periodId, snapshotTimingByPeriodId);
						});

						var snapshotTimingByPersonId = this.TimingByPersonId[personId];

						this.TimingByPersonId.Remove(personId);

						appliedActions.Add(() =>
						{
							this.TimingByPersonId.Add(personId, snapshotTimingByPersonId);
						});
					}
				}

				// Handle starting of periods
				if (changesToBeApplied.PeriodsStartTiming != null)
				{
					// Starting runs last, so a period created earlier in the same change set can
					// be timed. Because entries are added as the loop goes, two starts for one
					// person in a single change set are rejected by the check below.
					foreach (var periodId in changesToBeApplied.PeriodsStartTiming)
					{
						ItemPersonCorrelation<Period> correlatedPeriod;

						if (!this.Periods.TryGetValue(periodId, out correlatedPeriod))
						{
							throw new ChangeSetRejectedException(this,
								ChangeSetRejectionReason.CannotStartTimingNonExistentPeriod,
								string.Format(Text.CannotStartTimingNonExistentPeriod, periodId),
								periodId);
						}

						// A person may time only one period at a time. TimingByPersonId and
						// TimingByPeriodId are kept as exact inverses of each other.
						if (this.TimingByPersonId.ContainsKey(correlatedPeriod.PersonId))
						{
							throw new ChangeSetRejectedException(this,
								ChangeSetRejectionReason.CannotStartTimingMoreThanOnePeriodPerPerson,
								string.Format(Text.CannotStartTimingMoreThanOnePeriodPerPerson, correlatedPeriod.PersonId, periodId),
								periodId);
						}

						// Start timing the period
						this.TimingByPeriodId.Add(periodId, correlatedPeriod.PersonId);
						this.TimingByPersonId.Add(correlatedPeriod.PersonId, periodId);

						appliedActions.Add(() =>
						{
							this.TimingByPersonId.Remove(correlatedPeriod.PersonId);
							this.TimingByPeriodId.Remove(periodId);
						});
					}
				}

				// Test hook for checking atomicity of commits
				if (this.RollbackTest)
				{
					// This throws after every step has been applied, so a test can confirm that
					// the whole set rolls back.
					throw new ChangeSetRejectedException(this, ChangeSetRejectionReason.RollbackTestEnabled, Text.RollbackTestEnabled);
				}

				// Write the changes to the underlying data provider
				if (this.HasBackingStore)
				{
					// The third set is the enumerated attributes as they stood before this change
					// set. It takes today's keys, drops those created in this pass and adds back
					// those deleted in it. For example, if keys are now {A, B, N}, N was created
					// here and D was deleted here, the result is {A, B, D}. newEnumerationIds and
					// deletedEnumerationIds are only non-null when HasBackingStore is true, and
					// this is the only branch that reads them.
					await this.BackingStoreCommitAsync(
						changesToBeApplied,
						attributeValueUpdates: changedAttributeValueKeys.ToImmutableHashSet(),
						guidUpdates: changedIds.ToImmutableHashSet(),
						lastFrameEnumeratedAttributeIds: this.EnumerationValueIdsByAttributeId.Keys.Except(newEnumerationIds).Union(deletedEnumerationIds).ToImmutableHashSet()

						).ConfigureAwait(false);
				}

				// Finally update the frame
				this.FlushFrame();
			}
			catch (Exception e)
			{
				// Rollback all changes we've made
				foreach (var action in appliedActions.AsEnumerable().Reverse())
				{
					action.Invoke();
				}

				// The actions have been run once, and clearing them stops them being replayed.
				appliedActions.Clear();

				// If this was a rejected changeset, keep all the important data, otherwise keep the inner exception chained and the outer message generic
				var castException = e as ChangeSetRejectedException;

				// Rejections are rethrown with the same reason and offending entity, and the
				// original is kept as the inner exception. Any other failure is wrapped in a
				// generic exception.
				if (castException != null)
				{
					throw new ChangeSetRejectedException(castException.Transactor, castException.Reason,
						castException.Message, castException,
						castException.OffendingEntityKey, castException.OffendingEntity);
				}

				throw new Exception("An exception occurred while applying changes", e);
			}

			// The base transactor only sees the change set once every step here has succeeded, the
			// backing store has accepted it and the frame has been refreshed. Any throw above
			// leaves the model as it was before the call.
			return await base.ProcessChangesBeforeApplicationAsync(changesToBeApplied).ConfigureAwait(false);
		}

		
		/// <summary>
		/// Called when the core has committed a changeset with a backing store
		/// </summary>
		protected virtual Task BackingStoreCommitAsync(ChangeSet changes, 
			ImmutableHashSet<AttributeObjectCompositeKey> attributeValueUpdates, 
			ImmutableHashSet<Guid> guidUpdates,
			ImmutableHashSet<Guid> lastFrameEnumeratedAttributeIds)
		{
			// The default does nothing. An override receives the update sets, and if it throws,
			// the whole change set is rolled back.
			return Task.CompletedTask;
		}

		/// <summary>
		/// Delete the attribute from supporting collections and (if we can) from underlying store
		/// </summary>
		private void DeleteAttribute(Guid attributeId, List<Action> rollbackActions, List<Guid> deletedEnumeratedAttributeIds)
		{
			Attribute attributeToDelete;

			if (!this.Attributes.TryGetValue(attributeId, out attributeToDelete))
			{
				throw new ChangeSetRejectedException(this,
					ChangeSetRejectionReason.CannotDeleteNonExistentAttribute,
					string.Format(Text.CannotDeleteNonExistentAttribute, attributeId),
					attributeId);
			}

			// Delete any existing attribute values (their existence is tracked in this.AttributeValueKeys)
			foreach (var attributeValueKey in this.AttributeValueKeysByAttributeId[attributeId].ToList())
			{
				this.DeleteAttributeValue(attributeValueKey, rollbackActions);
			}

			// Delete the list of attribute values as well (we don't need to remove anything from attributeValues because we already removed the individual values above)
			var snapshotAttributeValueKeysByAttributeId = this.AttributeValueKeysByAttributeId[attributeId];

			this.AttributeValueKeysByAttributeId.Remove(attributeId);

			rollbackActions.Add(() =>
			{
				this.AttributeValueKeysByAttributeId.Add(attributeId, snapshotAttributeValueKeysByAttributeId);
			});

			// If the attribute is enumerated, delete the enumeration values, which in turn will delete their values (as above)

			if (attributeToDelete.IsEnumeration)
			{
				// This is iterated over a copy, because DeleteEnumerationValue removes ids from
				// this list as it goes. Each enumeration value's own attribute values are deleted
				// by that call.
				foreach (var enumerationValueId in this.EnumerationValueIdsByAttributeId[attributeId].ToList())
				{
					this.DeleteEnumerationValue(enumerationValueId, rollbackActions);
				}

				// Delete the list of enumeration values as well (we don't need to remove anything from enumerationValues because we already did as we went through them above)
				var snapshotEnumerationValueIdsByAttributeId = this.EnumerationValueIdsByAttributeId[attributeId];

				this.EnumerationValueIdsByAttributeId.Remove(attributeId);

				rollbackActions.Add(() =>
				{
					this.EnumerationValueIdsByAttributeId.Add(attributeId, snapshotEnumerationValueIdsByAttributeId);
				});

				deletedEnumeratedAttributeIds?.Add(attributeId);
			}

			// Delete the attribute
			this.Attributes.Remove(attributeId);

			rollbackActions.Add(() =>
			{
				this.Attributes.Add(attributeId, attributeToDelete);
			});
		}

		/// <summary>
		/// Delete the attribute value from supporting collections and (if we can) from underlying store
		/// </summary>
		private void DeleteAttributeValue(AttributeObjectCompositeKey attributeValueKey, List<Action> rollbackActions)
		{
			object attributeValue;

			// A missing key rejects the whole change set. Deleting the same value twice in one set
			// therefore fails on the second attempt.
			if (!this.AttributeValues.TryGetValue(attributeValueKey, out attributeValue))
			{
				throw new ChangeSetRejectedException(this,
					ChangeSetRejectionReason.CannotDeleteNonExistentAttributeValue,
					string.Format(Text.CannotDeleteNonExistentAttributeValue, attributeValueKey),
					attributeValueKey);
			}

			// Remove the attribute value keys
			this.AttributeValueKeysByAttributeId[attributeValueKey.AttributeId].Remove(attributeValueKey);
			this.AttributeValueKeysByObjectId[attributeValueKey.ObjectId].Remove(attributeValueKey);

			// Remove the attribute value
			this.AttributeValues.Remove(attributeValueKey);

			rollbackActions.Add(() =>
			{
				this.AttributeValues.Add(attributeValueKey, attributeValue);
				this.AttributeValueKeysByObjectId[attributeValueKey.ObjectId].Add(attributeValueKey);
				this.AttributeValueKeysByAttributeId[attributeValueKey.AttributeId].Add(attributeValueKey);
			});

			// If this value is enumerating, remove it from its EnumeratingValue list
			if (attributeValue is Guid)
			{
				List<AttributeObjectCompositeKey> enumerationValueAttributeValues;

				// TryGetValue is used because the enumeration value's reverse list may already
				// have been removed during a cascade.
				if (this.AttributeValueKeysByEnumerationValueId.TryGetValue((Guid)attributeValue, out enumerationValueAttributeValues))
				{
					enumerationValueAttributeValues.Remove(attributeValueKey);

					rollbackActions.Add(() =>
					{
						enumerationValueAttributeValues.Add(attributeValueKey);
					});
				}
			}
		}

		/// <summary>
		/// Delete the enumeration value from supporting collections and (if we can) from the underlying datastore
		/// </summary>
		private void DeleteEnumerationValue(Guid enumerationValueId, List<Action> rollbackActions)
		{
			// Delete any attributes referring to this enumeration value
			AttributeCorrelation<EnumerationValue> correlatedEnumerationValue;

			if (!this.EnumerationValues.TryGetValue(enumerationValueId, out correlatedEnumerationValue))
			{
				throw new ChangeSetRejectedException(this,
					ChangeSetRejectionReason.CannotDeleteNonExistentEnumerationValue,
					string.Format(Text.CannotDeleteNonExistentEnumerationValue, enumerationValueId),
					enumerationValueId);
			}

			// ToList copies the keys first, because DeleteAttributeValue removes entries from this
			// same list while the loop runs.
			foreach (var attributeValueKey in this.AttributeValueKeysByEnumerationValueId[enumerationValueId].ToList())
			{
				this.DeleteAttributeValue(attributeValueKey, rollbackActions);
			}

			// Delete all attribute value pointers to this enumeration value from the list

			var snapshotAttributeValueKeysByEnumerationValueId = this.AttributeValueKeysByEnumerationValueId[enumerationValueId];

			// Delete the enumeration value list as well (we don't need to remove anything else from attributeValues because we already removed the individual values above)
			this.AttributeValueKeysByEnumerationValueId.Remove(enumerationValueId);

			// Delete the enumeration value itself from the list of enumeration values
			this.EnumerationValueIdsByAttributeId[correlatedEnumerationValue.AttributeId].Remove(enumerationValueId);

			// Delete the enumeration value from the expressly-recorded list of enumeration values
			this.EnumerationValues.Remove(enumerationValueId);

			rollbackActions.Add(() =>
			{
				this.EnumerationValues.Add(enumerationValueId, correlatedEnumerationValue);

				this.EnumerationValueIdsByAttributeId[correlatedEnumerationValue.AttributeId].Add(enumerationValueId);

				this.AttributeValueKeysByEnumerationValueId.Add(enumerationValueId, snapshotAttributeValueKeysByEnumerationValueId);
			});
		}

		/// <summary>
		/// Delete the interest from supporting collections and (if we can) from underlying store
		/// </summary>
		private void DeleteInterest(Guid interestId, List<Action> rollbackActions)
		{
			ItemPersonCorrelation<Interest> correlatedInterest;

			if (!this.Interests.TryGetValue(interestId, out correlatedInterest))
			{
				throw new ChangeSetRejectedException(this,
					ChangeSetRejectionReason.CannotDeleteNonExistentInterest,
					string.Format(Text.CannotDeleteNonExistentInterest, interestId),
					interestId);
			}

			// Delete the interest from any parent container
			this.InterestIdsByItemId[correlatedInterest.ItemId].Remove(interestId);
			this.InterestIdsByPersonId[correlatedInterest.PersonId].Remove(interestId);

			// Delete the interest itself
			this.Interests.Remove(interestId);

			rollbackActions.Add(() =>
			{
				this.Interests.Add(interestId, correlatedInterest);
				this.InterestIdsByPersonId[correlatedInterest.PersonId].Add(interestId);
				this.InterestIdsByItemId[correlatedInterest.ItemId].Add(interestId);
			});
		}

		/// <summary>
		/// Delete the item from supporting collections and (if we can) from underlying store
		/// </summary>
		private void DeleteItem(Guid itemId, List<Action> rollbackActions)
		{
			Item item;

			if (!this.Items.TryGetValue(itemId, out item))
			{
				throw new ChangeSetRejectedException(this,
					ChangeSetRejectionReason.CannotDeleteNonExistentItem,
					string.Format(Text.CannotDeleteNonExistentItem, itemId),
					itemId);
			}

			// Delete any interests and periods referring to this item
			foreach (var interestId in this.InterestIdsByItemId[itemId].ToList())
			{
				this.DeleteInterest(interestId, rollbackActions);
			}

			// The item's interest list is kept as the same instance so rollback reattaches it.
			// Interests removed above are re-added to it by their own undo actions.
			var snapshotInterestIdsByItemId = this.InterestIdsByItemId[itemId];
			this.InterestIdsByItemId.Remove(itemId);
			rollbackActions.Add(() =>
			{
				this.InterestIdsByItemId.Add(itemId, snapshotInterestIdsByItemId);
			});

			// This is a copy for the same reason. DeletePeriod also clears any timing entry for
			// the period.
			foreach (var periodId in this.PeriodIdsByItemId[itemId].ToList())
			{
				this.DeletePeriod(periodId, rollbackActions);
			}

			var snapshotPeriodIdsByItemId = this.PeriodIdsByItemId[itemId];
			this.PeriodIdsByItemId.Remove(itemId);
			rollbackActions.Add(() =>
			{
				this.PeriodIdsByItemId.Add(itemId, snapshotPeriodIdsByItemId);
			});

			// Delete any attribute values referring to this item
			foreach (var attributeValueKey in this.AttributeValueKeysByObjectId[itemId].ToList())
			{
				this.DeleteAttributeValue(attributeValueKey, rollbackActions);
			}

			// Delete the array of attribute value pointers to this item; individual attribute value pointers should already have been removed as part of deleting the attribute value
			var snapshotAttributeValueKeysByObjectId = this.AttributeValueKeysByObjectId[itemId];
			this.AttributeValueKeysByObjectId.Remove(itemId);
			rollbackActions.Add(() =>
			{
				this.AttributeValueKeysByObjectId.Add(itemId, snapshotAttributeValueKeysByObjectId);
			});

			// Delete the item itself
			this.Items.Remove(itemId);
			rollbackActions.Add(() =>
			{
				this.Items.Add(itemId, item);
			});
		}

		/// <summary>
		/// Delete the period from supporting collections and (if we can) from underlying store
		/// </summary>
		private void DeletePeriod(Guid periodId, List<Action> rollbackActions)
		{
			ItemPersonCorrelation<Period> correlatedPeriod;

			if (!this.Periods.TryGetValue(periodId, out correlatedPeriod))
			{
				throw new ChangeSetRejectedException(this,
					ChangeSetRejectionReason.CannotDeleteNonExistentPeriod,
					string.Format(Text.CannotDeleteNonExistentPeriod, periodId),
					periodId);
			}

			Guid personId;

			// Delete the correlation from timing dictionaries if needed
			if (this.TimingByPeriodId.TryGetValue(periodId, out personId))
			{
				this.TimingByPeriodId.Remove(periodId);
				this.TimingByPersonId.Remove(personId);

				rollbackActions.Add(() =>
				{
					this.TimingByPersonId.Add(personId, periodId);
					this.TimingByPeriodId.Add(periodId, personId);
				});
			}

			// Delete the period from any parent containers
			this.PeriodIdsByItemId[correlatedPeriod.ItemId].Remove(periodId);
			this.PeriodIdsByPersonId[correlatedPeriod.PersonId].Remove(periodId);

			// Delete the period itself
			this.Periods.Remove(periodId);

			rollbackActions.Add(() =>
			{
				this.Periods.Add(periodId, correlatedPeriod);
				this.PeriodIdsByPersonId[correlatedPeriod.PersonId].Add(periodId);
				this.PeriodIdsByItemId[correlatedPeriod.ItemId].Add(periodId);
			});
		}

		/// <summary>
		/// Delete the person from supporting collections and (if we can) from underlying store
		/// </summary>
		private void DeletePerson(Guid personId, List<Action> rollbackActions)
		{
			Person person;

			if (!this.People.TryGetValue(personId, out person))
			{
				throw new ChangeSetRejectedException(this,
					ChangeSetRejectionReason.CannotDeleteNonExistentPerson,
					string.Format(Text.CannotDeleteNonExistentPerson, personId),
					personId);
			}

			// Delete any interests and periods referring to this person
			foreach (var interestId in this.InterestIdsByPersonId[personId].ToList())
			{
				this.DeleteInterest(interestId, rollbackActions);
			}

			var snapshotInterestIdsByPersonId = this.InterestIdsByPersonId[personId];

			this.InterestIdsByPersonId.Remove(personId);

			rollbackActions.Add(() =>
			{
				this.InterestIdsByPersonId.Add(personId, snapshotInterestIdsByPersonId);
			});

			// This is a copy, because DeletePeriod edits this list and also ends any timing the
			// person had running.
			foreach (var periodId in this.PeriodIdsByPersonId[personId].ToList())
			{
				this.DeletePeriod(periodId, rollbackActions);
			}

			var snapshotPeriodIdsByPersonId = this.PeriodIdsByPersonId[personId];

			this.PeriodIdsByPersonId.Remove(personId);

			rollbackActions.Add(() =>
			{
				this.PeriodIdsByPersonId.Add(personId, snapshotPeriodIdsByPersonId);
			});

			// Delete the person itself
			this.People.Remove(personId);

			rollbackActions.Add(() =>
			{
				this.People.Add(personId, person);
			});
		}

		/// <summary>
		/// Creates a new an immutable snapshot which may be read without locking this instance
		/// </summary>
		private void FlushFrame()
		{
			// The snapshots are built lazily on first read after a change. The lambdas read the
			// fields at that time, not now, and IndexedFrame builds on the same Frame value.
			this.Frame = new Lazy<Frame>(() => new Frame(
				this.Attributes,
				this.AttributeValues,
				this.EnumerationValues,
				this.Interests,
				this.Items,
				this.People,
				this.Periods,
				this.TimingByPeriodId.Keys));

			this.IndexedFrame = new Lazy<IndexedFrame>(() => new IndexedFrame(
				this.Frame.Value,
				this.AttributeValueKeysByAttributeId,
				this.AttributeValueKeysByEnumerationValueId,
				this.AttributeValueKeysByObjectId,
				this.EnumerationValueIdsByAttributeId,
				this.InterestIdsByItemId,
				this.InterestIdsByPersonId,
				this.PeriodIdsByItemId,
				this.PeriodIdsByPersonId,
				this.TimingByPeriodId,
				this.TimingByPersonId));
		}

		/// <summary>
		/// Gets an indexed snapshot of data in this instance without locking the instance for the read
		/// </summary>
		public override Task<IndexedFrame> IndexedSnapshotAsync()
		{
			// The read lock covers only forcing the Lazy value. Later reads use the frame without
			// the lock.
			return ReadLockDataAsync(() => IndexedFrame.Value);
		}

		/// <summary>
		/// Updates hash codes of all elements managed by this instance without locking the instance for the read
		/// </summary>
		public override Task RebuildHashesAsync()
		{
			// This takes the write lock, because every dictionary field is replaced.
			return WriteLockDataAsync(async () =>
			{
				await base.RebuildHashesAsync().ConfigureAwait(false);

				// Since the hashes of all of our dictionary keys have changed, we must recreate these so the dictionaries reset their internal indices

				this.Attributes = new Dictionary<Guid, Attribute>(this.Attributes);
				this.AttributeValueKeysByAttributeId = new Dictionary<Guid, List<AttributeObjectCompositeKey>>(this.AttributeValueKeysByAttributeId);
				this.AttributeValueKeysByEnumerationValueId = new Dictionary<Guid, List<AttributeObjectCompositeKey>>(this.AttributeValueKeysByEnumerationValueId);
				this.AttributeValueKeysByObjectId = new Dictionary<Guid, List<AttributeObjectCompositeKey>>(this.AttributeValueKeysByObjectId);
				this.AttributeValues = new Dictionary<AttributeObjectCompositeKey, object>(this.AttributeValues);
				this.EnumerationValueIdsByAttributeId = new Dictionary<Guid, List<Guid>>(this.EnumerationValueIdsByAttributeId);
				this.EnumerationValues = new Dictionary<Guid, AttributeCorrelation<EnumerationValue>>(this.EnumerationValues);
				this.InterestIdsByItemId = new Dictionary<Guid, List<Guid>>(this.InterestIdsByItemId);
				this.InterestIdsByPersonId = new Dictionary<Guid, List<Guid>>(this.InterestIdsByPersonId);
				this.Interests = new Dictionary<Guid, ItemPersonCorrelation<Interest>>(this.Interests);
				this.Items = new Dictionary<Guid, Item>(this.Items);
				this.People = new Dictionary<Guid, Person>(this.People);
				this.PeriodIdsByItemId = new Dictionary<Guid, List<Guid>>(this.PeriodIdsByItemId);
				this.PeriodIdsByPersonId = new Dictionary<Guid, List<Guid>>(this.PeriodIdsByPersonId);
				this.Periods = new Dictionary<Guid, ItemPersonCorrelation<Period>>(this.Periods);
				this.TimingByPeriodId = new Dictionary<Guid, Guid>(this.TimingByPeriodId);
				this.TimingByPersonId = new Dictionary<Guid, Guid>(this.TimingByPersonId);
			});
		}

		/// <summary>
		/// Gets a snapshot of data in this instance without locking the instance for the read
		/// </summary>
		public override Task<Frame> SnapshotAsync()
		{
			return ReadLockDataAsync(() => Frame.Value);
		}
		#endregion

		#region Test Hooks	
		/// <summary>
		/// When set, every change set is rejected after being fully applied, and then rolled back.
		/// </summary>
		public Boolean RollbackTest;

		#endregion

		#region Reading

		#region Data Storage	

		private Lazy<Frame> Frame;
		private Lazy<IndexedFrame> IndexedFrame;

		/// <summary>
		/// Set only by the constructor. It decides whether change tracking is gathered and
		/// BackingStoreCommitAsync is called.
		/// </summary>
		private Boolean HasBackingStore;

		// All objects managed by the core are stored in index-style dictionaries

		private Dictionary<Guid, Attribute> Attributes = new Dictionary<Guid, Attribute>();

		private Dictionary<AttributeObjectCompositeKey, object> AttributeValues = new Dictionary<AttributeObjectCompositeKey, object>();

		private Dictionary<Guid, AttributeCorrelation<EnumerationValue>> EnumerationValues = new Dictionary<Guid, AttributeCorrelation<EnumerationValue>>();

		private Dictionary<Guid, ItemPersonCorrelation<Interest>> Interests = new Dictionary<Guid, ItemPersonCorrelation<Interest>>();

		private Dictionary<Guid, Item> Items = new Dictionary<Guid, Item>();

		private Dictionary<Guid, Person> People = new Dictionary<Guid, Person>();

		private Dictionary<Guid, ItemPersonCorrelation<Period>> Periods = new Dictionary<Guid, ItemPersonCorrelation<Period>>();

		// When considering an object whose parent is an object, it is often helpful to:
		// 	* Determine exactly what child objects a parent has
		// 	* Obtain a pointer to a child given the id of the parent and the id of the child
		// Thus when one object (C) has a parent object (P), we often need to record FOUR traits:
		// 	* The id of the child whose parent is the parent
		// 	* The id of the parent whose child is the parent
		// 	* An array of IDs of all children of a parent
		// 	* A map of the C to its parent, keyed by the id of its parent

		// AV must record 'AttributeId' and 'ObjectId' and 'AttributeValueKeysByAttributeId' and 'AttributeValueKeysByObjectId'

		// Maps from attribute ids to attribute value keys (containing attribute ids and object ids) kept in sync with values stored in this.attributeValues
		private Dictionary<Guid, List<AttributeObjectCompositeKey>> AttributeValueKeysByAttributeId = new Dictionary<Guid, List<AttributeObjectCompositeKey>>();

		// Maps from enumeration value ids to attribute value keys (containing attribute ids and object ids) kept in sync with values stored in this.attributeValues
		private Dictionary<Guid, List<AttributeObjectCompositeKey>> AttributeValueKeysByEnumerationValueId = new Dictionary<Guid, List<AttributeObjectCompositeKey>>();

		// Maps from object ids to attribute value keys (containing attribute ids and object ids) kept in sync with values stored in this.attributeValues
		private Dictionary<Guid, List<AttributeObjectCompositeKey>> AttributeValueKeysByObjectId = new Dictionary<Guid, List<AttributeObjectCompositeKey>>();

		// EV must record 'AV Id' and 'EL Id' and 'AttributeValueKeysByAttributeId'

		// Maps from attribute ids to a list of enumeration value ids belonging to the attributes
		private Dictionary<Guid, List<Guid>> EnumerationValueIdsByAttributeId = new Dictionary<Guid, List<Guid>>();

		// I must record 'IL Id' and 'P Id' and 'InterestIdsByItemId' and 'InterestIdsByPersonId'

		// Maps from an item id to a list of ids belonging to the interests
		private Dictionary<Guid, List<Guid>> InterestIdsByItemId = new Dictionary<Guid, List<Guid>>();

		// Maps from a person id to a list of ids belonging to the interests
		private Dictionary<Guid, List<Guid>> InterestIdsByPersonId = new Dictionary<Guid, List<Guid>>();

		// P must record both 'I Id' and 'PL Id' and 'PeriodIdsByItemId' and 'PeriodIdsByPersonId'

		// Maps from an item id to a list of ids belonging to the periods
		private Dictionary<Guid, List<Guid>> PeriodIdsByItemId = new Dictionary<Guid, List<Guid>>();

		// Maps from a person id to a list of ids belonging to the periods
		private Dictionary<Guid, List<Guid>> PeriodIdsByPersonId = new Dictionary<Guid, List<Guid>>();

		/// <summary>
		/// Graphs of what period ids an person is currently timing (can only time one at a time)
		/// </summary>
		private Dictionary<Guid, Guid> TimingByPeriodId = new Dictionary<Guid, Guid>();

		/// <summary>
		/// Graphs of what period ids an person is currently timing (can only time one at a time)
		/// </summary>
		private Dictionary<Guid, Guid> TimingByPersonId = new Dictionary<Guid, Guid>();

		#endregion

		#endregion
	}
}
