// Alternative versions of Transactor members, moved here from Transactor.cs, .4, .5 and
// .Threading and kept out of the build: the kept copies (locks, chain, snapshots in
// Transactor.cs; the change-application pipeline in Transactor.ChangeApplication.cs) are what Core and 002 match.
using Nito.AsyncEx;
using Allevik.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Attribute = Allevik.Entities.Attribute;

namespace Allevik
{
    public abstract partial class Transactor
    {
        // From Transactor.cs: the apply pipeline of the dictionary-shaped ChangeSet.

        private async Task HandleApplyChangesAsync(ChangeSet changeSet)
        {
            // The try wraps the whole pipeline, from preprocessing through consolidation, scope
            // filtering and ChangesAppliedAsync. Any ChangeSetRejectedException raised along the
            // way is reported through ChangeApplicationRejectedAsync and then rethrown to the
            // caller.
            try
            {
                // Preprocessing runs before any snapshot is taken and before any data lock is
                // held. Whatever it does to changeSet is therefore what gets counted, consolidated
                // and filtered below.
                await ProcessChangesBeforeApplicationAsync(changeSet).ConfigureAwait(false);

                // Declared outside the lambda so the snapshot captured under the stability lock is
                // still available later, both for building the hash-corrected frame and for
                // ChangesAppliedAsync.
                var originalState = default(IndexedFrame);

                // The indexed snapshot is taken under the flow-stack stability lock. It is the
                // "before" state against which the hash checks and the registrant difference in
                // ChangesAppliedAsync are measured.
                await StabilityLockFlowStackAsync(async () =>
                {
                    originalState = await IndexedSnapshotAsync().ConfigureAwait(false);

                }).ConfigureAwait(false);

                // attemptingChanges is the same object as changeSet, not a copy. The filter loops
                // below therefore remove entries from the ChangeSet the caller passed in, and
                // ChangesAppliedAsync later receives that pruned object as inScopeChangeSet.
                var attemptingChanges = changeSet;
                // This is the total number of entries across the sixteen collections. If it is
                // zero after the write-locked block, there is nothing to apply and
                // ChangeSetNoChangesRequiredException follows.
                var attemptingChangesCount = 0;

                // A local function is used so the same count can be taken again after filtering.
                // It reads attemptingChanges and writes attemptingChangesCount through the
                // closure, so it needs no parameters or return value.
                void CountAttemptingChanges()
                {
                    // Each collection may be null, and a null collection counts as 0. Example: two
                    // items to create, one person to delete and every other collection null gives
                    // 3. DeleteAttributes is counted here, but no filter loop below touches it, so
                    // its entries pass through filtering unchanged.
                    attemptingChangesCount =
                        (attemptingChanges.CreateOrUpdateAttributes?.Count ?? 0) +
                        (attemptingChanges.CreateOrUpdateAttributeValues?.Count ?? 0) +
                        (attemptingChanges.CreateOrUpdateEnumerationValues?.Count ?? 0) +
                        (attemptingChanges.CreateOrUpdateInterests?.Count ?? 0) +
                        (attemptingChanges.CreateOrUpdateItems?.Count ?? 0) +
                        (attemptingChanges.CreateOrUpdatePeople?.Count ?? 0) +
                        (attemptingChanges.CreateOrUpdatePeriods?.Count ?? 0) +
                        (attemptingChanges.DeleteAttributes?.Count ?? 0) +
                        (attemptingChanges.DeleteAttributeValues?.Count ?? 0) +
                        (attemptingChanges.DeleteEnumerationValues?.Count ?? 0) +
                        (attemptingChanges.DeleteInterests?.Count ?? 0) +
                        (attemptingChanges.DeleteItems?.Count ?? 0) +
                        (attemptingChanges.DeletePeople?.Count ?? 0) +
                        (attemptingChanges.DeletePeriods?.Count ?? 0) +
                        (attemptingChanges.PeriodsStartTiming?.Count ?? 0) +
                        (attemptingChanges.PeriodsStopTiming?.Count ?? 0);
                }

                // This first count, taken before the write lock, decides whether consolidation and
                // filtering run at all.
                CountAttemptingChanges();
                
                // Consolidation and scope filtering run under the data write lock, so no reader
                // holding the data read lock sees the change set or the registrar while entries
                // are being replaced or removed.
                await WriteLockDataAsync(async () =>
                {
                    // When the count is zero the whole block is skipped and the count stays 0.
                    // That leads to the no-changes exception once the write lock is released.
                    if (attemptingChangesCount != 0)
                    {
                        // The registrar consolidates the attempted changes and yields the
                        // Transactor that replaces _Registrar. The callback handed to it does no
                        // application work itself: it only raises the suppression flag and answers
                        // with an empty ChangeSet.
                        _Registrar = await _Registrar.ConsolidateChangesAsync(
                            attemptingChanges,
                            (ChangeSet appliedChanges) =>
                            {
                                // Marks the next registrant notification in ChangesAppliedAsync
                                // for suppression. ChangesAppliedAsync passes the flag on and then
                                // resets it to false, so the mark covers a single application.
                                PreventRegistrantNotificationOnNextChangesetApplication = true;

                                // Task.FromResult wraps the empty ChangeSet without any
                                // asynchronous work.
                                return Task.FromResult(new ChangeSet());
                            }
                            );

                        #region Verify Filtered Changes Applied to Registrant

                        // Each filter loop keeps only the entries within the scope of the final
                        // registrant. That registrant is fetched again for every entry. If the
                        // lookup gives null or a type that matches no case, the entry is kept.
                        // Attributes are judged by their Item or Person.
                        foreach (var change in attemptingChanges.CreateOrUpdateAttributes ?? Enumerable.Empty<KeyValuePair<Guid, Attribute>>())
                        {
                            // Pattern switch on the final registrant. Item registrants compare
                            // against ItemId, person registrants against PersonId, and period
                            // registrants against the items the period spans.
                            switch ((await GetRegistrantAsync<BaseRegistrant>(r => r.IsFinalRegistrant == true, true).ConfigureAwait(false)))
                            {
                                case ItemRegistrant ir:
                                    // Under an item registrant, an attribute is kept only when its
                                    // Item.Id equals ItemId. Example: with ItemId A, an attribute
                                    // on item B is removed and one on item A stays.
                                    if (change.Value.Item.Id != ir.ItemId)
                                        attemptingChanges.CreateOrUpdateAttributes.Remove(change.Key);
                                    break;
                                case PersonRegistrant pr:
                                    // Under a person registrant, an attribute is judged by its
                                    // Person rather than its Item.
                                    if (change.Value.Person.Id != pr.PersonId)
                                        attemptingChanges.CreateOrUpdateAttributes.Remove(change.Key);
                                    break;
                                case PeriodRegistrant pr:
                                    {
                                        // A null result from GetSpannedItemsAsync removes the
                                        // entry, the same as a list in which no spanned item
                                        // matches.
                                        var spannedItems = (await pr.GetSpannedItemsAsync().ConfigureAwait(false));
                                        if (spannedItems == null || spannedItems.Any(si => si.Id == change.Value.Item.Id) == false)
                                            attemptingChanges.CreateOrUpdateAttributes.Remove(change.Key);
                                    }
                                    break;
                            }
                        }
                        // Attribute values are keyed by AttributeObjectCompositeKey. Their scope
                        // test uses the key's ObjectId, not anything in the stored value, and the
                        // same ObjectId is compared in all three cases.
                        foreach (var change in attemptingChanges.CreateOrUpdateAttributeValues ?? Enumerable.Empty<KeyValuePair<AttributeObjectCompositeKey, object>>())
                        {
                            switch ((await GetRegistrantAsync<BaseRegistrant>(r => r.IsFinalRegistrant == true, true).ConfigureAwait(false)))
                            {
                                case ItemRegistrant ir:
                                    if (change.Key.ObjectId != ir.ItemId)
                                        attemptingChanges.CreateOrUpdateAttributeValues.Remove(change.Key);
                                    break;
                                case PersonRegistrant pr:
                                    if (change.Key.ObjectId != pr.PersonId)
                                        attemptingChanges.CreateOrUpdateAttributeValues.Remove(change.Key);
                                    break;
                                case PeriodRegistrant pr:
                                    {
                                        // As for attributes, a period registrant keeps a value
                                        // only when its ObjectId is among the spanned item ids,
                                        // and null spanned items remove it.
                                        var spannedItems = (await pr.GetSpannedItemsAsync().ConfigureAwait(false));
                                        if (spannedItems == null || spannedItems.Any(si => si.Id == change.Key.ObjectId) == false)
                                            attemptingChanges.CreateOrUpdateAttributeValues.Remove(change.Key);
                                    }
                                    break;
                            }
                        }
                        // Enumeration values are judged by their Correlate in all three cases,
                        // whichever registrant type is final.
                        foreach (var change in attemptingChanges.CreateOrUpdateEnumerationValues ?? Enumerable.Empty<KeyValuePair<Guid, AttributeCorrelation<EnumerationValue>>>())
                        {
                            switch ((await GetRegistrantAsync<BaseRegistrant>(r => r.IsFinalRegistrant == true, true).ConfigureAwait(false)))
                            {
                                case ItemRegistrant ir:
                                    if (change.Value.Correlate.Id != ir.ItemId)
                                        attemptingChanges.CreateOrUpdateEnumerationValues.Remove(change.Key);
                                    break;
                                case PersonRegistrant pr:
                                    if (change.Value.Correlate.Id != pr.PersonId)
                                        attemptingChanges.CreateOrUpdateEnumerationValues.Remove(change.Key);
                                    break;
                                case PeriodRegistrant pr:
                                    {
                                        var spannedItems = (await pr.GetSpannedItemsAsync().ConfigureAwait(false));
                                        if (spannedItems == null || spannedItems.Any(si => si.Id == change.Value.Correlate.Id) == false)
                                            attemptingChanges.CreateOrUpdateEnumerationValues.Remove(change.Key);
                                    }
                                    break;
                            }
                        }
                        // Interests follow the attribute pattern: Item.Id for item and period
                        // registrants, Person.Id for person registrants.
                        foreach (var change in attemptingChanges.CreateOrUpdateInterests ?? Enumerable.Empty<KeyValuePair<Guid, ItemPersonCorrelation<Interest>>>())
                        {
                            switch ((await GetRegistrantAsync<BaseRegistrant>(r => r.IsFinalRegistrant == true, true).ConfigureAwait(false)))
                            {
                                case ItemRegistrant ir:
                                    if (change.Value.Item.Id != ir.ItemId)
                                        attemptingChanges.CreateOrUpdateInterests.Remove(change.Key);
                                    break;
                                case PersonRegistrant pr:
                                    if (change.Value.Person.Id != pr.PersonId)
                                        attemptingChanges.CreateOrUpdateInterests.Remove(change.Key);
                                    break;
                                case PeriodRegistrant pr:
                                    {
                                        var spannedItems = (await pr.GetSpannedItemsAsync().ConfigureAwait(false));
                                        if (spannedItems == null || spannedItems.Any(si => si.Id == change.Value.Item.Id) == false)
                                            attemptingChanges.CreateOrUpdateInterests.Remove(change.Key);
                                    }
                                    break;
                            }
                        }
                        // Items are judged by their own Id in each case. Under a person
                        // registrant, an item is kept only when its Id equals PersonId.
                        foreach (var change in attemptingChanges.CreateOrUpdateItems ?? Enumerable.Empty<KeyValuePair<Guid, Item>>())
                        {
                            switch ((await GetRegistrantAsync<BaseRegistrant>(r => r.IsFinalRegistrant == true, true).ConfigureAwait(false)))
                            {
                                case ItemRegistrant ir:
                                    if (change.Value.Id != ir.ItemId)
                                        attemptingChanges.CreateOrUpdateItems.Remove(change.Key);
                                    break;
                                case PersonRegistrant pr:
                                    if (change.Value.Id != pr.PersonId)
                                        attemptingChanges.CreateOrUpdateItems.Remove(change.Key);
                                    break;
                                case PeriodRegistrant pr:
                                    {
                                        var spannedItems = (await pr.GetSpannedItemsAsync().ConfigureAwait(false));
                                        if (spannedItems == null || spannedItems.Any(si => si.Id == change.Value.Id) == false)
                                            attemptingChanges.CreateOrUpdateItems.Remove(change.Key);
                                    }
                                    break;
                            }
                        }
                        // People are also judged by their own Id in each case, including against
                        // ItemId for an item registrant and against spanned item ids for a period
                        // registrant.
                        foreach (var change in attemptingChanges.CreateOrUpdatePeople ?? Enumerable.Empty<KeyValuePair<Guid, Person>>())
                        {
                            switch ((await GetRegistrantAsync<BaseRegistrant>(r => r.IsFinalRegistrant == true, true).ConfigureAwait(false)))
                            {
                                case ItemRegistrant ir:
                                    if (change.Value.Id != ir.ItemId)
                                        attemptingChanges.CreateOrUpdatePeople.Remove(change.Key);
                                    break;
                                case PersonRegistrant pr:
                                    if (change.Value.Id != pr.PersonId)
                                        attemptingChanges.CreateOrUpdatePeople.Remove(change.Key);
                                    break;
                                case PeriodRegistrant pr:
                                    {
                                        var spannedItems = (await pr.GetSpannedItemsAsync().ConfigureAwait(false));
                                        if (spannedItems == null || spannedItems.Any(si => si.Id == change.Value.Id) == false)
                                            attemptingChanges.CreateOrUpdatePeople.Remove(change.Key);
                                    }
                                    break;
                            }
                        }
                        // Periods follow the interest pattern: Item.Id for item and period
                        // registrants, Person.Id for person registrants.
                        foreach (var change in attemptingChanges.CreateOrUpdatePeriods ?? Enumerable.Empty<KeyValuePair<Guid, ItemPersonCorrelation<Period>>>())
                        {
                            switch ((await GetRegistrantAsync<BaseRegistrant>(r => r.IsFinalRegistrant == true, true).ConfigureAwait(false)))
                            {
                                case ItemRegistrant ir:
                                    if (change.Value.Item.Id != ir.ItemId)
                                        attemptingChanges.CreateOrUpdatePeriods.Remove(change.Key);
                                    break;
                                case PersonRegistrant pr:
                                    if (change.Value.Person.Id != pr.PersonId)
                                        attemptingChanges.CreateOrUpdatePeriods.Remove(change.Key);
                                    break;
                                case PeriodRegistrant pr:
                                    {
                                        var spannedItems = (await pr.GetSpannedItemsAsync().ConfigureAwait(false));
                                        if (spannedItems == null || spannedItems.Any(si => si.Id == change.Value.Item.Id) == false)
                                            attemptingChanges.CreateOrUpdatePeriods.Remove(change.Key);
                                    }
                                    break;
                            }
                        }

                        // Deletions use the same scope tests as the matching create-or-update
                        // collections. There is no loop for DeleteAttributes.
                        foreach (var change in attemptingChanges.DeleteAttributeValues ?? Enumerable.Empty<KeyValuePair<AttributeObjectCompositeKey, object>>())
                        {
                            switch ((await GetRegistrantAsync<BaseRegistrant>(r => r.IsFinalRegistrant == true, true).ConfigureAwait(false)))
                            {
                                case ItemRegistrant ir:
                                    if (change.Key.ObjectId != ir.ItemId)
                                        attemptingChanges.DeleteAttributeValues.Remove(change.Key);
                                    break;
                                case PersonRegistrant pr:
                                    if (change.Key.ObjectId != pr.PersonId)
                                        attemptingChanges.DeleteAttributeValues.Remove(change.Key);
                                    break;
                                case PeriodRegistrant pr:
                                    {
                                        var spannedItems = (await pr.GetSpannedItemsAsync().ConfigureAwait(false));
                                        if (spannedItems == null || spannedItems.Any(si => si.Id == change.Key.ObjectId) == false)
                                            attemptingChanges.DeleteAttributeValues.Remove(change.Key);
                                    }
                                    break;
                            }
                        }
                        // Enumeration-value deletions are judged by Correlate, like their
                        // create-or-update counterparts.
                        foreach (var change in attemptingChanges.DeleteEnumerationValues ?? Enumerable.Empty<KeyValuePair<Guid, AttributeCorrelation<EnumerationValue>>>())
                        {
                            switch ((await GetRegistrantAsync<BaseRegistrant>(r => r.IsFinalRegistrant == true, true).ConfigureAwait(false)))
                            {
                                case ItemRegistrant ir:
                                    if (change.Value.Correlate.Id != ir.ItemId)
                                        attemptingChanges.DeleteEnumerationValues.Remove(change.Key);
                                    break;
                                case PersonRegistrant pr:
                                    if (change.Value.Correlate.Id != pr.PersonId)
                                        attemptingChanges.DeleteEnumerationValues.Remove(change.Key);
                                    break;
                                case PeriodRegistrant pr:
                                    {
                                        var spannedItems = (await pr.GetSpannedItemsAsync().ConfigureAwait(false));
                                        if (spannedItems == null || spannedItems.Any(si => si.Id == change.Value.Correlate.Id) == false)
                                            attemptingChanges.DeleteEnumerationValues.Remove(change.Key);
                                    }
                                    break;
                            }
                        }
                        // Interest deletions use Item.Id, or Person.Id under a person registrant.
                        foreach (var change in attemptingChanges.DeleteInterests ?? Enumerable.Empty<KeyValuePair<Guid, ItemPersonCorrelation<Interest>>>())
                        {
                            switch ((await GetRegistrantAsync<BaseRegistrant>(r => r.IsFinalRegistrant == true, true).ConfigureAwait(false)))
                            {
                                case ItemRegistrant ir:
                                    if (change.Value.Item.Id != ir.ItemId)
                                        attemptingChanges.DeleteInterests.Remove(change.Key);
                                    break;
                                case PersonRegistrant pr:
                                    if (change.Value.Person.Id != pr.PersonId)
                                        attemptingChanges.DeleteInterests.Remove(change.Key);
                                    break;
                                case PeriodRegistrant pr:
                                    {
                                        var spannedItems = (await pr.GetSpannedItemsAsync().ConfigureAwait(false));
                                        if (spannedItems == null || spannedItems.Any(si => si.Id == change.Value.Item.Id) == false)
                                            attemptingChanges.DeleteInterests.Remove(change.Key);
                                    }
                                    break;
                            }
                        }
                        // Item deletions compare the item's own Id in every case.
                        foreach (var change in attemptingChanges.DeleteItems ?? Enumerable.Empty<KeyValuePair<Guid, Item>>())
                        {
                            switch ((await GetRegistrantAsync<BaseRegistrant>(r => r.IsFinalRegistrant == true, true).ConfigureAwait(false)))
                            {
                                case ItemRegistrant ir:
                                    if (change.Value.Id != ir.ItemId)
                                        attemptingChanges.DeleteItems.Remove(change.Key);
                                    break;
                                case PersonRegistrant pr:
                                    if (change.Value.Id != pr.PersonId)
                                        attemptingChanges.DeleteItems.Remove(change.Key);
                                    break;
                                case PeriodRegistrant pr:
                                    {
                                        var spannedItems = (await pr.GetSpannedItemsAsync().ConfigureAwait(false));
                                        if (spannedItems == null || spannedItems.Any(si => si.Id == change.Value.Id) == false)
                                            attemptingChanges.DeleteItems.Remove(change.Key);
                                    }
                                    break;
                            }
                        }
                        // People deletions compare the person's own Id in every case.
                        foreach (var change in attemptingChanges.DeletePeople ?? Enumerable.Empty<KeyValuePair<Guid, Person>>())
                        {
                            switch ((await GetRegistrantAsync<BaseRegistrant>(r => r.IsFinalRegistrant == true, true)))
                            {
                                case ItemRegistrant ir:
                                    if (change.Value.Id != ir.ItemId)
                                        attemptingChanges.DeletePeople.Remove(change.Key);
                                    break;
                                case PersonRegistrant pr:
                                    if (change.Value.Id != pr.PersonId)
                                        attemptingChanges.DeletePeople.Remove(change.Key);
                                    break;
                                case PeriodRegistrant pr:
                                    {
                                        var spannedItems = (await pr.GetSpannedItemsAsync().ConfigureAwait(false));
                                        if (spannedItems == null || spannedItems.Any(si => si.Id == change.Value.Id) == false)
                                            attemptingChanges.DeletePeople.Remove(change.Key);
                                    }
                                    break;
                            }
                        }
                        // Period deletions use Item.Id, or Person.Id under a person registrant.
                        foreach (var change in attemptingChanges.DeletePeriods ?? Enumerable.Empty<KeyValuePair<Guid, ItemPersonCorrelation<Period>>>())
                        {
                            switch ((await GetRegistrantAsync<BaseRegistrant>(r => r.IsFinalRegistrant == true, true).ConfigureAwait(false)))
                            {
                                case ItemRegistrant ir:
                                    if (change.Value.Item.Id != ir.ItemId)
                                        attemptingChanges.DeletePeriods.Remove(change.Key);
                                    break;
                                case PersonRegistrant pr:
                                    if (change.Value.Person.Id != pr.PersonId)
                                        attemptingChanges.DeletePeriods.Remove(change.Key);
                                    break;
                                case PeriodRegistrant pr:
                                    {
                                        var spannedItems = (await pr.GetSpannedItemsAsync().ConfigureAwait(false));
                                        if (spannedItems == null || spannedItems.Any(si => si.Id == change.Value.Item.Id) == false)
                                            attemptingChanges.DeletePeriods.Remove(change.Key);
                                    }
                                    break;
                            }
                        }

                        // Timing entries map a period Guid to a long value. Item and person
                        // registrants look the period up in Periods to compare its ItemId or
                        // PersonId. A period registrant compares the key directly with its
                        // PeriodId.
                        foreach (var change in attemptingChanges.PeriodsStartTiming ?? Enumerable.Empty<KeyValuePair<Guid, long>>())
                        {
                            switch ((await GetRegistrantAsync<BaseRegistrant>(r => r.IsFinalRegistrant == true, true).ConfigureAwait(false)))
                            {
                                case ItemRegistrant ir:
                                    // period is declared in this case section and reused in the
                                    // next one, because all sections of a C# switch share one
                                    // scope.
                                    var period = await Periods.FindAsync(change.Key).ConfigureAwait(false);
                                    if (period.ItemId != ir.ItemId)
                                        attemptingChanges.PeriodsStartTiming.Remove(change.Key);
                                    break;
                                case PersonRegistrant pr:
                                    // This assigns the period variable declared in the
                                    // ItemRegistrant section, not a new one. It is assigned here
                                    // before use, which satisfies definite assignment.
                                    period = await Periods.FindAsync(change.Key).ConfigureAwait(false);
                                    if (period.PersonId != pr.PersonId)
                                        attemptingChanges.PeriodsStartTiming.Remove(change.Key);
                                    break;
                                case PeriodRegistrant pr:
                                    // A period registrant keeps only its own period. Example: with
                                    // PeriodId P, an entry for period Q is removed and one for P
                                    // stays.
                                    if (change.Key != pr.PeriodId)
                                        attemptingChanges.PeriodsStartTiming.Remove(change.Key);
                                    break;
                            }
                        }
                        // Stop timing uses the same three tests as start timing, with the same
                        // shared period variable across sections.
                        foreach (var change in attemptingChanges.PeriodsStopTiming ?? Enumerable.Empty<KeyValuePair<Guid, long>>())
                        {
                            switch ((await GetRegistrantAsync<BaseRegistrant>(r => r.IsFinalRegistrant == true, true).ConfigureAwait(false)))
                            {
                                case ItemRegistrant ir:
                                    var period = await Periods.FindAsync(change.Key).ConfigureAwait(false);
                                    if (period.ItemId != ir.ItemId)
                                        attemptingChanges.PeriodsStopTiming.Remove(change.Key);
                                    break;
                                case PersonRegistrant pr:
                                    period = await Periods.FindAsync(change.Key).ConfigureAwait(false);
                                    if (period.PersonId != pr.PersonId)
                                        attemptingChanges.PeriodsStopTiming.Remove(change.Key);
                                    break;
                                case PeriodRegistrant pr:
                                    if (change.Key != pr.PeriodId)
                                        attemptingChanges.PeriodsStopTiming.Remove(change.Key);
                                    break;
                            }
                        }

                        #endregion Verify Filtered Changes Applied to Registrant

                        // Counting again after filtering means a change set pruned to nothing is
                        // caught by the check below instead of being reported as applied.
                        CountAttemptingChanges();
                    }

                }).ConfigureAwait(false);
                
                // This one check covers both an input that was empty from the start and one
                // filtered down to zero entries. It runs after the write lock is released.
                if (attemptingChangesCount == 0)
                    throw new ChangeSetNoChangesRequiredException();

                // The after-state is read under the read lock, so it reflects the consolidated
                // data without a concurrent writer.
                await ReadLockDataAsync(async () =>
                {
                    // The fresh snapshot is taken only for its Hash; its content fields are not
                    // used.
                    var hashCorrectedFrame = await SnapshotAsync();
                    // Every content field is copied from originalState and only Hash is taken from
                    // the new snapshot, so this frame and originalState differ in Hash alone.
                    var hashCorrectedIndexedFrame = new IndexedFrame
                    {
                        ExecutingAssemblyMajorMinorVersion = originalState.ExecutingAssemblyMajorMinorVersion,
                        Attributes = originalState.Attributes,
                        AttAttributeValues = originalState.AttAttributeValues,
                        EnumerationValues = originalState.EnumerationValues,
                        Hash = hashCorrectedFrame.Hash,
                        Interests = originalState.Interests,
                        Items = originalState.Items,
                        People = originalState.People,
                        Periods = originalState.Periods,
                        PeriodsStart = originalState.PeriodsStart,
                        PeriodsStop = originalState.PeriodsStop
                    };
                    // The reverse change set from comparing the hash-corrected frame with the
                    // original state is what ChangesAppliedAsync checks and processes.
                    // ChangesAppliedAsync tests its Hash against the current data and the original
                    // state.
                    var calculatedChangeSet = hashCorrectedIndexedFrame.CompareTo(originalState).ReverseChangeSet;
                    
                    // Three arguments go on: the before-state, the calculated set, and the
                    // caller's change set as pruned by the filter loops (changeSet, the same
                    // object as attemptingChanges).
                    await ChangesAppliedAsync(originalState, calculatedChangeSet, changeSet).ConfigureAwait(false);

                }).ConfigureAwait(false);
            }
            catch (ChangeSetRejectedException<ChangeSetError> e1)
            {
                // The typed rejection carrying ChangeSetError details is reported the same way as
                // the plain one.
                await ChangeApplicationRejectedAsync(e1).ConfigureAwait(false);
                // throw; rethrows the caught exception with its original stack trace, after the
                // rejection has been reported.
                throw;
            }
            catch (ChangeSetRejectedException e2)
            {
                // The plain rejection is reported and then rethrown unchanged.
                await ChangeApplicationRejectedAsync(e2).ConfigureAwait(false);
                throw;
            }
        }

