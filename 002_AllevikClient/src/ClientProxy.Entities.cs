/*
 * Builds and applies change sets for periods and items. MergeUpdatedPeriodsAsync holds the entity
 * lock while it matches cloned periods to existing ones that share a start and end time. It adds
 * the results slice by slice to shared create-or-update, delete and start-timing collections, then
 * sends them as a single ChangeSet to ShowChangeSetProgressAsync. The other methods build a change
 * set under the entity lock when the user mode allows it, add visibility of created items in
 * Multiple mode, and delete an item through an active team session or locally. They also upsert a
 * database setting, start the pending-change processor once, and duplicate periods from a snapshot
 * frame.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Photon.Web.Api.Client;
using Photon.Web.Api.Client.Account;
using Allevik.Client.Localization;
using Allevik.Entities;

namespace Allevik.Client
{
    public sealed partial class ClientProxy
    {

        public async Task MergeUpdatedPeriodsAsync( Guid[] periodIds )
        {
            // The finally block below clears this again, so the status is reset even when the
            // merge throws.
            BusyStatus = Text.CreatingMergePlan;

            try
            {
                // These three collections gather results from every slice and become the final
                // ChangeSet, so a slice may only leave entries here if it finished without an
                // exception.
                Dictionary<Guid, ItemPersonCorrelation<Period>> createOrUpdatePeriods = new Dictionary<Guid, ItemPersonCorrelation<Period>>();
                List<Guid> deletePeriods = new List<Guid>();
                HashSet<Guid> startTiming = new HashSet<Guid>();

                await Task.Run( async () =>
                    {
                        // The lock is held for the whole loop, so code that takes the same lock
                        // cannot change Periods.Entities between matching and rollback.
                        using ( await EntityAccess.LockAsync().ConfigureAwait( false ) )
                        {
                            // Each slice is filtered, merged and, on failure, rolled back on its
                            // own; slices that succeeded earlier keep their entries.
                            foreach ( Guid[] periodIdArray in periodIds.BatchCopy( 65536 ) )
                            {
                                PeriodFilter filter = new PeriodFilter
                                {
                                    IsDeleted = false,
                                    Identity = new IdentityFilter
                                    {
                                        Identifiers = periodIdArray
                                    }
                                };

                                ApplyModeFilter( filter );

                                // The matched periods are deep-cloned, and the clones are the
                                // objects whose identifier, origin person and deletion flag are
                                // edited below.
                                Period[] mergedPeriods = SerializerExtensions.DeepClone( Periods.Entities.Where( p => filter.IsMatch( this, p ) ).ToArray() );

                                // State before the slice, so a failing slice leaves no partial edits behind.
                                Dictionary<Guid, ItemPersonCorrelation<Period>> createOrUpdateBefore = new Dictionary<Guid, ItemPersonCorrelation<Period>>( createOrUpdatePeriods );
                                // Within a slice deletePeriods only grows, so the count before the
                                // slice is enough to cut its additions off again.
                                int deleteCountBefore = deletePeriods.Count;
                                HashSet<Guid> startTimingBefore = new HashSet<Guid>( startTiming );
                                List<Action> undoSubordinates = new List<Action>();
                                // Restores the collections to their state before the slice. It
                                // then runs the subordinate undo actions in reverse order, so a
                                // subordinate changed twice ends up with its earliest value.
                                Action rollBack = () =>
                                {
                                    createOrUpdatePeriods.Clear();
                                    foreach ( KeyValuePair<Guid, ItemPersonCorrelation<Period>> pair in createOrUpdateBefore )
                                    {
                                        createOrUpdatePeriods.Add( pair.Key, pair.Value );
                                    }

                                    deletePeriods.RemoveRange( deleteCountBefore, deletePeriods.Count - deleteCountBefore );
                                    startTiming.Clear();
                                    startTiming.UnionWith( startTimingBefore );

                                    for ( int i = undoSubordinates.Count - 1; i >= 0; i-- )
                                    {
                                        undoSubordinates[i]();
                                    }
                                };

                                try
                                {
                                    // The descriptors supply the default start and end times
                                    // passed to GetStartTime and GetEndTime below.
                                    PeriodDescriptor[] descriptors =  await Model.GetPeriodDescriptorsAsync( mergedPeriods ).ConfigureAwait( false );

                                    foreach ( Period mergedPeriod in mergedPeriods )
                                    {
                                        // First throws InvalidOperationException when no
                                        // descriptor matches, which sends the whole slice to the
                                        // rollback in the first catch.
                                        PeriodDescriptor descriptor = descriptors.First( d => d.Identifier == mergedPeriod.Identifier );

                                        // This looks for another period, not the merged one
                                        // itself, with equal start and end times. SingleOrDefault
                                        // also throws InvalidOperationException when two or more
                                        // periods match, which skips the slice in the same way.
                                        Period existingPeriod = Periods.Entities.SingleOrDefault( p => p.Identifier != descriptor.Identifier && p.GetStartTime( descriptor.StartTime ).Equals(
                                            mergedPeriod.GetStartTime( descriptor.StartTime ) ) && p.GetEndTime( descriptor.EndTime ).Equals( mergedPeriod.GetEndTime( descriptor.EndTime ) ) );

                                        if ( existingPeriod != null )
                                        {
                                            if ( existingPeriod.OriginPerson != null )
                                            {
                                                mergedPeriod.OriginPerson = existingPeriod.OriginPerson;
                                            }

                                            // Each equivalence attribute of the existing period is
                                            // replaced with correlations built from the merged
                                            // period's entries for the same attribute.
                                            foreach ( PeriodAttribute equivalenceAttribute in existingPeriod.PeriodAttributes.Where( a => a.IsEquivalence ) )
                                            {
                                                AttributeCorrelation<EnumerationValue>[] correlations = mergedPeriod.PeriodAttributes
                                                    .Where( a => a.Attribute == equivalenceAttribute.Attribute )
                                                    .Select( a => new AttributeCorrelation<EnumerationValue>( a, false, new AttributeValueLanguageOptions( a.IsMultiLanguage, false ), a.Value ) ).ToArray();

                                                equivalenceAttribute.Replace( correlations, Model );
                                            }

                                            // The merged clone takes over the existing period's
                                            // identifier, so the change updates that period
                                            // instead of creating a new one.
                                            mergedPeriod.Identifier = existingPeriod.Identifier;

                                            if ( mergedPeriod.OriginPeriod == mergedPeriod.Identifier )
                                            {
                                                // No period can reference itself as an origin
                                                mergedPeriod.OriginPeriod = null;
                                            }

                                            // These are live entities, not clones. Their old
                                            // origin is therefore captured in an undo action
                                            // before being cleared, and each one is queued for
                                            // update.
                                            foreach ( Period subordinate in Periods.Entities.Where( p => p.IsDeleted == false && p.OriginPeriod == existingPeriod.Identifier ) )
                                            {
                                                var originPeriod = subordinate.OriginPeriod;
                                                undoSubordinates.Add( () => subordinate.OriginPeriod = originPeriod );
                                                subordinate.OriginPeriod = null;
                                                createOrUpdatePeriods[subordinate.Identifier] = GetCorrelation( subordinate );
                                            }

                                            // The merged period now updates a period that already
                                            // exists, so it is taken out of the start-timing set.
                                            startTiming.Remove( mergedPeriod.Identifier );
                                            createOrUpdatePeriods[mergedPeriod.Identifier] = GetCorrelation( mergedPeriod );

                                            // descriptor.Identifier still holds the incoming
                                            // period's own identifier, because
                                            // mergedPeriod.Identifier was overwritten above; that
                                            // incoming period is deleted.
                                            deletePeriods.Add( descriptor.Identifier );
                                            // Other clones in this slice that were already moved
                                            // onto the same existing identifier are flagged
                                            // deleted. The clone processed last then owns that
                                            // identifier's entry.
                                            foreach ( Period twin in mergedPeriods.Where( p => p != mergedPeriod && p.Identifier == existingPeriod.Identifier ) )
                                            {
                                                twin.IsDeleted = true;
                                            }
                                        }
                                        else
                                        {
                                            // With no matching period, the clone keeps its own
                                            // identifier and is marked for start timing.
                                            startTiming.Add( mergedPeriod.Identifier );
                                            createOrUpdatePeriods[mergedPeriod.Identifier] = GetCorrelation( mergedPeriod );
                                        }
                                    }
                                }
                                catch ( InvalidOperationException )
                                {
                                    // Skip merging the period since the model changed while loading the descriptors
                                    rollBack();
                                }
                                catch ( Exception e )
                                {
                                    // Any other failure rolls the slice back and is logged, and
                                    // the loop continues with the next slice.
                                    rollBack();
                                    Log.Error( e.ToString() );
                                }
                            }
                        }
                    } )
                    .ConfigureAwait( false );

                BusyStatus = null;

                // A single change set carries the results of all slices that did not roll back.
                await ShowChangeSetProgressAsync( new ChangeSet( createOrUpdatePeriods: createOrUpdatePeriods, deletePeriods: deletePeriods, startTiming: startTiming ), Text.ApplyingMerge ).ConfigureAwait( false );
            }
            finally
            {
                BusyStatus = null;
            }
        }

		/// <summary>
		/// Returns null in Multiple mode when the registrar has no timing control; callers get a
		/// change set only in the other cases.
		/// </summary>
		async Task<ChangeSet> IClientProxy.CreateChangeSetAsync(DateTime? wentAway)
		{
			ChangeSet changeSet = null;

			if (UserMode != UserMode.Multiple
				|| (await ((Transactor)ChangeApplicationListener).GetRegistrarAsync<TeamAgentTransactor>().ConfigureAwait(false)).HasTimingControl)
			{
				await LockEntityAccessAsync(
					async delegate
					{
						changeSet = ((IClientProxy)this).CreateChangeSet(wentAway);
					});
			}

			return changeSet;
		}

		/// <summary>
		/// Only Multiple mode changes the set. Other modes return the input unchanged.
		/// </summary>
		async Task<ChangeSet> IClientProxy.ApplyTeamFilterAndSecurityAsync(ChangeSet changeSet)
		{
			if (UserMode == UserMode.Multiple)
			{
				TeamAgentTransactor registrar = await ((Transactor)ChangeApplicationListener).GetRegistrarAsync<TeamAgentTransactor>().ConfigureAwait(false);

				changeSet = await Security.GuaranteeVisibilityOfCreatedItemsAsync(changeSet, registrar, registrar);
			}
			return changeSet;
		}

		#region Disposal

		/// <summary>
		/// Updates the value when the name exists and adds it otherwise, all under the settings
		/// lock.
		/// </summary>
		private async Task SetDatabaseSettingAsync(string name, string value)
		{
			using (await DatabaseSettingsAccess.LockAsync().ConfigureAwait(false))
			{
				if (DatabaseSettings.ContainsKey(name))
				{
					DatabaseSettings[name] = value;
				}

				else
				{
					DatabaseSettings.Add(name, value);
				}
			}
		}
		#endregion


        /// <summary>
        /// The start time defaults to the current UTC time. With an active team session the
        /// deletion is sent through the registrar; otherwise, including when the registrar is null,
        /// it is applied locally. The item id is returned unchanged.
        /// </summary>
        private async Task<Guid> DeleteItemCoreAsync(DateTime? overrideStartTime, Guid itemId)
        {
            var changeSet = new ChangeSet() { StartTime = overrideStartTime ?? DateTime.UtcNow, TimestampMode = ChangeSetTimestampMode.PerFrame };
            changeSet.AddItemDeletion(itemId);
            var transactor = await ((Transactor)this.ChangeApplicationListener).GetRegistrarAsync<TeamAgentTransactor>().ConfigureAwait(false);
            if (transactor?.IsSessionActive ?? false)
                await transactor.SendChangeApplicationAsync(changeSet).ConfigureAwait(false);
            else
                await ((Transactor)this.ChangeApplicationListener).ApplyChangesAsync(changeSet, true).ConfigureAwait(false);
            return itemId;
        }

		/// <summary>
		/// Starts the background processing of pending changes.
		/// </summary>
		private async Task StartProcessingPendingChangesAsync()
		{
			// A processor that already exists makes this throw, so this may be called only once
			// until the processor is cleared.
			if (PendingChangesProcessor != null)
			{
				throw new InvalidOperationException(Text.ClientProxyProcessPendingChangesException);
			}

			await Task.Run(() => InitializePendingChangesProcessor()).ConfigureAwait(false);
		}
		async Task<IReadOnlyList<Guid>> IClientProxy.DuplicatePeriodsAsync(Guid[] periodIds)
		{
			// The copies are built from a snapshot frame, so they reflect the model at that
			// moment.
			Frame frame = await ((Transactor)ChangeApplicationListener).SnapshotAsync().ConfigureAwait(false);
			// Every source id gets a fresh key. A repeated id therefore yields two separate
			// copies, each with the source's item, person, start and end.
			ChangeSet changeSet = new ChangeSet(
				null,
				null,
				null,
				null,
				null,
				null,
				periodIds.ToDictionary(periodId => Guid.NewGuid(), periodId =>
				{
					Period period = frame.Periods[periodId];
					return new ItemPersonCorrelation<Entities.Period>(period.ItemId, period.PersonId,
						new Entities.Period(period.StartInstant, period.EndInstant));
				}),
				null,
				null,
				null,
				null,
				null,
				null,
				null,
				null,
				null);
			await ShowChangeSetProgressAsync(changeSet, Text.DuplicatingPeriods)
				.ConfigureAwait(false);
			// The generated keys are the new period identifiers returned to the caller.
			return changeSet.CreateOrUpdatePeriods.Keys.ToImmutableArray();
		}
    }
}
