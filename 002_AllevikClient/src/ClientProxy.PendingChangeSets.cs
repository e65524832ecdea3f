/*
 * Applies one ChangeSet to the client proxy's view model in a fixed order. It takes an indexed
 * snapshot frame and works out which attributes, enumeration values, interests, periods, items and
 * people must go. It strips their references from the registered views, deletes them, and then
 * creates or updates attributes, enumeration values, item attribute values, items, people,
 * interests and periods. Timing start and stop come last. The frame and a second-granular UTC time
 * are published on ProcessingFrame and ProcessingTime for the whole pass and cleared at the end,
 * so every step reads one frame and one clock value.
 */
namespace Allevik.Client
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Threading.Tasks;
    using Allevik.Transport;
    using Views;
    using Views.Entities;
    using Entities;

    #endregion

    // This partial implements the changeset model reconciliation algorithm to update 
    // the view model.
    public sealed partial class ClientProxy : IClientProxy, IWrapped<ClientProxy>, INotifyPropertyChanged
    {
        /// <summary>
        /// Reconciles the proxy's observable collections and their ById and ItemPerson lookups
        /// against the new frame. Deletion steps index the ById maps directly, so an id that is
        /// deleted or diffed out must already be held by the proxy, or the indexer throws
        /// KeyNotFoundException. Deletions run before creations, so a changeset that deletes and
        /// recreates the same id ends with a fresh view object rather than an updated one.
        /// </summary>
        private async Task ApplyPendingChangeSetAsync(ChangeSet changeSet)
        {
            // `?.Any() == true` treats a null list the same as an empty one. Permission properties
            // are refreshed before the snapshot is read only in multiple-user mode, and only when
            // people were created, updated or deleted.
            if (this.UserMode == UserMode.Multiple
                && (changeSet.CreateOrUpdatePeople?.Any() == true
                    || changeSet.DeletePeople?.Any() == true))
            {
                await this.RefreshPermissionPropertiesAsync();
            }

            // The continuation may resume off the caller's context because of
            // ConfigureAwait(false). All later reads of entity state go through this one frame.
            var currentFrame = await this.ChangeApplicationListener.IndexedSnapshotAsync().ConfigureAwait(false);

            // Use the same snapshot time basis for this timing processing round, yet still get the latest information by using the changed snapshot frame.

            var processingTime = Allevik.Extensions.ApplyGranularity(DateTime.UtcNow, TemporalGranularity.Second);

            // These three properties hold pass-wide state for helpers called below, such as item
            // and view construction. They are set to null again only at the very end.
            this.ProcessingFrame = currentFrame;
            // A new, empty lookup is created for every pass, so nothing cached in one changeset
            // carries over to the next.
            this.ProcessingEnumerationValueViewItemLookUp = new Dictionary<Guid, IEnumerable<IViewItem>>();
            this.ProcessingTime = processingTime;

            // To mark the client away, the client proxy has an explicit representation of the user's person.
            if (currentFrame.People[this.PersonId].WentAway.HasValue)
            {
                // The backing field is written directly and the notification is raised by hand.
                // The indexer on People requires the user's own person to be in the frame.
                this._UserIsAway = true;
                this.OnPropertyChanged(nameof(this.UserIsAway));
            }

            // Time periods are not a change gesture and are intimately managed on the client.
            this.TimedPeriodIds = new HashSet<Guid>(currentFrame.PeriodsTiming);

            // The local form of the same processing instant is what the calendar recalculations of
            // interests and periods receive, so every entity in the pass is bucketed against the
            // same local time.
            var localProcessingTime = processingTime.ToLocalTime();
            var localToday = localProcessingTime.Date;

            // Client has access to these object values, but is not referencing the new model view object in the reconcilation.
            // In a separate step passing the new model views onto the client proxy object, the proxy can re-bind affected properties.
            Dictionary<Guid, Dictionary<Guid, Guid>> allItemEnumeratedAttributeValues = new Dictionary<Guid, Dictionary<Guid, Guid>>();
            Dictionary<Guid, Dictionary<Guid, string>> allItemTextAttributeValues = new Dictionary<Guid, Dictionary<Guid, string>>();

            // Explicit deletions seed the working sets, and a null list becomes an empty one. The
            // sets grow below with dependants that the changeset does not name.
            var allAffectedAttributeIds = new HashSet<Guid>(changeSet.DeleteAttributes ?? new Guid[0]);
            var affectedItemIds = new HashSet<Guid>(changeSet.DeleteItems ?? new Guid[0]);
            var affectedPersonIds = new HashSet<Guid>(changeSet.DeletePeople ?? new Guid[0]);

            HashSet<Guid> enumerationValuesToDelete;

            // When any attribute is deleted, the values to delete are found by difference rather
            // than taken from the changeset. For example, the proxy holds {A, B, C} and the frame
            // holds {A}, so B and C are deleted. This catches values that vanished with their
            // attribute even when DeleteEnumerationValues does not list them.
            if (allAffectedAttributeIds.Count > 0)
            {
                enumerationValuesToDelete = new HashSet<Guid>(this.EnumerationValuesById.Keys);
                enumerationValuesToDelete.ExceptWith(currentFrame.EnumerationValues.Keys);
            }
            else
            {
                enumerationValuesToDelete = new HashSet<Guid>(changeSet.DeleteEnumerationValues ?? new Guid[0]);
            }

            HashSet<Guid> affectedInterestIds, affectedPeriodIds;

            // Deleting items or people can orphan interests and periods, so the same
            // set-difference rule is used. Every interest or period the proxy holds but the frame
            // lacks is deleted.
            if (affectedItemIds.Count > 0 || affectedPersonIds.Count > 0)
            {
                affectedInterestIds = new HashSet<Guid>(this.InterestsById.Keys);
                affectedInterestIds.ExceptWith(currentFrame.Interests.Keys);

                affectedPeriodIds = new HashSet<Guid>(this.PeriodsById.Keys);
                affectedPeriodIds.ExceptWith(currentFrame.Periods.Keys);
            }
            else
            {
                // With no item or person deletions, only the interests and periods the changeset
                // names explicitly are removed.
                affectedInterestIds = new HashSet<Guid>(changeSet.DeleteInterests ?? new Guid[0]);
                affectedPeriodIds = new HashSet<Guid>(changeSet.DeletePeriods ?? new Guid[0]);
            }

            HashSet<Guid> itemsWithChangedAttributeValues;
            // Removing an attribute changes the column set of every item, so every item in the
            // frame gets its attribute values rebuilt below.
            if (allAffectedAttributeIds.Count > 0)
            {
                // Attributes have been delete so the entire item list is affected
                itemsWithChangedAttributeValues = new HashSet<Guid>(currentFrame.Items.Keys);
            }
            else
            {
                // Attribute value keys pair an object id with an attribute id. Only the object
                // (item) id matters here, and items touched by creations and deletions are merged.
                itemsWithChangedAttributeValues = new HashSet<Guid>(changeSet.CreateOrUpdateAttributeValues?.Keys.Select(k => k.ObjectId) ?? new Guid[0]);
                itemsWithChangedAttributeValues.UnionWith(changeSet.DeleteAttributeValues?.Select(k => k.ObjectId) ?? new Guid[0]);

                if (enumerationValuesToDelete.Count > 0)
                {
                    // An item whose enumerated attribute points at a value being deleted must be
                    // rebuilt, even though its own attribute value was not listed as changed.
                    itemsWithChangedAttributeValues.UnionWith(this.ItemsById.Where(i => i.Value.ItemEnumeratedAttributeValues.Values.Any(e => enumerationValuesToDelete.Contains(e)))
                        .Select(i => i.Key));
                }

                // Given enumeration value IDs are created or updated, items referencing them have changed attribute values.
                var createdOrUpdatedEnumerationValueIds = changeSet.CreateOrUpdateEnumerationValues?.Keys;
                // The `?.Any() == true` guard skips the scan over all items when no enumeration
                // values were created or updated.
                if (createdOrUpdatedEnumerationValueIds?.Any() == true)
                {
                    // Specific entity values were notified as changed, and there are specific item predicates that could be affected.
                    itemsWithChangedAttributeValues.UnionWith(
                        this.ItemsById.Where(kv =>
                        {
                            // A fresh copy of the updated ids is made for each item, because
                            // IntersectWith changes the set in place. For example, with updated
                            // {E1, E2} and an item holding {E2, E5}, the intersection is {E2}, so
                            // that item is included.
                            var ids = new HashSet<Guid>(createdOrUpdatedEnumerationValueIds);
                            ids.IntersectWith(kv.Value.ItemEnumeratedAttributeValues.Values);
                            return ids.Count > 0;
                        }).Select(i => i.Key));
                }
            }

            // Predicate references are stripped only when attributes, enumeration values, items or
            // people are going. The interest and period ids ride along as arguments. This runs
            // before any entity is disposed, so views drop their references while the entities
            // still exist.
            if (allAffectedAttributeIds.Count
                + enumerationValuesToDelete.Count
                + affectedItemIds.Count
                + affectedPersonIds.Count > 0)
            {
                // The default attribute and item views can be absent, so they are null-checked.
                // The per-type view lists are iterated directly.
                if (this.DefaultAttributeView != null)
                {
                    await this.DefaultAttributeView.WrapTarget.RemovePredicateReferencesAsync(allAffectedAttributeIds,
                        enumerationValuesToDelete,
                        affectedInterestIds,
                        affectedItemIds,
                        affectedPeriodIds,
                        affectedPersonIds).ConfigureAwait(false);
                }

                if (this.DefaultItemView != null)
                {
                    await this.DefaultItemView.WrapTarget.RemovePredicateReferencesAsync(allAffectedAttributeIds,
                        enumerationValuesToDelete,
                        affectedInterestIds,
                        affectedItemIds,
                        affectedPeriodIds,
                        affectedPersonIds).ConfigureAwait(false);
                }

                // Each view is awaited in turn rather than concurrently, so the views are updated
                // one at a time in list order.
                foreach (IView<IViewAttribute> attributeView in this._AttributeViews)
                {
                    await attributeView.WrapTarget.RemovePredicateReferencesAsync(allAffectedAttributeIds,
                        enumerationValuesToDelete,
                        affectedInterestIds,
                        affectedItemIds,
                        affectedPeriodIds,
                        affectedPersonIds).ConfigureAwait(false);
                }

                // Enumeration value views receive the same six id sets as every other view type.
                // Each view decides which of the sets concern it.
                foreach (IView<IViewEnumerationValue> enumerationValueView in this._EnumerationValueViews)
                {
                    await enumerationValueView.WrapTarget.RemovePredicateReferencesAsync(allAffectedAttributeIds,
                        enumerationValuesToDelete,
                        affectedInterestIds, 
                        affectedItemIds, 
                        affectedPeriodIds, 
                        affectedPersonIds).ConfigureAwait(false);
                }

                // Interest views are cleaned here, before the interests themselves are deleted
                // below.
                foreach (IView<IViewInterest> interestView in this._InterestViews)
                {
                    await interestView.WrapTarget.RemovePredicateReferencesAsync(allAffectedAttributeIds,
                        enumerationValuesToDelete,
                        affectedInterestIds,
                        affectedItemIds,
                        affectedPeriodIds,
                        affectedPersonIds).ConfigureAwait(false);
                }

                // Item views get the same treatment, with the full set of affected ids.
                foreach (IView<IViewItem> itemView in this._ItemViews)
                {
                    await itemView.WrapTarget.RemovePredicateReferencesAsync(allAffectedAttributeIds,
                        enumerationValuesToDelete,
                        affectedInterestIds,
                        affectedItemIds,
                        affectedPeriodIds,
                        affectedPersonIds).ConfigureAwait(false);
                }

                // Period views are processed before the period deletion step further down.
                foreach (IView<IViewPeriod> periodView in this._PeriodViews)
                {
                    await periodView.WrapTarget.RemovePredicateReferencesAsync(allAffectedAttributeIds,
                        enumerationValuesToDelete,
                        affectedInterestIds,
                        affectedItemIds,
                        affectedPeriodIds,
                        affectedPersonIds).ConfigureAwait(false);
                }

                // Person views are the last view type cleaned before the deletions begin.
                foreach (IView<IViewPerson> personView in this._PersonViews)
                {
                    await personView.WrapTarget.RemovePredicateReferencesAsync(allAffectedAttributeIds,
                        enumerationValuesToDelete,
                        affectedInterestIds,
                        affectedItemIds,
                        affectedPeriodIds,
                        affectedPersonIds).ConfigureAwait(false);
                }
            }

            // Having done any required predicate-based item update, here is where the following entities are deleted:
            // Interests
            // Periods
            // Items
            // People
            // Enumeration values
            // Attributes

            // Interest Deletion

            if (affectedInterestIds.Count > 0)
            {
                // Each interest leaves every structure that holds it: the real-time set, its
                // periods' back-links, the item/person lookup, the observable collection and the
                // id map. It is disposed only after it has left the observable collection.
                foreach (var interestId in affectedInterestIds)
                {
                    var interest = this.InterestsById[interestId];

                    // The real-time set can be null, and the null-conditional call then skips the
                    // removal.
                    this.RealTimeDifferenceGranularInterests?.Remove(interest);

                    // Dissociate the periods associated with the interest to delete.

                    if (this.PeriodsByItemPerson.TryGetValue((interest.ItemId, interest.PersonId), out var associatedPeriods))
                    {
                        foreach (var associatedPeriod in associatedPeriods.Values)
                        {
                            // Periods with the same item and person pair keep a link to their
                            // interest, and that link is cleared so they do not point at a
                            // disposed object.
                            associatedPeriod.WrapTarget.AssociatedInterest = null;
                        }
                    }

                    // Put the association in the permission level of the client proxy instead of the view model.
                    this.InterestsByItemPerson.Remove((interest.ItemId, interest.PersonId));

                    this.Interests.Remove(interest);

                    interest.Dispose();

                    this.InterestsById.Remove(interestId);
                }

                foreach (var interestView in this._InterestViews)
                {
                    // Selections in interest views are pruned of the deleted ids once all the
                    // entity removals are complete.
                    await interestView.WrapTarget.ExcludeSelections(affectedInterestIds).ConfigureAwait(false);
                }
            }

            // Maps each deleted period to its person. This lets the PeriodsStopTiming step still
            // find the person for a period that was deleted in this same pass, when PeriodsById no
            // longer has it.
            var deletedPeriodPersonCorrelation = new Dictionary<Guid, Guid>();

            // Period Deletion
            if (affectedPeriodIds.Count > 0)
            {
                foreach (var periodId in affectedPeriodIds)
                {
                    var period = this.PeriodsById[periodId];

                    this.RealTimeDifferenceGranularPeriods?.Remove(period);

                    // If the period's person is not timing anything in the new frame, their
                    // current-item link is cleared. A person still timing another period keeps the
                    // link.
                    if (this.PeopleById.TryGetValue(period.PersonId, out var person))
                    {
                        if (!currentFrame.TimingByPersonId.TryGetValue(person.Id, out Guid _))
                        {
                            if (person.WrapTarget.AssociatedItem != null)
                            {
                                person.WrapTarget.AssociatedItem = null;
                            }
                        }
                    }
                    // Update the period views.
                    var itemPersonKey = (period.ItemId, period.PersonId);
                    // A period is removed from its item/person bucket, and an emptied bucket is
                    // dropped, so a missing key always means no periods for that pair.
                    if (this.PeriodsByItemPerson.TryGetValue(itemPersonKey, out var periods))
                    {
                        periods.Remove(periodId);

                        if (periods.Count == 0)
                        {
                            this.PeriodsByItemPerson.Remove(itemPersonKey);
                        }
                    }

                    // Add cannot collide here, because the ids come from a HashSet.
                    deletedPeriodPersonCorrelation.Add(periodId, period.PersonId);

                    this.Periods.Remove(period);

                    period.Dispose();

                    this.PeriodsById.Remove(periodId);
                }

                foreach (var periodView in this._PeriodViews)
                {
                    await periodView.WrapTarget.ExcludeSelections(affectedPeriodIds).ConfigureAwait(false);
                }
            }

            // Item Deletion
            if (affectedItemIds.Count > 0)
            {
                // Items are first disposed and removed from ItemsById, then removed from the
                // observable Items collection in a second loop.
                List<IViewItem> removedItems = new List<IViewItem>();

                foreach (var itemId in affectedItemIds)
                {
                    var item = this.ItemsById[itemId];

                    removedItems.Add(item);
                    item.Dispose();
                    this.ItemsById.Remove(itemId);
                }

                foreach (var item in removedItems)
                {
                    this.Items.Remove(item);
                }

                foreach (var itemView in this._ItemViews)
                {
                    // Item views prune their selections only after every deleted item has left
                    // both Items and ItemsById.
                    await itemView.WrapTarget.ExcludeSelections(affectedItemIds).ConfigureAwait(false);
                }
            }

            // Person Deletion
            if (affectedPersonIds.Count > 0)
            {
                // People are removed from the observable collection before being disposed and
                // dropped from the id map.
                foreach (var personId in affectedPersonIds)
                {
                    var person = this.PeopleById[personId];

                    this.People.Remove(person);
                    person.Dispose();
                    this.PeopleById.Remove(personId);
                }

                foreach (var personView in this._PersonViews)
                {
                    await personView.WrapTarget.ExcludeSelections(affectedPersonIds).ConfigureAwait(false);
                }
            }

            // Enumeration values are deleted after items and people, which matches the order
            // listed in the comment above.
            if (enumerationValuesToDelete.Count > 0)
            {
                foreach (var enumerationValueId in enumerationValuesToDelete)
                {
                    var enumerationValue = this.EnumerationValuesById[enumerationValueId];

                    this.EnumerationValues.Remove(enumerationValue);

                    enumerationValue.Dispose();

                    this.EnumerationValuesById.Remove(enumerationValueId);
                }

                foreach (var enumerationValueView in this._EnumerationValueViews)
                {
                    // Selections in enumeration value views are pruned last, after all the values
                    // have been disposed.
                    await enumerationValueView.WrapTarget.ExcludeSelections(enumerationValuesToDelete).ConfigureAwait(false);
                }
            }

            // No count guard is needed here, because a foreach over an empty set does nothing. The
            // indexer requires each deleted attribute to be known to the proxy.
            foreach (var attributeId in allAffectedAttributeIds)
            {
                var attribute = this.AttributesById[attributeId];
                this.Attributes.Remove(attribute);
                this.AttributesById.Remove(attributeId);

                // A column is identified by the ItemTextAttributeValues property together with the
                // attribute id as its indexer. The same key is used when columns are added or
                // renamed below.
                var propertyIndexers = new object[] { attributeId };
                var itemTextAssignerProperty = Allevik.Extensions.GetDeepRuntimeProperty(
                    typeof(IViewItemAttributeValueContainerEntityBase), nameof(IViewItemAttributeValueContainerEntityBase.ItemTextAttributeValues));

                // Update the DefaultViewItem view column.
                this.UnregisterViewColumns(this.DefaultItemView, itemTextAssignerProperty, propertyIndexers);

                // Only the default item view and the interest, item, period and person views carry
                // attribute columns in this step.
                foreach (var interestView in this.InterestViews)
                    this.UnregisterViewColumns(interestView, itemTextAssignerProperty, propertyIndexers);

                foreach (var itemView in this.ItemViews)
                    this.UnregisterViewColumns(itemView, itemTextAssignerProperty, propertyIndexers);

                foreach (var periodView in this.PeriodViews)
                    this.UnregisterViewColumns(periodView, itemTextAssignerProperty, propertyIndexers);

                foreach (var personView in this.PersonViews)
                    this.UnregisterViewColumns(personView, itemTextAssignerProperty, propertyIndexers);
            }

            // Records renamed attributes by id, so the enumeration value step can copy the new
            // name onto values of that attribute.
            var changedAttributeNames = new Dictionary<Guid, string>();
            if (changeSet.CreateOrUpdateAttributes != null)
            {
                foreach (var attributeChange in changeSet.CreateOrUpdateAttributes)
                {
                    var attributeChangeValue = attributeChange.Value;

                    // If the attribute is already known, its name and notes are updated in place.
                    // Otherwise a new attribute is wrapped and added.
                    if (this.AttributesById.TryGetValue(attributeChange.Key, out IViewAttribute attribute))
                    {
                        // Update
                        if (attribute.Name != attributeChange.Value.Name)
                        {
                            attribute.WrapTarget.Name = attributeChange.Value.Name;
                            // The changeset keys are unique, so Add does not collide.
                            changedAttributeNames.Add(attributeChange.Key, attributeChange.Value.Name);

                            // Update the view column.
                            var indexers = new object[] { attributeChange.Key };
                            // This resolves the same column property used in deletion and
                            // creation, and its header is matched by property and indexer.
                            var property = Allevik.Extensions.GetDeepRuntimeProperty(typeof(IViewItemAttributeValueContainerEntityBase), nameof(IViewItemAttributeValueContainerEntityBase.ItemTextAttributeValues));

                            // The default item view holds a column for each attribute too, as the
                            // add and delete steps treat it.
                            this.DefaultItemView.ViewColumns.First(vc => vc.Property == property && vc.Indexers.SequenceEqual(indexers)).Header = attributeChangeValue.Name;

                            foreach (var interestView in this.InterestViews)
                            {
                                interestView.ViewColumns.First(vc => vc.Property == property && vc.Indexers.SequenceEqual(indexers)).Header = attributeChangeValue.Name;
                            }

                            foreach (var itemView in this.ItemViews)
                            {
                                itemView.ViewColumns.First(vc => vc.Property == property && vc.Indexers.SequenceEqual(indexers)).Header = attributeChangeValue.Name;
                            }

                            foreach (var periodView in this.PeriodViews)
                            {
                                periodView.ViewColumns.First(vc => vc.Property == property && vc.Indexers.SequenceEqual(indexers)).Header = attributeChangeValue.Name;
                            }

                            foreach (var peopleView in this.PersonViews)
                            {
                                peopleView.ViewColumns.First(vc => vc.Property == property && vc.Indexers.SequenceEqual(indexers)).Header = attributeChangeValue.Name;
                            }
                        }

                        // Notes are compared and copied separately from the name, so a notes-only
                        // change does not touch any column headers.
                        if (attribute.Notes != attributeChange.Value.Notes)
                        {
                            attribute.WrapTarget.Notes = attributeChange.Value.Notes;
                        }
                    }
                    else
                    {
                        // Add.
                        attribute = this.WrapViewAttribute(new ViewAttribute(this,
                            attributeChange.Key,
                            attributeChange.Value.Name,
                            attributeChange.Value.Notes,
                            attributeChange.Value.IsEnumeration)
                        );
                        // The new attribute enters both the collection and the id map before its
                        // columns are created.
                        this.Attributes.Add(attribute);
                        this.AttributesById.Add(attributeChange.Key, attribute);

                        var indexers = new object[] { attributeChange.Key };
                        var property = Allevik.Extensions.GetDeepRuntimeProperty(typeof(IViewItemAttributeValueContainerEntityBase),
                            nameof(IViewItemAttributeValueContainerEntityBase.ItemTextAttributeValues));
                        // The ViewPropertyAttribute on the column property is read once here and
                        // passed to each column creation.
                        var filterPropertyAttribute = property.GetCustomAttribute<ViewPropertyAttribute>();

                        // Add the new attribute as a user column.
                        this.UpdateViewColumnNewModel(this.DefaultItemView, attributeChangeValue, indexers, property, filterPropertyAttribute);

                        foreach (var interestView in this.InterestViews)
                        {
                            this.UpdateViewColumnNewModel(interestView, attributeChangeValue, indexers, property, filterPropertyAttribute);
                        }

                        foreach (var itemView in this.ItemViews)
                        {
                            this.UpdateViewColumnNewModel(itemView, attributeChangeValue, indexers, property, filterPropertyAttribute);
                        }

                        foreach (var periodView in this.PeriodViews)
                        {
                            this.UpdateViewColumnNewModel(periodView, attributeChangeValue, indexers, property, filterPropertyAttribute);
                        }

                        foreach (var personView in this.PersonViews)
                        {
                            this.UpdateViewColumnNewModel(personView, attributeChangeValue, indexers, property, filterPropertyAttribute);
                        }

                        // A plain text attribute needs no enumeration value view, so processing
                        // moves on to the next change.
                        if (!attributeChange.Value.IsEnumeration)
                        {
                            continue;
                        }

                        // The lock serialises access to CreatedEnumeratedAttributes. Remove
                        // returns true only once for each marked id, which consumes the marker so
                        // the view opens a single time.
                        using (await this.CreatedEnumeratedAttributesAccess.LockAsync().ConfigureAwait(false))
                        {
                            if (this.CreatedEnumeratedAttributes.Remove(attributeChange.Key))
                            {
                                // An enumerated attribute created on this client opens a view of its enumeration values.
                                // The view is made from the quick view's own predicate: the editable
                                // form posts its filters to the owner thread, so read back here it
                                // could still be empty.
                                var quickViewSettings = ViewBase.QuickViewEnumerationValues(new[] { attribute });

                                // Builds the enumeration value view from the quick-view settings
                                // for this attribute, and then asks the UI to select it.
                                var enumerationView = await this.CreateEnumerationValueViewAsync(quickViewSettings.BaseSettings, quickViewSettings.PredicateDefinition).ConfigureAwait(false);

                                this.OnSelectView(new SelectViewEventArgs(enumerationView));
                            }
                        }
                    }
                }
            }

            // Update the enumeration values, including the attribute names changed above.
            if (changeSet.CreateOrUpdateEnumerationValues != null)
            {
                // This step runs after the attributes, so changedAttributeNames and any newly
                // added attributes are already in place.
                foreach (var enumerationValueChange in changeSet.CreateOrUpdateEnumerationValues)
                {
                    // The change carries its entity in CorrelatedEntity, while the owning
                    // AttributeId sits on the change itself.
                    var enumerationValueChangeValue = enumerationValueChange.Value.CorrelatedEntity;

                    if (this.EnumerationValuesById.TryGetValue(enumerationValueChange.Key, out IViewEnumerationValue enumerationValue))
                    {
                        // Update
                        if (enumerationValue.Name != enumerationValueChangeValue.Name)
                        {
                            // A rename must reach every item showing this value. For example, if
                            // item X maps attribute A1 to value E1 and E1 is renamed "Blue", X's
                            // text for A1 becomes "Blue".
                            enumerationValue.WrapTarget.Name = enumerationValueChangeValue.Name;

                            // Any item view enumeration value change effects an UI item text value change.
                            foreach (var itemView in this.Items)
                            {
                                // Raise the attribute value changed notification (in use by UI code for item text bindings).
                                if (itemView.ItemEnumeratedAttributeValues.TryGetValue(enumerationValueChange.Value.AttributeId, out Guid itemValueId)
                                    && itemValueId == enumerationValueChange.Key)
                                {
                                    // This path goes through the container target, so the
                                    // attribute value change notification fires for UI text
                                    // bindings.
                                    itemView.WrapViewItemAttributeValueContainerBaseTarget.SetItemTextAttributeValue(enumerationValueChange.Value.AttributeId, enumerationValueChangeValue.Name);
                                }
                            }
                        }

                        // Update the enumeration value view's attribute name.
                        if (changedAttributeNames.TryGetValue(enumerationValue.AttributeId, out string attributeName))
                        {
                            // Only values whose attribute was renamed in this same changeset pick
                            // up the new attribute name.
                            enumerationValue.WrapTarget.AttributeName = attributeName;
                        }
                    }
                    else
                    {
                        // Add

                        var enumerationValueAttributeValueIds = currentFrame.AttributeValueKeysByEnumerationValueId[enumerationValueChange.Key].Select(key => key.ObjectId).ToList();

                        var interestAssociations = new List<ItemPersonCorrelation<Interest>>();
                        var periodAssociations = new List<ItemPersonCorrelation<Period>>();

                        foreach (var entityId in enumerationValueAttributeValueIds)
                        {
                            interestAssociations.AddRange(currentFrame.InterestIdsByItemId[entityId].Select(interestId => currentFrame.Interests[interestId]));
                            periodAssociations.AddRange(currentFrame.PeriodIdsByItemId[entityId].Select(periodId => currentFrame.Periods[periodId]));
                        }

                        var earliestDue = interestAssociations.EarliestDue();
                        var latestComplete = interestAssociations.LatestComplete();
                        var latestEnd = periodAssociations.LatestEnd();

                        // A new value takes its attribute's name from the frame rather than from
                        // the proxy, so it also works for attributes added earlier in this pass.
                        enumerationValue = this.WrapViewEnumerationValue(new ViewEnumerationValue(this,
                            enumerationValueChange.Key,
                            enumerationValueChange.Value.AttributeId,
                            enumerationValueChangeValue.Name,
                            currentFrame.Attributes[enumerationValueChange.Value.AttributeId].Name)
                        );
                        this.EnumerationValues.Add(enumerationValue);
                        this.EnumerationValuesById.Add(enumerationValueChange.Key, enumerationValue);
                    }
                }
            }

            // Update item attribute values

            var itemsWithUpdatedEnumerationValues = new HashSet<Guid>();

            if (itemsWithChangedAttributeValues.Count > 0)
            {
                // Every item rebuilt here also has its search text reset in the loop further
                // below.
                itemsWithUpdatedEnumerationValues.UnionWith(itemsWithChangedAttributeValues);

                // Find items that have attributes that have an updated value.
                var itemAttributes = currentFrame.AttributeValues.Where(av => itemsWithChangedAttributeValues.Contains(av.Key.ObjectId)).ToLookup(av => av.Key.ObjectId);

                // Items that are not yet in ItemsById are skipped here, because new items get
                // their values when they are created in the next step.
                foreach (var itemId in itemsWithChangedAttributeValues)
                {
                    if (this.ItemsById.TryGetValue(itemId, out IViewItem item))
                    {
                        var itemEnumeratedAttributeValues = new Dictionary<Guid, Guid>();
                        var itemTextAttributeValues = new Dictionary<Guid, string>();

                        // A lookup returns an empty sequence for a missing key, so an item with no
                        // values left ends up with empty dictionaries.
                        foreach (var itemAttribute in itemAttributes[itemId])
                        {
                            var key = itemAttribute.Key;
                            var attributeId = key.AttributeId;

                            // Enumerated values are stored as a Guid and shown by the value's
                            // name. Text values go through Convert.ToString, which turns a null
                            // object into an empty string.
                            if (currentFrame.Attributes[attributeId].IsEnumeration)
                            {
                                // Updated Enumerated Values
                                var enumerationValueId = (Guid)itemAttribute.Value;
                                itemEnumeratedAttributeValues.Add(attributeId, enumerationValueId);
                                // The enumeration value is looked up in the frame, so it must be
                                // present there. A value added in this same pass is found as well.
                                itemTextAttributeValues.Add(attributeId, currentFrame.EnumerationValues[enumerationValueId].CorrelatedEntity.Name);
                            }
                            else
                            {
                                // Updated Item Texts
                                itemTextAttributeValues.Add(attributeId, Convert.ToString(itemAttribute.Value));
                            }
                        }

                        // Both dictionaries replace the old contents wholesale rather than
                        // merging. The associated-values query that follows is deferred LINQ, so
                        // it reads EnumerationValuesById when it is enumerated, not when it is
                        // assigned.
                        item.WrapTarget.ResetItemEnumeratedAttributeValues(itemEnumeratedAttributeValues);
                        item.WrapTarget.ResetItemTextAttributeValues(itemTextAttributeValues);

                        // Re-trigger the associated enumeration value navigation.
                        item.WrapTarget.AssociatedEnumerationValues = item.ItemEnumeratedAttributeValues.Values.Where(id => this.EnumerationValuesById.ContainsKey(id)).Select(id => this.EnumerationValuesById[id]);
                    }
                }
            }

            // Update item names

            if (changeSet.CreateOrUpdateItems != null)
            {
                // Create or update the items.
                foreach (var itemChange in changeSet.CreateOrUpdateItems)
                {
                    // A name or notes change on an existing item also schedules a search text
                    // reset. A new item is built with its column values taken from the current
                    // frame.
                    var itemChangeValue = itemChange.Value;

                    if (this.ItemsById.TryGetValue(itemChange.Key, out IViewItem item))
                    {
                        if (item.Name != itemChangeValue.Name)
                        {
                            item.WrapTarget.Name = itemChangeValue.Name;
                            itemsWithUpdatedEnumerationValues.Add(itemChange.Key);
                        }

                        if (item.Notes != itemChangeValue.Notes)
                        {
                            item.WrapTarget.Notes = itemChangeValue.Notes;
                            itemsWithUpdatedEnumerationValues.Add(itemChange.Key);
                        }
                    }
                    else
                    {
                        // Returns a tuple of enumerated and text attribute values for the new
                        // item, gathered through the proxy's pass-wide processing state.
                        var viewColumnValues = EnumerateViewColumnObjectValuesForItem(itemChange.Key);

                        item = this.WrapViewItem(new ViewItem(this,
                            itemChange.Key,
                            itemChangeValue.Name,
                            itemChangeValue.Notes,
                            viewColumnValues.enumeratedAttributeValues,
                            viewColumnValues.textAttributeValues)
                        );
                        // The item enters Items and ItemsById before its associated enumeration
                        // values are assigned.
                        this.Items.Add(item);
                        this.ItemsById.Add(itemChange.Key, item);

                        item.WrapTarget.AssociatedEnumerationValues = item.ItemEnumeratedAttributeValues.Values.Where(id => this.EnumerationValuesById.ContainsKey(id)).Select(id => this.EnumerationValuesById[id]);
                    }
                }
            }

            // Update all items that need attribute search text to be recalculated
            foreach (var itemId in itemsWithUpdatedEnumerationValues)
            {
                // TryGetValue skips ids of items that were deleted earlier in this pass.
                if (this.ItemsById.TryGetValue(itemId, out IViewItem item))
                {
                    item.WrapTarget.ResetTextSearchText();
                }
            }

            // Update person names
            if (changeSet.CreateOrUpdatePeople != null)
            {
                // Create or update the people.
                foreach (var kv in changeSet.CreateOrUpdatePeople)
                {
                    // FirstOrDefault on Guid yields Guid.Empty when no timing period belongs to
                    // this person. Guid.Empty therefore stands for "not timing" below.
                    var personChange = kv.Value;

                    // Find the period this person is timing, if any.
                    var periodId = currentFrame.PeriodsTiming.FirstOrDefault(_ => currentFrame.Periods[_].PersonId == kv.Key);

                    if (this.PeopleById.TryGetValue(kv.Key, out IViewPerson personView))
                    {
                        // The link is changed only on a mismatch. If the person has an item but is
                        // not timing, the link is cleared. If the person has no item but is
                        // timing, it is set. A person already linked while timing keeps the
                        // current link.
                        if ((personView.ItemId != null) == (periodId == Guid.Empty))
                        {
                            if (periodId == Guid.Empty)
                            {
                                // The person had an associated item, but the new frame shows the person no longer has an associated item.
                                personView.WrapTarget.AssociatedItem = null;
                            }
                            else
                            {
                                // Update.
                                personView.WrapTarget.AssociatedItem = this.ItemsById[currentFrame.Periods[periodId].ItemId];
                            }
                        }

                        if (personView.Name != personChange.Name)
                        {
                            personView.WrapTarget.Name = personChange.Name;
                        }

                        var time = personView.WentAway;
                        if (time == personChange.WentAway)
                        {
                            // An unchanged WentAway value skips only the assignment that follows,
                            // because the name has already been handled.
                            continue;
                        }

                        personView.WrapTarget.WentAway = personChange.WentAway;
                    }
                    else
                    {
                        // Add
                        personView = this.WrapViewPerson(new ViewPerson(this,
                            kv.Key,
                            personChange.Name,
                            personChange.WentAway)
                        );
                        // A new person is linked to an item only if the frame shows them timing a
                        // period.
                        this.People.Add(personView);
                        this.PeopleById.Add(kv.Key, personView);
                        if (periodId != Guid.Empty)
                        {
                            personView.WrapTarget.AssociatedItem = this.ItemsById[currentFrame.Periods[periodId].ItemId];
                        }
                    }
                }
            }

            // Update interests
            if (changeSet.CreateOrUpdateInterests?.Count > 0)
            {
                // Create or update the interests.
                foreach (var kv in changeSet.CreateOrUpdateInterests)
                {
                    // Interests are matched by id. Completion and due changes also refresh the
                    // derived flags, the time spans and the calendar properties against the shared
                    // processing time.
                    var interestValue = kv.Value.CorrelatedEntity;

                    if (this.InterestsById.TryGetValue(kv.Key, out IViewInterest interest))
                    {
                        if (interest.Complete != interestValue.Complete)
                        {
                            interest.WrapTarget.IsComplete = interestValue.Complete.HasValue;
                            interest.WrapTarget.Complete = interestValue.Complete;
                            // The time since completion is processingTime minus Complete. For
                            // example, 12:00:00 minus 11:30:00 gives 00:30:00, and no completion
                            // gives null.
                            interest.WrapTarget.TimeSinceComplete = interestValue.Complete == null ? null : (TimeSpan?)(processingTime - interestValue.Complete.Value);
                            interest.WrapTarget.RecalculateCompleteCalendarProperties(localProcessingTime);
                        }

                        if (interest.Due != interestValue.Due)
                        {
                            interest.WrapTarget.IsDue = interestValue.Due.HasValue;
                            interest.WrapTarget.Due = interestValue.Due;
                            // The time until due is Due minus processingTime, which is negative
                            // when overdue. For example, a due time of 11:00:00 at 12:00:00 gives
                            // -01:00:00.
                            interest.WrapTarget.TimeUntilDue = interestValue.Due == null ? null : (TimeSpan?)(interestValue.Due.Value - processingTime);
                            interest.WrapTarget.RecalculateDueCalendarProperties(localProcessingTime);
                        }

                        if (interest.Estimate != interestValue.Estimate)
                        {
                            interest.WrapTarget.Estimate = interestValue.Estimate;
                        }
                    }
                    else
                    {
                        // Add

                        if (!this.PeriodsByItemPerson.TryGetValue((kv.Value.ItemId, kv.Value.PersonId), out var associatedPeriods))
                        {
                            // An empty dictionary stands in when no periods exist for this item
                            // and person pair. It is not registered in PeriodsByItemPerson.
                            associatedPeriods = new Dictionary<Guid, IViewPeriod>();
                        }

                        interest = this.WrapViewInterest(new ViewInterest(this,
                            kv.Key,
                            interestValue.Complete,
                            interestValue.Due,
                            interestValue.Estimate)
                        );
                        // Calendar properties are computed before the interest is published to
                        // Interests.
                        interest.WrapTarget.RecalculateCompleteCalendarProperties(localProcessingTime);
                        interest.WrapTarget.RecalculateDueCalendarProperties(localProcessingTime);
                        this.Interests.Add(interest);
                        this.InterestsById.Add(kv.Key, interest);
                        // Associated entities are set after the interest is placed in
                        // InterestsById.
                        interest.WrapTarget.SetAssociatedEntities();

                        foreach (var associatedPeriod in associatedPeriods.Values)
                            associatedPeriod.WrapTarget.AssociatedInterest = interest;

                        // As per earlier note put the association in the permission level of the client proxy.
                        this.InterestsByItemPerson.Add((kv.Value.ItemId, kv.Value.PersonId), interest);
                    }

                    // Both new and updated interests are offered to the real-time set, which is
                    // skipped when it is null.
                    this.RealTimeDifferenceGranularInterests?.Add(interest);
                }
            }

            // Update periods
            if (changeSet.CreateOrUpdatePeriods?.Count > 0)
            {
                Dictionary<(Guid ItemId, Guid PersonId), Guid> interestKeysByItemIdPersonIdPair = new Dictionary<(Guid, Guid), Guid>();
                foreach (var interestPair in currentFrame.Interests)
                {
                    interestKeysByItemIdPersonIdPair.Add((interestPair.Value.ItemId, interestPair.Value.PersonId), interestPair.Key);
                }

                // Create or update the periods.
                foreach (var periodChange in changeSet.CreateOrUpdatePeriods)
                {
                    var periodChangeValue = periodChange.Value.CorrelatedEntity;

                    var localEnd = periodChangeValue.End.ToLocalTime();
                    var localEndDate = localEnd.Date;

                    // If the period is already known, it is updated in place. A change of item
                    // moves it between item/person buckets, creating the target bucket if needed.
                    if (this.PeriodsById.TryGetValue(periodChange.Key, out IViewPeriod period))
                    {
                        if (period.ItemId != periodChange.Value.ItemId)
                        {
                            // The indexer requires the period's new item to be present already.
                            // Items are created earlier in this pass, so items created in the same
                            // changeset are found.
                            var newItem = this.ItemsById[periodChange.Value.ItemId];
                            var periodOldItemKey = (period.ItemId, period.PersonId);
                            var periodNewItemKey = (periodChange.Value.ItemId, periodChange.Value.PersonId);

                            // Update.
                            if (this.PeriodsByItemPerson.TryGetValue(periodOldItemKey, out var periods))
                            {
                                periods.Remove(periodChange.Key);

                                if (periods.Count == 0)
                                {
                                    this.PeriodsByItemPerson.Remove(periodOldItemKey);
                                }
                            }

                            if (!this.PeriodsByItemPerson.TryGetValue(periodNewItemKey, out periods))
                            {
                                periods = new Dictionary<Guid, IViewPeriod>();
                                this.PeriodsByItemPerson.Add(periodNewItemKey, periods);
                            }

                            // Add throws if the target bucket already holds this period id.
                            periods.Add(periodChange.Key, period);
                            period.WrapTarget.AssociatedItem = newItem;

                            // If this period is still timing, explicitly align the person to the item of the period.
                            if (currentFrame.PeriodsTiming.Contains(periodChange.Key))
                            {
                                // A period still timing carries its person along to the new item.
                                var person = this.PeopleById[periodChange.Value.PersonId];
                                person.WrapTarget.AssociatedItem = newItem;
                            }
                        }

                        // Update

                        if (period.Start != periodChangeValue.Start)
                        {
                            // Start is copied only when it differs from the current value.
                            period.WrapTarget.Start = periodChangeValue.Start;
                        }

                        // The end of a period that is still timing is kept by the device's own clock.
                        if (period.End != periodChangeValue.End
                            && !currentFrame.PeriodsTiming.Contains(periodChange.Key))
                        {
                            period.WrapTarget.End = periodChangeValue.End;
                        }

                        if (period.Notes != periodChangeValue.Notes)
                        {
                            period.WrapTarget.Notes = periodChangeValue.Notes;
                        }
                    }
                    else
                    {
                        // Add

                        period = this.WrapViewPeriod(new ViewPeriod(this,
                            periodChange.Key,
                            periodChangeValue.Start,
                            periodChangeValue.End,
                            periodChangeValue.Notes)
                        );

                        // A new period computes its calendar properties against the same local
                        // processing time as the interests.
                        period.WrapTarget.RecalculateCalendarProperties(localProcessingTime);

                        this.Periods.Add(period);
                        this.PeriodsById.Add(periodChange.Key, period);
                        // Associated entities are resolved after the period is in PeriodsById, but
                        // before it is placed in its item/person bucket.
                        await period.WrapTarget.SetAssociatedEntitiesAsync().ConfigureAwait(false);

                        var itemPersonKey = (periodChange.Value.ItemId, periodChange.Value.PersonId);
                        if (!this.PeriodsByItemPerson.TryGetValue(itemPersonKey, out var periods))
                        {
                            periods = new Dictionary<Guid, IViewPeriod>();
                            this.PeriodsByItemPerson.Add(itemPersonKey, periods);
                        }

                        periods.Add(period.Id, period);
                    }

                    // New and updated periods alike are added to the real-time set when that set
                    // exists.
                    if (this.RealTimeDifferenceGranularPeriods != null)
                    {
                        this.RealTimeDifferenceGranularPeriods.Add(period);
                    }
                }
            }

            // For each stopped period, the person comes from the live period, or else from the
            // record of periods deleted this pass. TryGetValue leaves Guid.Empty on a miss, and no
            // person is then touched.
            if (changeSet.PeriodsStopTiming != null)
            {
                foreach (var periodId in changeSet.PeriodsStopTiming)
                {
                    var personId = Guid.Empty;
                    if (PeriodsById.TryGetValue(periodId, out IViewPeriod period))
                    {
                        personId = period.PersonId;
                        // The stop event fires only for periods that still exist.
                        TimingStopped?.Invoke(this, new TimingEventArgs(period));
                    }
                    else
                    {
                        deletedPeriodPersonCorrelation.TryGetValue(periodId, out personId);
                    }

                    if (personId != Guid.Empty && PeopleById.TryGetValue(personId, out IViewPerson person))
                    {
                        person.WrapTarget.AssociatedItem = null;
                    }
                }
            }

            // Starting timing links the period's person to its item when both are known. The start
            // event fires for any period that still exists.
            if (changeSet.PeriodsStartTiming != null)
            {
                foreach (var periodId in changeSet.PeriodsStartTiming)
                {
                    if (PeriodsById.TryGetValue(periodId, out IViewPeriod period))
                    {
                        if (ItemsById.TryGetValue(period.ItemId, out IViewItem item)
                            && PeopleById.TryGetValue(period.PersonId, out IViewPerson person))
                        {

                            person.WrapTarget.AssociatedItem = item;
                        }

                        TimingStarted?.Invoke(this, new TimingEventArgs(period));
                    }
                }
            }

            // When any period is still timing, or some period stopped in this changeset, the
            // periods-only temporal update runs. Otherwise the applied notification is raised
            // directly.
            if (currentFrame.PeriodsTiming.Count > 0
                || (changeSet.PeriodsStopTiming != null
                    && changeSet.PeriodsStopTiming.Count > 0))
            {
                await this.UpdateTemporalPropertiesAsync(true /* periodsOnly */).ConfigureAwait(false);
            }
            else
            {
                this.NotifyChangeSetApplied();
            }

            // `?.HasTimingControl == false` is false when no transactor is registered, so a
            // missing transactor skips the away update.
            var transactor = await this.ChangeApplicationListener.GetRegistrarAsync<TeamAgentTransactor>().ConfigureAwait(false);

            if (transactor?.HasTimingControl == false
                && changeSet.CreateOrUpdatePeople != null
                && changeSet.CreateOrUpdatePeople.TryGetValue(this.PersonId, out Person userPerson))
            {
                // The user's away state follows the WentAway value of the user's own person record
                // in this changeset.
                await this.SetUserIsAwayAsync(userPerson.WentAway.HasValue, false).ConfigureAwait(false);
            }

            // Clears the pass-wide state published at the start, so nothing holds on to this frame
            // after the pass.
            this.ProcessingFrame = null;
            this.ProcessingEnumerationValueViewItemLookUp = null;
        }
    }
}