        /// <summary>
        /// Rejection handling runs ProcessChangeApplicationRejectedAsync inside the alteration lock
        /// of the flow stack. This is the same lock the apply entry points take.
        /// </summary>
        private async Task ChangeApplicationRejectedAsync(ChangeSetRejectedException ex)
        {
            await AlterationLockFlowStackAsync(async () =>
            {
                await ProcessChangeApplicationRejectedAsync(ex).ConfigureAwait(false);
                // The 0 is only the lambda's result; nothing here reads it.
                return 0;

            }).ConfigureAwait(false);
        }

        /// <summary>
        /// After consolidation, this confirms by hash that the data actually moved to the expected
        /// state. It then passes the difference to a non-final registrant and hands everything to
        /// ProcessAppliedChangesAsync.
        /// </summary>
        private async Task ChangesAppliedAsync(IndexedFrame originalState, ChangeSet changeSet, ChangeSet inScopeChangeSet)
        {
            try
            {
                await AlterationLockFlowStackAsync(async () =>
                {
                    await ReadLockDataAsync(async () =>
                    {
                        // A change set with a null Hash skips hash verification entirely and goes
                        // straight to the registrant step.
                        if (changeSet.Hash != null)
                        {
                            // The incoming hash is kept aside because the next lines overwrite
                            // changeSet.Hash.
                            var changeSetHash = changeSet.Hash;
                            var testHashAgainstFrame = await this.SnapshotAsync().ConfigureAwait(false);
                            // changeSet.Hash now holds the current data's hash. The value stays on
                            // the object after this method returns.
                            changeSet.Hash = testHashAgainstFrame.Hash;
                            // If the current hash equals the original state's hash, consolidation
                            // changed nothing.
                            if (originalState.Hash == changeSet.Hash)
                                throw new ChangeSetNoChangesRequiredException();

                            // Swapping puts the expected hash on the snapshot frame, so the test
                            // below compares the expected hash with the current hash now held in
                            // changeSet. Example: original H0, expected H1, current H1 passes;
                            // current H0 is no-changes; current H2 is rejected.
                            testHashAgainstFrame.Hash = changeSetHash;
                            if (testHashAgainstFrame.Hash == null || testHashAgainstFrame.Hash != changeSet.Hash)
                                throw new ChangeSetRejectedException();
                        }

                    }).ConfigureAwait(false);

                    // The registrant difference is computed after the read lock is released but
                    // while the alteration lock is still held.
                    var registrantChanges = ChangeSet.Difference(originalState, changeSet);
                    var registrant = await GetRegistrantAsync().ConfigureAwait(false);

                    // Only a non-final registrant receives the changes, and the current
                    // suppression flag travels with them.
                    if (registrant != null &&
                        registrant.IsFinalRegistrant == false)
                        await registrant.ApplyChangesAsync(registrantChanges, PreventRegistrantNotificationOnNextChangesetApplication).ConfigureAwait(false);
                    // The flag is cleared whether or not a registrant was notified, so one raising
                    // of it suppresses at most one notification.
                    PreventRegistrantNotificationOnNextChangesetApplication = false;

                    // ProcessAppliedChangesAsync receives the before-state, the calculated set and
                    // the caller's in-scope set, in that order.
                    var changesSinceLastAssessment = await ProcessAppliedChangesAsync(
                                originalState,
                                changeSet,
                                inScopeChangeSet
                            ).ConfigureAwait(false);

                }).ConfigureAwait(false);
            }
            catch (ChangeSetRejectedException e2)
            {
                // A rejection from the hash check or later steps is reported here and then
                // rethrown to HandleApplyChangesAsync.
                await ChangeApplicationRejectedAsync(e2).ConfigureAwait(false);
                throw;
            }
        }

