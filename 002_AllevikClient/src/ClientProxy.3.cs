using Nito.AsyncEx;
using Allevik.Client.Localization;
using Allevik.Client.Views;
using Allevik.Client.Views.Entities;
using Allevik.Entities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static Allevik.Client.AttributeValueTools;
using static Allevik.Client.EntityTools;
using static Allevik.Client.PeriodTools;
using static Allevik.DateTimeTools;
using static Allevik.ItemTools;
using static System.String;
using static System.Threading.Tasks.Task;

namespace Allevik.Client
{
    public sealed partial class ClientProxy : IClientProxy, IWrapped<ClientProxy>, INotifyPropertyChanged
    {

        public async Task DeleteEntitiesAsync(Guid[] attributeIds = null, Guid[] enumerationValueIds = null,
            Guid[] interestIds = null, Guid[] itemIds = null, Guid[] periodIds = null, Guid[] personIds = null)
        {
            await ApplyChangeSetAsync(new DeleteEntities
            {
                AttributeIds = attributeIds,
                EnumerationValueIds = enumerationValueIds,
                InterestIds = interestIds,
                ItemIds = itemIds,
                PeriodIds = periodIds,
                PersonIds = personIds
            });
        }


        /// <summary>
        /// Updates the person's item timers to account for the current clock time.
        /// </summary>
        private Task UpdateTimingAsync() => LockEntityAccessAsync(async () =>
        {
            TimeSpan byAmount = DateTime.Now - TimingUpdatedAt;
            await ClockChangedAsync(byAmount);
        });

        public async Task StopTimingAsync()
        {
            await LockEntityAccessAsync(async () =>
            {
                await ApplyChangeSetAsync(new StopTiming { PersonId = PersonId });
            });
        }

        /// <summary>
        /// Returns the ID of the earliest period that ends at the start instant (exclusive of the indexed frame) or
        /// the latest period that ends before the start instant. If there are no such periods, returns
        /// <see cref="Guid.Empty"/>.
        /// </summary>
        internal async Task<Guid> GetAdjoiningPeriodIdAsync(Guid personId, Guid itemId, DateTime? endInstant = null, DateTime? startInstant = null,
            IndexedFrame indexedFrame = null)
        {
            if (endInstant != null)
            {
                // Get the earliest period in the frame that ends at the desired start instant; if there is none, get the
                // latest period that ends before the desired instant.

                IndexedFrame currentIndexedFrame = GetCurrentIndexedFrame();

                if (indexedFrame == null)
                    // No indexed frame was supplied. Use the current one.
                    indexedFrame = currentIndexedFrame;
                else if (indexedFrame != currentIndexedFrame)
                {
                    // Determine the query window through model population publication. Do not use IPM as the publication has
                    // already been fulfilled to publish periods at least this frame back in history, and reduplicating
                    // periods that are already pending would eventually cause old instances of those pending periods to be
                    // published again, including their item names at the time.

                    Frame<Period> queryWindow = await Publication.PublishPeriodsAsync(personId, indexedFrame);

                    // If the query window reaches back to the item's user-level creation and the
                    // item is still in infancy, Empty.Id is returned so that no earlier period is
                    // picked.
                    if (queryWindow.StartInstant <= await GetItemUserCreatedAtAsync(itemId) && await IsItemInfancyAsync(itemId))
                    {
                        // The item is not yet created and the query window includes its infancy. Use that as the candidate
                        // instead of searching for any earlier period.
                        return Empty.Id;
                    }
                }

                // The latest candidate is an adjoining period included in the current indexed frame.  If that frame's first period
                // ends before the instant, no candidates were found in that frame. Otherwise, select the latest candidate and, set its interest, and return its ID.

                // Ignore nullable-ness and potential for arithmetic overflow as we can assume weird calendars aren't
                // being used. Also, consider periods that overlap the query start by up to a second or the minimum timed
                // period in the excluded case, whichever is greater, as these periods would later come up as overlapping
                // if no period was created.

                Frame<Period> isolatedPeriodsFrame = await Publication.PublishIsolatedPeriodsAsync(personId, itemId, indexedFrame);

                // Start over the frame window with a starter period that ends exactly at the window time.

                DateTime latestOverlapInstant = ((DateTime)endInstant).AddSeconds(-1).CompareToMaximum(0,
                    Empty.MaximumMinimumTimedPeriodDuration - TimeSpan.FromSeconds(1));

                // The minimum argument is a period ending exactly at endInstant, so a result is
                // always produced, and the assertion below relies on that.
                Period latestPeriod = await GetLatestPeriodAsync(
                    p => p.PersonId == personId && p.StartInstant >= p.EndInstant && p.EndInstant != DateTime.MaxValue && p.EndInstant >= latestOverlapInstant && p.EndInstant <= (DateTime)endInstant && isolatedPeriodsFrame.IndexedEntities.Contains(p),
                    p => p.EndInstant, minimum:new Period { EndInstant = (DateTime)endInstant }, indexedFrame: indexedFrame);
                
                Contract.Assert(latestPeriod != null);

                return latestPeriod.Id;
            }

            // Get the latest period in the frame that ends before the desired end instant.

            if (startInstant == null)
                throw new ArgumentNullException(nameof(startInstant));

            DateTime earliestOverlapInstant  = ((DateTime)startInstant).AddSeconds(1).CompareToMinimum(0,
                1 - Empty.MaximumMinimumTimedPeriodDuration.TotalSeconds);

            Period earliestPeriod = await GetEarliestPeriodAsync(
                p => p.PersonId == personId && p.ItemId == itemId && p.StartInstant >= earliestOverlapInstant && p.StartInstant == p.EndInstant && p.EndInstant <= (DateTime)startInstant,
                p => p.EndInstant, maximum: new Period { EndInstant = (DateTime)startInstant }, indexedFrame: indexedFrame);

            // Empty.Id means no adjoining period; callers compare against it instead of checking
            // for null.
            return earliestPeriod?.Id ?? Empty.Id;
        }