        /// <summary>
        /// Public entry point. Under the alteration lock it records the suppression choice,
        /// descends to a transactor with no registrants, and runs the apply pipeline there if that
        /// transactor has a registrar.
        /// </summary>
        public async Task ApplyChangesAsync(ChangeSet changeSet, bool preventRegistrantNotification = false)
        {
            try
            {
                await AlterationLockFlowStackAsync(async () =>
                {
                    // The flag is stored on the transactor the call began on, even when the
                    // descent below applies the changes on a registrant further down.
                    PreventRegistrantNotificationOnNextChangesetApplication = preventRegistrantNotification;

                    var targetTransactor = this;
                    // The update step moves to _Registrants.ElementAtOrDefault(0), because depth
                    // is reset to 0 whenever a registrant was found, and sets -1 only on null,
                    // which also ends the loop. Example: this → A → B, with B having no
                    // registrants, applies on B.
                    for (var depth = 0; targetTransactor != null; targetTransactor = targetTransactor._Registrants.ElementAtOrDefault(depth), depth = targetTransactor == null ? -1 : 0)
                    {
                        // A transactor with no registrants ends the descent, and the lambda
                        // returns from here.
                        if (targetTransactor._Registrants.Count == 0)
                        {
                            // Changes are applied only when the leaf has a registrar. Otherwise
                            // the call returns without applying anything and without throwing.
                            if (await targetTransactor.HasRegistrarAsync())
                                await targetTransactor.HandleApplyChangesAsync(changeSet).ConfigureAwait(false);
                            return 0;
                        }
                    }

                    // This is reached only if the descent yields null. That requires a null entry
                    // in some _Registrants list, since a non-empty list always has an element at
                    // index 0.
                    return 0;

                }).ConfigureAwait(false);
            }
            catch (ChangeSetRejectedException e2)
            {
                // A rejection thrown inside the alteration lock is reported once more here and
                // then rethrown.
                await ChangeApplicationRejectedAsync(e2).ConfigureAwait(false);
                throw;
            }
        }