        /// <summary>
        /// Begins timing an item and returns the ID of the created period.  If another item is currently being timed, the
        /// earlier period may be adjusted to not overlap with the new one.  Overridden start times are consumed before
        /// the current time is considered.
        /// </summary>
        public async Task<Guid> StartTimingAsync(Guid itemId, DateTime? overrideStartTime = null)
        {
            Guid presentPeriodId = Empty.Id;

            await LockEntityAccessAsync(async () =>
            {
                // Ensure the item is not infancy. Such items must be created during creation of other periods.

                Contract.Assert(await IsItemInfancyAsync(itemId) == false);

                // A pending TimingOverrideStartTime takes precedence over the argument. It is
                // cleared below on every path that uses or discards it.
                overrideStartTime = TimingOverrideStartTime ?? overrideStartTime;

                // First back-date the end instant of an adjoining period if warranted to avoid overlap with a new one.

                Guid adjoiningPeriodId = await GetAdjoiningPeriodIdAsync(PersonId, itemId, endInstant: overrideStartTime);

                // Publish the adjoining period if needed, for now, then update all periods including it locally.

                if (adjoiningPeriodId != Empty.Id)
                {
                    // A period that is not local must be published and the timing refreshed before
                    // its end instant is read; otherwise the adjustment below would read a stale
                    // value.
                    if (!await IsPeriodLocalAsync(adjoiningPeriodId))
                    {
                        // Publish the adjoining period so that it can be adjusted and have its successor possibly inserted, below.

                        await Publication.PublishPeriodsAsync(PersonId, await GetCurrentIndexedFrameAsync(), new[] {adjoiningPeriodId});

                        // Update all periods' public resolution before reading one.

                        await UpdateTimingAsync();
                    }

                    // Ensure the adjoining period ends at or after the desired timing start.

                    DateTime adjoiningPeriodEndInstant = await GetPeriodEndInstantAsync(adjoiningPeriodId);

                    // The start is moved to the adjoining period's end unless that end equals its
                    // item's user-level creation instant. That case is left for the infancy
                    // handling at the end of this method.
                    if (!(await GetItemUserCreatedAtAsync(await GetPeriodItemIdAsync(adjoiningPeriodId)) is DateTime itemUserCreatedAt && adjoiningPeriodEndInstant == itemUserCreatedAt))
                    {
                        // The period is not that at which its item was created at the user level, handled farther below.

                        overrideStartTime = adjoiningPeriodEndInstant;
                    }
                }

                // Stop all timing, if any. This needs to happen with the period's instants as-is, before they're changed, below. These periods may end ahead of now. Avoids overlaps.

                Transactor.StopTiming(PersonId);

                // If the adjoining period is not already for the correct item, insert a new one before it for that item.

                if (adjoiningPeriodId != Empty.Id && await GetPeriodItemIdAsync(adjoiningPeriodId) != itemId)
                {
                    // An adjoining period exists but is not for the correct item.  Leave it unchanged and insert a new
                    // one for the item before the adjoining period.

                    // The new period's start and end instants default towards an ends-to-ends relationship when possible.
                    // If the adjoining period has zero duration, the new one begins at the same instant to avoid
                    // overlapping it and/or going backwards in time, if needed. Otherwise, the new period begins where
                    // the adjoining one ends. This is fine for backdated timing as well as that overlaps are eliminated
                    // when possible.
                    // Pending periods are always published before any other changes are published, so the new period has to be switched to online.

                    if (adjoiningPeriodId == PresentPeriodId)
                    {
                        // When the adjoining period is the present one, the online switch and the
                        // new period go in one change set, so both are applied together.
                        Debug.WriteLine("Switching off the online thread");

                        await ApplyChangeSetAsync(new ChangeSet
                        {
                            ChangesToRun = new IChange[]
                            {
                                new SwitchToOnline(),
                                new CreateTimedPeriods
                                {
                                    PeriodIds = new[] {Guid.NewGuid()}, ItemId = itemId,
                                    EndInstant = (DateTime)overrideStartTime
                                }
                            }
                        });
                    }
                    else
                    {
                        await ApplyChangeSetAsync(new CreateTimedPeriods
                        {
                            PeriodIds = new[] { Guid.NewGuid() }, ItemId = itemId, EndInstant = (DateTime) overrideStartTime
                        });
                    }

                    // Update all applicable periods locally.

                    await UpdateTimingAsync();
                }
                else if (overrideStartTime != null) // StartTiming may be invoked repeatedly exactly at this instant.
                {
                    // No period was created in time to reflect override start time; it is already later or absent.

                    TimingOverrideStartTime = null;
                }

                PersonViewModel personClockViewModel = PeopleById[PersonId] as PersonViewModel;

                Contract.Assert(overrideStartTime == null || adjoiningPeriodId == Empty.Id ||
                    (PeriodsById.TryGetValue(adjoiningPeriodId, out IViewPeriod adjoiningPeriod) ? ((DateTime)overrideStartTime).Equals(adjoiningPeriod.PeriodPrototype.EndInstant) ||
                    personClockViewModel.IsRecentlyUpdated : ((DateTime)overrideStartTime).Equals(await GetPeriodEndInstantAsync(adjoiningPeriodId)) ||
                    personClockViewModel.IsRecentlyUpdated));

                Contract.Assert(!await IsItemInfancyAsync(itemId));

                // This may be being called when a new period for the item needs to be created at the end of a pending one because the person's clock has reached now.

                // If the adjoining period exists and is for the same item, extend its end instant to the person's current time.

                IEnumerable<IViewPeriod> presentPeriods = PeriodsById.Values.Where(p => p.ItemId == itemId);

                IViewPeriod presentPeriod = null;

                // With exactly one period for this item, ending less than
                // MinimumTimedPeriodDuration before the clock, that period is reused and its end
                // is left unchanged.
                if (presentPeriods.Count() == 1 && personClockViewModel.ClockTime - presentPeriods.First().PeriodPrototype.EndInstant < MinimumTimedPeriodDuration)
                {
                    // An item is already being timed, is at the same instant, but is not yet timing. Do not update the end instant -- it will just end up the same as the start instant.

                    presentPeriod = presentPeriods.First();

                    // This assertion casts overrideStartTime to DateTime, so it throws if no
                    // override time is set.
                    Contract.Assert(((DateTime) overrideStartTime).Equals(presentPeriods.First().PeriodPrototype.StartInstant));
                }
                else if (adjoiningPeriodId != Empty.Id && (await GetPeriodItemIdAsync(adjoiningPeriodId) == itemId) &&
                    (await GetPeriodCreatedAtAsync(adjoiningPeriodId) is var adjoiningPeriodCreatedAt && adjoiningPeriodCreatedAt.HasValue && adjoiningPeriodCreatedAt >= await GetItemRealCreatedAtAsync(itemId) || await GetItemRealCreatedAtAsync(itemId) == (DateTime?) await GetPeriodStartInstantAsync(adjoiningPeriodId)))
                {
                    // An item is timing after its creation time, or at its creation instant, and the last period of that item is its adjoining period -- so timing is to resume on the existing period.

                    DateTime presentPeriodEndInstant = overrideStartTime ?? personClockViewModel.ClockTime;

                    // Resuming reuses the adjoining period for the same item instead of creating a
                    // new one, as long as it was created no earlier than the item's real creation,
                    // or starts at that instant.
                    await ApplyChangeSetAsync(new ResumeTiming {PeriodId = adjoiningPeriodId, EndInstant = presentPeriodEndInstant});

                    presentPeriodId = adjoiningPeriodId;

                    // This is queried again because applying the change set replaces the period
                    // views.
                    presentPeriods = PeriodsById.Values.Where(p => p.ItemId == itemId);

                    Contract.Assert(presentPeriods.Count() == 1);

                    presentPeriod = presentPeriods.First();
                }
                else
                {
                    Contract.Assert(presentPeriods.Count() == 0);

                    // No period was created in time to reflect override start time; it is already later or absent.

                    TimingOverrideStartTime = null;
                }

                if (presentPeriod == null)
                {
                    if (adjoiningPeriodId == Empty.Id)
                    {
                        Contract.Assert(presentPeriodId == Empty.Id);

                        // Create a new period for the same item at one of the following instants:
                        // Now, in regular timing.
                        // The override supplied, at most the person's local time to avoid timing the future.
                        // Same as the created-at instant, when the item was created after the end of any other timing.

                        DateTime presentPeriodEndInstant = personClockViewModel.ClockTime;

                        if (overrideStartTime != null)
                        {
                            // The override start time determines the desired start instant for this new period.

                            presentPeriodEndInstant = (DateTime)overrideStartTime;

                            TimingOverrideStartTime = null;
                        }
                        else if (await GetItemRealCreatedAtAsync(itemId) is DateTime realCreatedAt)
                        {
                            presentPeriodEndInstant = realCreatedAt;
                        }

                        // If a break has been or will be taken, default to a zero-time period rather than a minimum.

                        if (presentPeriodEndInstant != personClockViewModel.ClockTime || presentPeriodEndInstant - (await GetPeriodLastModifiedAsync(Empty.Id)).CompareToMaximum(1, IntervalSeconds) != TimeSpan.Zero)
                        {
                            await ApplyChangeSetAsync(new CreateTimedPeriods
                            {
                                PeriodIds = new[] {presentPeriodId = Guid.NewGuid()},
                                ItemId = itemId,
                                EndInstant = presentPeriodEndInstant
                            });

                            // The original period may have had its end instant decreased or been deleted, so recalculate the domain.
                            await UpdateTimingAsync();

                            // Single throws unless exactly one period for the item exists after
                            // the refresh.
                            presentPeriod = PeriodsById.Values.Single(p => p.ItemId == itemId);
                        }
                    }
                }

                Contract.Assert(presentPeriodId != Empty.Id || TimingStatus == TimingStatuses.Timing);

                // Edge case: The item has already timed and ALSO its CURRENT END moment is being considered, it needs to be marked created.
                if (await IsItemInfancyAsync(itemId))
                {
                    // The item's next period has not yet reflected the item's creation; do so.

                    await ApplyChangeSetAsync(new SetItemsRealCreations
                    {
                        ItemIds = new[] {itemId}, RealCreatedAt = await GetPeriodEndInstantAsync(adjoiningPeriodId)
                    });
                }
            });

            // Returns Empty.Id when no period was created or resumed, for example when the item
            // was already being timed at the same instant.
            return presentPeriodId;
        }

        public async Task StartTimingAsync(string itemName)
        {
            await LockEntityAccessAsync(async () =>
            {
                await StartTimingAsync(await GetItemIdAsync(itemName));
            });
        }

        /// <summary>
        ///     Starts timing the specified item, and if the timing starts has changed and the change is successfully published, returns true.
        /// </summary>
        public async Task<bool> ChangeTimingAsync(Guid itemId)
        {
            // No locking because this (presumably) gets called exclusively from the UI thread.
            DateTime presentPeriodInstant = await GetPeriodEndInstantAsync(PresentPeriodId);

            Guid presentPeriodItemId = await GetPeriodItemIdAsync(PresentPeriodId);

            // The end instant must be cloned.  The method is applied to a live instance to have an immediate effect.
            // This is done to give the impression that the check below is effectively executed after StartTimingAsync.

            Period changeTargetClone = await ReadAsync(q => q.Retrieve<Period>().SingleOrEmptyById(PresentPeriodId).Clone());

            // This must be done after cloning the period to get an accurate end instant.
            await StartTimingAsync(itemId);

            // True when the present period's end instant moved, or when timing switched to a
            // different item.
            return await GetPeriodEndInstantAsync(changeTargetClone.Id) != presentPeriodInstant || presentPeriodItemId != itemId;
        }