        /// <summary>
        /// Forwards to ApplyAllPossibleAndGetImpossibleChangesAsync and discards the ChangeSet it
        /// returns.
        /// </summary>
        public Task ApplyAllPossibleChangesAsync(ChangeSet changeSet, Func<ChangeSet, ChangeSet> attemptedChangeSetTransform = null, bool preventRegistrantNotification = false) => ApplyAllPossibleAndGetImpossibleChangesAsync(
            changeSet,
            attemptedChangeSetTransform,
            preventRegistrantNotification
            );

        /// <summary>
        /// Tries the whole set first. If that is rejected with errors, it drops the rejected
        /// entries, applies the difference between the original and pruned sets, and returns that
        /// difference. If the first attempt succeeds it returns ChangeSet.Empty.
        /// </summary>
        public async Task<ChangeSet> ApplyAllPossibleAndGetImpossibleChangesAsync(ChangeSet changeSet, Func<ChangeSet, ChangeSet> attemptedChangeSetTransform = null, bool preventRegistrantNotification = false)
        {
            // The pre-attempt snapshot is used only to resolve attribute Guids when pruning
            // periods for PeriodsStart and PeriodsStop errors.
            var originalState = default(Frame);

            await ReadLockDataAsync(async () =>
            {
                originalState = await SnapshotAsync();
            });

            // Without a transform, attemptingChangeSet is the same object as changeSet. The
            // removals below then also alter the caller's changeSet, and that object is what
            // Difference is called on at the end.
            var attemptingChangeSet = changeSet;
            // The transform runs once. Its result is what gets applied and, on rejection, pruned.
            if (attemptedChangeSetTransform != null)
                attemptingChangeSet = attemptedChangeSetTransform(attemptingChangeSet);

            try
            {
                // First attempt with the full (possibly transformed) set.
                await ApplyChangesAsync(attemptingChangeSet, preventRegistrantNotification).ConfigureAwait(false);
            }
            catch (ChangeSetRejectedException<ChangeSetError> err)
            {
                // A rejection without error details offers nothing to prune, so it is rethrown
                // unchanged.
                if (err.Errors == null)
                    throw;

                // Each error is handled by its Failure type. Only ImmutableAttributeChange,
                // Impossible and SchemeParticipation remove anything; every other type leaves the
                // set as it is.
                foreach (var error in err.Errors)
                {
                    switch (error.Failure)
                    {
                        // Error types with an empty case, from here down to
                        // DestinationDoesNotExist, remove nothing. Their entries remain in the
                        // set.
                        case ChangeSetError.ChangeSetErrorType.Unknown:
                            break;

                        case ChangeSetError.ChangeSetErrorType.Collision:
                            break;

                        case ChangeSetError.ChangeSetErrorType.ConvergeControversies:
                            break;

                        case ChangeSetError.ChangeSetErrorType.DataAcquisitionFailure:
                            break;

                        case ChangeSetError.ChangeSetErrorType.ExecutingAssemblyVersionMajorMinorDifference:
                            break;

                        case ChangeSetError.ChangeSetErrorType.ExecutionFailure:
                            break;

                        // An immutable attribute change removes the entry under error.Key from the
                        // collection that error.Scope names. Impossible and SchemeParticipation
                        // use identical scope handling.
                        case ChangeSetError.ChangeSetErrorType.ImmutableAttributeChange:
                            switch (error.Scope)
                            {
                                case ChangeSetError.ChangeSetScope.Attributes:
                                    attemptingChangeSet.CreateOrUpdateAttributes.Remove(error.Key);
                                    break;
                                case ChangeSetError.ChangeSetScope.AttAttributeValues:
                                    attemptingChangeSet.CreateOrUpdateAttributeValues.Remove(error.Key);
                                    break;
                                case ChangeSetError.ChangeSetScope.EnumerationValues:
                                    attemptingChangeSet.CreateOrUpdateEnumerationValues.Remove(error.Key);
                                    break;
                                case ChangeSetError.ChangeSetScope.Interests:
                                    attemptingChangeSet.CreateOrUpdateInterests.Remove(error.Key);
                                    break;
                                case ChangeSetError.ChangeSetScope.Items:
                                    attemptingChangeSet.CreateOrUpdateItems.Remove(error.Key);
                                    break;
                                case ChangeSetError.ChangeSetScope.People:
                                    attemptingChangeSet.CreateOrUpdatePeople.Remove(error.Key);
                                    break;
                                case ChangeSetError.ChangeSetScope.Periods:
                                    attemptingChangeSet.CreateOrUpdatePeriods.Remove(error.Key);
                                    break;
                                // A PeriodsStart error gives no period key. Instead,
                                // error.CreateOrUpdateValue.A is looked up in the original
                                // snapshot's Attributes, and every period create-or-update whose
                                // Attribute equals that one (compared with ==) and whose Item.Id
                                // equals CreateOrUpdateValue.O is removed.
                                case ChangeSetError.ChangeSetScope.PeriodsStart:
                                    originalState.Attributes.TryGetValue(error.CreateOrUpdateValue.A, out Attribute st);
                                    var corresponding = attemptingChangeSet.CreateOrUpdatePeriods.Where(kv1 => kv1.Value.Attribute == st && kv1.Value.Item.Id == error.CreateOrUpdateValue.O);
                                    foreach (var cor in corresponding)
                                        attemptingChangeSet.CreateOrUpdatePeriods.Remove(cor.Key);
                                    break;
                                case ChangeSetError.ChangeSetScope.PeriodsStop:
                                    // st is the variable declared in the PeriodsStart section,
                                    // reused because switch sections share one scope. If
                                    // TryGetValue fails, st holds its default value.
                                    originalState.Attributes.TryGetValue(error.CreateOrUpdateValue.A, out st);
                                    var correspondingg = attemptingChangeSet.CreateOrUpdatePeriods.Where(kv1 => kv1.Value.Attribute == st && kv1.Value.Item.Id == error.CreateOrUpdateValue.O);
                                    foreach (var cor in correspondingg)
                                        attemptingChangeSet.CreateOrUpdatePeriods.Remove(cor.Key);
                                    break;
                                // Any scope without a case throws a plain Exception. It is not
                                // caught here, so it leaves the method in place of the rejection.
                                default:
                                    throw new Exception();
                            }
                            break;

                        // ImmutableTransaction removes nothing.
                        case ChangeSetError.ChangeSetErrorType.ImmutableTransaction:
                            break;

                        // Impossible errors prune by scope exactly as immutable attribute changes
                        // do.
                        case ChangeSetError.ChangeSetErrorType.Impossible:
                            switch (error.Scope)
                            {
                                case ChangeSetError.ChangeSetScope.Attributes:
                                    attemptingChangeSet.CreateOrUpdateAttributes.Remove(error.Key);
                                    break;
                                case ChangeSetError.ChangeSetScope.AttAttributeValues:
                                    attemptingChangeSet.CreateOrUpdateAttributeValues.Remove(error.Key);
                                    break;
                                case ChangeSetError.ChangeSetScope.EnumerationValues:
                                    attemptingChangeSet.CreateOrUpdateEnumerationValues.Remove(error.Key);
                                    break;
                                case ChangeSetError.ChangeSetScope.Interests:
                                    attemptingChangeSet.CreateOrUpdateInterests.Remove(error.Key);
                                    break;
                                case ChangeSetError.ChangeSetScope.Items:
                                    attemptingChangeSet.CreateOrUpdateItems.Remove(error.Key);
                                    break;
                                case ChangeSetError.ChangeSetScope.People:
                                    attemptingChangeSet.CreateOrUpdatePeople.Remove(error.Key);
                                    break;
                                case ChangeSetError.ChangeSetScope.Periods:
                                    attemptingChangeSet.CreateOrUpdatePeriods.Remove(error.Key);
                                    break;
                                case ChangeSetError.ChangeSetScope.PeriodsStart:
                                    // Same lookup as for immutable attribute changes: the period's
                                    // attribute comes from the original snapshot, and the item
                                    // comes from CreateOrUpdateValue.O.
                                    originalState.Attributes.TryGetValue(error.CreateOrUpdateValue.A, out Attribute st);
                                    var corresponding = attemptingChangeSet.CreateOrUpdatePeriods.Where(kv1 => kv1.Value.Attribute == st && kv1.Value.Item.Id == error.CreateOrUpdateValue.O);
                                    foreach (var cor in corresponding)
                                        attemptingChangeSet.CreateOrUpdatePeriods.Remove(cor.Key);
                                    break;
                                case ChangeSetError.ChangeSetScope.PeriodsStop:
                                    originalState.Attributes.TryGetValue(error.CreateOrUpdateValue.A, out st);
                                    var correspondingg = attemptingChangeSet.CreateOrUpdatePeriods.Where(kv1 => kv1.Value.Attribute == st && kv1.Value.Item.Id == error.CreateOrUpdateValue.O);
                                    foreach (var cor in correspondingg)
                                        attemptingChangeSet.CreateOrUpdatePeriods.Remove(cor.Key);
                                    break;
                                default:
                                    throw new Exception();
                            }
                            break;

                        // Version and range errors remove nothing.
                        case ChangeSetError.ChangeSetErrorType.IncompatibleExecutingAssemblyVersion:
                            break;

                        case ChangeSetError.ChangeSetErrorType.OutOfRange:
                            break;

                        // SchemeParticipation errors prune by scope exactly as the two cases above
                        // do.
                        case ChangeSetError.ChangeSetErrorType.SchemeParticipation:
                            switch (error.Scope)
                            {
                                case ChangeSetError.ChangeSetScope.Attributes:
                                    attemptingChangeSet.CreateOrUpdateAttributes.Remove(error.Key);
                                    break;
                                case ChangeSetError.ChangeSetScope.AttAttributeValues:
                                    attemptingChangeSet.CreateOrUpdateAttributeValues.Remove(error.Key);
                                    break;
                                case ChangeSetError.ChangeSetScope.EnumerationValues:
                                    attemptingChangeSet.CreateOrUpdateEnumerationValues.Remove(error.Key);
                                    break;
                                case ChangeSetError.ChangeSetScope.Interests:
                                    attemptingChangeSet.CreateOrUpdateInterests.Remove(error.Key);
                                    break;
                                case ChangeSetError.ChangeSetScope.Items:
                                    attemptingChangeSet.CreateOrUpdateItems.Remove(error.Key);
                                    break;
                                case ChangeSetError.ChangeSetScope.People:
                                    attemptingChangeSet.CreateOrUpdatePeople.Remove(error.Key);
                                    break;
                                case ChangeSetError.ChangeSetScope.Periods:
                                    attemptingChangeSet.CreateOrUpdatePeriods.Remove(error.Key);
                                    break;
                                case ChangeSetError.ChangeSetScope.PeriodsStart:
                                    // Period start pruning again matches on attribute and item,
                                    // not on a period key.
                                    originalState.Attributes.TryGetValue(error.CreateOrUpdateValue.A, out Attribute st);
                                    var corresponding = attemptingChangeSet.CreateOrUpdatePeriods.Where(kv1 => kv1.Value.Attribute == st && kv1.Value.Item.Id == error.CreateOrUpdateValue.O);
                                    foreach (var cor in corresponding)
                                        attemptingChangeSet.CreateOrUpdatePeriods.Remove(cor.Key);
                                    break;
                                case ChangeSetError.ChangeSetScope.PeriodsStop:
                                    originalState.Attributes.TryGetValue(error.CreateOrUpdateValue.A, out st);
                                    var correspondingg = attemptingChangeSet.CreateOrUpdatePeriods.Where(kv1 => kv1.Value.Attribute == st && kv1.Value.Item.Id == error.CreateOrUpdateValue.O);
                                    foreach (var cor in correspondingg)
                                        attemptingChangeSet.CreateOrUpdatePeriods.Remove(cor.Key);
                                    break;
                                default:
                                    throw new Exception();
                            }
                            break;

                        // Source and destination existence errors remove nothing.
                        case ChangeSetError.ChangeSetErrorType.SourceAlreadyExists:
                            break;

                        case ChangeSetError.ChangeSetErrorType.SourceDoesNotExist:
                            break;

                        case ChangeSetError.ChangeSetErrorType.DestinationAlreadyExists:
                            break;

                        case ChangeSetError.ChangeSetErrorType.DestinationDoesNotExist:
                            break;
                    }
                }

                // The retry applies whatever ChangeSet.Difference yields for the original set
                // against the pruned one.
                attemptingChangeSet = changeSet.Difference(attemptingChangeSet);
                // The retry is outside the try, so a rejection here propagates to the caller
                // without any pruning.
                await this.ApplyChangesAsync(attemptingChangeSet, preventRegistrantNotification).ConfigureAwait(false);
                // The set returned is the same one the retry just applied.
                return attemptingChangeSet;
            }

            // Reached only when the first attempt succeeded.
            return ChangeSet.Empty;
        }