        /// <summary>
        /// Merges the specified periods on the same item, in the provided order, into a single period, deleting the rest.
        /// </summary>
        public async Task MergePeriodsAsync(params Guid[] periodIds)
        {
            await ApplyChangeSetAsync(new MergePeriods {PeriodIds = periodIds, PersonId = PersonId});
        }

        private async Task ShowChangeSetProgressAsync(ChangeSet changeSet, string busyStatus)
        {
            // A new handler is added on every call and never removed here; StopApplierProgressing
            // in the finally block is what ends the progress reporting.
            Transactor.ApplierProgressed += delegate
                {
                    if (changeSet.ApplicationProgress is ChangeProgress progress)
                    {
                        // PercentageComplete is treated as a fraction, so 0.25 is reported as 25.
                        OnReportProgressChanged(new ReportProgressChangedEventArgs(progress.PercentageComplete * 100,
                            busyStatus + "...", Format(Stats.BusyProgressFormat, DisplayNameData.Data.ProcessingChangesContext
                            , progress.ProcessedChanges, progress.RemainingChanges, progress.PercentageComplete * 100)));
                    }
                };

            try
            {
                await WaitForApplicationAsync(changeSet);
            }
            finally
            {
                Transactor.StopApplierProgressing();
            }
        }

        /// <summary>
        /// Waits for the specified changes to be applied. Locks entity access, then pings the transactor to get its
        /// update lock. Then recursively waits for a dummy update. Due to the way the client applies updates as they
        /// trickle in, getting a lock ensures that the watched update gets a chance to be applied. When the watched
        /// update that is returned is the given update, it has been fully applied -- otherwise, the given update may
        /// have resulted in a completely different transaction, and therefore probably been removed from the
        /// transactor.
        /// </summary>
        internal async Task WaitForApplicationAsync(ChangeSet changeSet)
        {
            await LockEntityAccessAsync(async () =>
            {
                Debug.WriteLine("Waiting for update application.");

                // Loop until the transactor thinks our current changeset is no longer in flight.  Since the changeset has been
                // applied already, the transaction containing it must be prepared before it is removed from the transactor. So
                // this indicates that any transaction containing it is now published.

                // If the update freaked out and deleted everything during the LoadAsync during app teardown, the app will
                // stop receiving new things.  Ensure the app doesn't get stuck in this wait loop.
                while (!PendingChangeApplicationOngoing && Transactor.ContainsChangeSet(changeSet = await Transactor.GetChangeSetByLocalRequestIdAsync(changeSet.LocalRequestId)))
                    await WaitForChangesRoundtripAsync();
            });
        }

        public async Task SetItemsCompleteAtLatestPeriodEndAsync(params Guid[] itemIds)
        {
            await ApplyChangeSetAsync(new SetItemsCompletness
            {
                ItemIds = itemIds, IsComplete = true, IsCompletedAtNow = false
            });
        }

        public async Task SetItemsCompleteAtNowAsync(params Guid[] itemIds)
        {
            await ApplyChangeSetAsync(new SetItemsCompletness
            {
                ItemIds = itemIds, IsComplete = true, IsCompletedAtNow = true
            });
        }

        public async Task SetItemsIncompleteAsync(params Guid[] itemIds)
        {
            await ApplyChangeSetAsync(new SetItemsCompletness
            {
                ItemIds = itemIds, IsComplete = false, IsCompletedAtNow = false
            });
        }

        public async Task SetInterestsCompleteAtLatestPeriodEndAsync(params Guid[] interestIds)
        {
            await ApplyChangeSetAsync(new SetInterestsCompletness
            {
                InterestIds = interestIds, IsComplete = true, IsCompletedAtNow = false
            });
        }

        public async Task SetInterestsCompleteAtNowAsync(params Guid[] interestIds)
        {
            await ApplyChangeSetAsync(new SetInterestsCompletness
            {
                InterestIds = interestIds, IsComplete = true, IsCompletedAtNow = true
            });
        }