        // From Transactor.ChangeApplication.cs: registration by snapshot exchange, and wrappers repeating Transactor.cs.
        #region Transactor Registration

        public async Task<T> RegisterAsync<T>(T registrant)
            where T : Transactor
        {
            // A registrant that is already connected is refused before any lock is taken.
            if (registrant._IsConnected)
                throw new TransactorConnectedException();

            // Linking and both snapshot exchanges run under this transactor's alteration lock.
            await this.AlterationLockFlowStackAsync(async () =>
            {
                // The link is made in both directions before any snapshot is exchanged, so the
                // registrant already has a registrar when its ApplyChangesAsync descent checks for
                // one.
                registrant._Registrar = this;

                this._Registrants.Add(registrant);

                // This transactor's indexed snapshot is applied to the registrant.
                await this.SnapshotWithoutRegistrant(registrant).ConfigureAwait(continueOnCapturedContext: false);

                // The registrant's own indexed snapshot is then applied to the registrant itself.
                await registrant.SnapshotWithoutRegistrant(registrant).ConfigureAwait(continueOnCapturedContext: false);
            });

            return registrant;
        }

        /// <summary>
        /// Applies this transactor's current state to registrant as a change set, with this
        /// transactor's suppression flag raised for the duration.
        /// </summary>
        async Task SnapshotWithoutRegistrant(Transactor registrant)
        {
            // The flag is not reset in a finally block, so if the apply below throws, it stays
            // true on this transactor.
            this.PreventRegistrantNotificationOnNextChangesetApplication = true;

            // The indexed snapshot is passed to ApplyChangesAsync as the changes to apply.
            var changeset = await this.IndexedSnapshotAsync().ConfigureAwait(continueOnCapturedContext: false);

            // The default preventRegistrantNotification of false is used. ApplyChangesAsync stores
            // that value on registrant, not on this.
            await registrant.ApplyChangesAsync(changeset).ConfigureAwait(continueOnCapturedContext: false);

            // Resetting afterwards limits the raised flag to this one exchange.
            this.PreventRegistrantNotificationOnNextChangesetApplication = false;
        }