        public async Task SetInterestsIncompleteAsync(params Guid[] interestIds)
        {
            await ApplyChangeSetAsync(new SetInterestsCompletness
            {
                InterestIds = interestIds, IsComplete = false, IsCompletedAtNow = false
            });
        }


        /// <summary>
        /// Reassigns all specified periods, by ID, to the item with the specified ID.
        /// </summary>
        public async Task MovePeriodsToItemAsync(IEnumerable<Guid> periodIds, Guid itemId)
        {
            await ApplyChangeSetAsync(new MovePeriodsToItem {PeriodIds = periodIds, ItemId = itemId});
        }


        /// <summary>
        /// If an attribute is of text value class and enumeration is ON, turn enumeration OFF, and vice versa.
        /// </summary>
        public async Task ToggleAttributeEnumerationAsync(Guid attributeId)
        {
            await ApplyChangeSetAsync(new ToggleAttributeEnumeration {AttributeId = attributeId});
        }

        public static async Task<IClientProxy> CreateAsync(Transactor transactor, ClientProxyConfiguration config)
        {
            ClientProxy clientProxy = new ClientProxy(transactor, config);

            try
            {
                await clientProxy.InitializeAsync();
            }
            catch (Exception e)
            {
                // Marks the failure as operation-critical before rethrowing, so handlers can tell
                // that initialization, not a later call, failed.
                e.AddData(ExceptionData.OperationCriticalData, "true");
                throw;
            }
            
            return clientProxy;
        }
        