        public async Task<IEnumerable<T>> GetRegistrantsAsync<T>(Func<T, bool> predicate = null)
            where T : Transactor
        {
            // An empty list is filled in place by the overload and returned. An empty result means
            // no match.
            List<T> result = new List<T>();

            await this.GetRegistrantsAsync(result, predicate).ConfigureAwait(continueOnCapturedContext: false);

            return result;
        }

        public async Task<IEnumerable<T>> GetRegistrarsAsync<T>(Func<T, bool> predicate = null)
            where T : Transactor
        {
            // Same collect-into-list pattern as for registrants, but over registrars.
            List<T> result = new List<T>();

            await this.GetRegistrarsAsync(result, predicate).ConfigureAwait(continueOnCapturedContext: false);

            return result;
        }

        /// <summary>
        /// Passes true as the second argument, where HasRegistrantAsync passes false.
        /// </summary>
        public Task<T> GetRegistrantAsync<T>(Func<T, bool> predicate)
            where T : Transactor
            => this.GetRegistrantAsync(predicate, true);

        public async Task<bool> HasRegistrantAsync<T>(Func<T, bool> predicate)
            where T : Transactor
        {
            // Passes false as the second argument. Existence is then read from a non-null result.
            var registrantFound = await this.GetRegistrantAsync(predicate, false).ConfigureAwait(continueOnCapturedContext: false);

            return registrantFound != null;
        }

        #endregion

        // From Transactor.ExclusiveDataLocks.cs: connecting a root by re-creating its locks.
        /// <summary>
        /// Connects this <see cref="Transactor"/>, initializing its locks.
        /// </summary>
        /// <returns>A <see cref="Task"/> which yields this <see cref="Transactor"/> when complete.</returns>
        /// <exception cref="TransactorConnectedException">This <see cref="Transactor"/> has already been connected.</exception>
        public async Task<Transactor> ConnectAsync()
        {
            // The flag is checked and set before the locks are created, so a second call throws
            // instead of replacing them.
            if (_IsConnected) throw new TransactorConnectedException();
            _IsConnected = true;

            // Each connect creates a fresh reader-writer lock for data and another for the flow
            // stack, replacing any earlier instances.
            DataLock = new AsyncReaderWriterLock();
            // AsyncLocal values flow with the async execution context, so each logical flow sees
            // its own access mode and acquisition handle. They start at their default values.
            DataLockAccessMode = new AsyncLocal<AccessMode>();
            DataLockAcquisition = new AsyncLocal<IDisposable>();

            FlowStackLock = new AsyncReaderWriterLock();
            FlowStackAccessMode = new AsyncLocal<AccessMode>();
            FlowStackLockAcquisition = new AsyncLocal<IDisposable>();

            // OnConnectedAsync runs under the alteration flow-stack lock, after both locks and
            // their AsyncLocal holders exist.
            await AlterationLockFlowStackAsync(() => OnConnectedAsync()).ConfigureAwait(false);

            // Returns this same transactor, connected.
            return this;
        }