        /// <summary>
        /// Increases the start instants and end instants of all pending periods _if_ their difference is less than the
        /// Person's BreakTime, otherwise creates a new (small) period to cover the gap that is just about as long as the
        /// time interval. If they are greater than that, regenerating publishable periods will take care of stretching.
        /// </summary>
        public async Task ClockChangedAsync(TimeSpan byAmount)
        {
            // The clock only moves forward; a negative amount would move periods back in time.
            Contract.Assert(byAmount >= TimeSpan.Zero);
            
            TimeSpan queryAmount = byAmount;

            Guid presentPeriodId = PresentPeriodId;

            if (presentPeriodId != Empty.Id)
            {
                DateTime presentPeriodEndInstant = await GetPeriodEndInstantAsync(presentPeriodId);

                // The extended end must stay within MaximumInstant, or the new instant could not
                // be stored.
                Contract.Assert(presentPeriodEndInstant + byAmount <= Empty.MaximumInstant);

                await ApplyChangeSetAsync(new SetPeriodInstants
                {
                    PeriodId = presentPeriodId,
                    StartInstant = await GetPeriodStartInstantAsync(presentPeriodId) + queryAmount,
                    EndInstant = presentPeriodEndInstant + byAmount
                });

                // A null threshold means breaks are never detected. Because the comparison with a
                // null TimeSpan? is false, the null check is what selects this branch.
                if (PresentPeriodsAccruedTime + byAmount <= BreakTimeThreshold || BreakTimeThreshold == null)
                {
                    // No break.
                    Contract.Assert(await GetPeriodStartInstantAsync(presentPeriodId) >= (await GetPeriodEndInstantAsync(presentPeriodId)).AddSeconds(-1));
                }
                else
                {
                    // Create a new timed period one after the person's active one.

                    // BreakTime is not null...
                    DateTime startInstant = PresentPeriodEndInstant - (TimeSpan)BreakTimeThreshold + TimeSpan.FromSeconds(1);
                    await ApplyChangeSetAsync(new CreateTimedPeriods
                    {
                        PeriodIds = new[] {Guid.NewGuid()},
                        ItemId = Empty.Id,
                        EndInstant = startInstant + TimeSpan.FromSeconds(IntervalSeconds),
                        UseFullHorizon = false
                    });

                    Contract.Assert(await GetPeriodStartInstantAsync(presentPeriodId) >= (await GetPeriodEndInstantAsync(presentPeriodId)).AddSeconds(-1));
                }
            }
        }


        /// <summary>
        /// Refreshes properties depending on Person Permission records.
        /// </summary>
        private async Task RefreshPermissionPropertiesAsync()
        {
            Contract.Assert(PersonId == Empty.Id || PeopleById.ContainsKey(PersonId));

            // With no signed-in person (Empty.Id), admin rights are assumed.
            IsAdmin = PersonId == Empty.Id || await ReadAsync(q => q.Retrieve<Person>().SingleById(PersonId).IsAdmin);

            ManagedPersonIds = await ReadAsync(q => q.Retrieve<PersonPermission>().Where(p => p.PersonId == PersonId)
            .Select(p => p.ManagedPersonId).Execute());
        }

        /// <summary>
        /// For all specified items, ensures that the period for which those items are created by the user has been
        /// applied in each item's view.
        /// </summary>
        internal async Task<ChangeSet> GuaranteeVisibilityOfCreatedItemsAsync(ChangeSet changeSet)
        {
            Guid[] createdItemIds = GetCreatedItemIds(changeSet).ToArray();

            // Nothing is applied when the change set created no items, or when none of the created
            // items has an end period yet.
            if (createdItemIds.Length > 0)
            {
                // Ensure that the new item's period is visibile in the item's frame.

                IEnumerable<IViewItem> createdViewItems = AllItems.Where(i => createdItemIds.Contains(i.Id));

                // If the item does not yet have an end period, no further visibility guaruntees can be made.

                createdItemIds = createdViewItems.Where(i => i.EndPeriodId != Empty.Id).Select(i => i.Id).ToArray();

                IEnumerable<Guid> itemFrameEndPeriodIds =
                    createdItemIds.Select(id => createdViewItems.Single(i => id == i.Id)).Select(i => i.EndPeriodId);

                ChangeSet createdPeriodsChangeSet = new ChangeSet
                {
                    ChangesToRun = new[]
                    {
                        new EnsureVisibilityInFrame {PeriodIds = itemFrameEndPeriodIds, PersonIds = null}
                    }
                };

                // The visibility change set is applied separately, so it must not start while the
                // transactor is still applying the caller's change set.
                Contract.Assert(Transactor.IsApplying == false);

                await ApplyChangeSetAndHandleFailuresAsync(createdPeriodsChangeSet);
            }

            return changeSet;
        }


        /// <summary>
        /// Changes the person's password.
        /// </summary>
        public async Task SetOwnPasswordAsync(string oldPassword, string newPassword, string confirmPassword)
        {
            SetOwnPassword setOwnPassword = new SetOwnPassword {NewPassword = newPassword, ConfirmPassword = confirmPassword};

            // A non-admin whose new password passes validation must also verify the old password.
            // Every other case sets the password without that check.
            if (await ReadAsync(query => !query.Retrieve<Person>()
            .SingleById(PersonId).IsAdmin && setOwnPassword.CheckValidity(query) == (setOwnPassword).PasswordValidity))
            {
                await ApplyChangeSetAsync(new VerifyAndSetOwnPassword {OldPassword = oldPassword, ChangeInformation = setOwnPassword});
            }
            else
            {
                await ApplyChangeSetAsync(setOwnPassword);
            }
        }


        internal async Task AddCreatedEnumeratedAttributeAsync(Guid id)
        {
            await ApplyChangeSetAsync(new AddCreatedEnumeratedAttribute {AttributeId = id});
        }


        internal async Task<IEnumerable<string>> TuneViewsAsync()
        {
            List<string> queryResults = new List<string>();

            if (PeriodQuickViewThrottle == null)
                return queryResults;

            foreach (KeyValuePair<int, string> target in ViewTunerMaxCalendarDaysSinceEndTargets)
            {
                // Evaluated on every pass, so the view toggled in an earlier pass changes the
                // limit seen by later targets; a null limit becomes int.MinValue, which is below
                // every key and so always takes the first target.
                int restrictedMaxCalendarDaysSinceEnd = GetMaxCalendarDaysSinceEnd() ?? int.MinValue;

                if (restrictedMaxCalendarDaysSinceEnd < target.Key)
                {
                    ToggleEnumeratedAttributeView(_MaxCalendarDaysSinceEndAttributeEnumeratedView, target.Value);

                    await WaitForPendingChangesProcessedAsync();

                    // The recursion restarts the walk over all targets under the new view state
                    // and the loop then stops; it only ends once each target key is at or below
                    // the current limit, or once the toggle stops changing the limit.
                    queryResults.AddRange(await TuneViewsAsync());
                    break;
                }

                // One line is recorded for each target the current limit already reaches, before
                // moving on to the next target.
                queryResults.Add(await ReadAsync(query => $"Max age counts in frame MAX = {query.Retrieve<Period>().MaxBy(_MaxCalendarDaysSinceEndAttribute)} ({target.Value})."));
            }

            return queryResults;
        }


        public async Task<IReadOnlyList<Guid>> DuplicateAttributesAsync(Guid[] attributeIds)
        {
            return (await ApplyChangeSetAsync(new DuplicateAttributes {AttributeIds = attributeIds})).CreatedEntityIds;
        }

        public async Task<IReadOnlyList<Guid>> DuplicateEnumerationValuesAsync(Guid[] enumerationValueIds)
        {
            return (await ApplyChangeSetAsync(new DuplicateEnumerationValues {EnumerationValueIds = enumerationValueIds }))
                .CreatedEntityIds;
        }

        public async Task<IReadOnlyList<Guid>> DuplicateInterestsAsync(Guid[] interestIds)
        {
            return (await ApplyChangeSetAsync(new DuplicateInterests {InterestIds = interestIds}))
                .CreatedEntityIds;
        }

        public async Task<IReadOnlyList<Guid>> DuplicateItemsAsync(Guid[] itemIds)
        {
            return (await ApplyChangeSetAsync(new DuplicateItems {ItemIds = itemIds})).CreatedEntityIds;
        }

        public async Task<IReadOnlyList<Guid>> DuplicatePeriodsAsync(Guid[] periodIds)
        {
            return (await ApplyChangeSetAsync(new DuplicatePeriods {PeriodIds = periodIds }))
                .CreatedEntityIds;
        }
    }
}