        // From Transactor.Threading.cs: checks repeating Transactor.cs.
		/// <summary>Determines whether a registrant matching the predicate exists for the registration associated with the type of the transactor.</summary>
		/// <param name="predicate">The predicate that the registrant needs to match.</param>
		protected async Task<bool> HasRegistrantAsync (Func<Transactor, bool>? predicate)
		{
			// Passes false as the second argument and reports existence as a non-null result.
			return await GetRegistrantAsync (predicate, false).ConfigureAwait (false) != null;
		}

		/// <summary>Determines whether a registrar of specified type matching the predicate exists.</summary>
		/// <param name="predicate">The predicate that the registrar needs to match.</param>
		protected async Task<bool> HasRegistrarAsync<T> (Func<T, bool>? predicate)
			where T : Transactor
		{
			// Same false-argument lookup, but over registrars of type T.
			return await GetRegistrarAsync<T> (predicate, false).ConfigureAwait (false) != null;
		}

		/// <summary>Determines whether a registrar matching the predicate exists.</summary>
		/// <param name="predicate">The predicate that the registrar needs to match.</param>
		protected async Task<bool> HasRegistrarAsync (Func<Transactor, bool>? predicate)
		{
			// Untyped counterpart of the check above, filtering registrars with a Transactor
			// predicate.
			return await GetRegistrarAsync (predicate, false).ConfigureAwait (false) != null;
		}

    }
}
