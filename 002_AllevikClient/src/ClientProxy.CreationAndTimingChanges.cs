using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nito.AsyncEx;
using Allevik.Client.Views;
using Allevik.Client.Views.Entities;
using Allevik.Entities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;

using Attribute = Allevik.Entities.Attribute;

namespace Allevik.Client
{
    /// <summary>
    /// An object interface to provide easier Allevik integration with C# applications. This class provides caching as
    /// well as facilitates event handling in asynchronous environments.
    /// </summary>
    public sealed partial class ClientProxy
        : IClientProxy, IWrapped<ClientProxy>, INotifyPropertyChanged
    {
        #region Initialization

        /// <summary>
        /// Initializes a new client proxy based on the given settings for initializing it.
        /// </summary>
        /// <param name="transactor">The transactor to use when communicating with the service.</param>
        /// <param name="config">The settings used to initialize and alter the setup of the new instance.</param>
        /// <returns>A new client proxy.</returns>
        public static async Task<IClientProxy> CreateAsync(Transactor transactor, ClientProxyConfiguration config)
        {
            var clientProxy = new ClientProxy();
            // Initialization must finish before the proxy is wrapped, so the wrapper never sees a
            // half-initialized instance.
            await clientProxy.InitializeAsync(transactor, config).ConfigureAwait(false);
            // The program's proxy processes pending changes and keeps time from its creation on.
            clientProxy.StartPendingChangesProcessor();
            await clientProxy.StartRealTimeTimerAsync().ConfigureAwait(false);
            return config.WrapClientProxy(clientProxy);
        }

        #endregion

        /// <summary>
        /// Asynchronously creates a view with the given settings.
        /// </summary>
        /// <param name="baseSettings">The base settings of the view.</param>
        /// <param name="predicateDefinition">The predicate definition of the view.</param>
        /// <returns>A new view with the given settings.</returns>
        public async Task<IView<IViewAttribute>> CreateAttributeViewAsync(ViewBaseSettings baseSettings,
                                                                          PredicateDefinition<IViewAttribute>
                                                                              predicateDefinition)
        {
            var view = await View<IViewAttribute>.CreateAsync(this, baseSettings, predicateDefinition, Attributes)
                .ConfigureAwait(false);

            // The view is fully created before the lock is taken, so the await never runs while
            // holding it; both lists are updated under the same lock so they cannot disagree.
            lock (ViewLock)
            {
                _AttributeViews.Add(view);
                _AllViews.Add(view);

                return view;
            }
        }

        /// <summary>
        /// Asynchronously creates a view with the given settings.
        /// </summary>
        /// <param name="baseSettings">The base settings of the view.</param>
        /// <param name="predicateDefinition">The predicate definition of the view.</param>
        /// <returns>A new view with the given settings.</returns>
        public async Task<IView<IViewEnumerationValue>> CreateEnumerationValueViewAsync(ViewBaseSettings baseSettings,
                                                                                        PredicateDefinition<IViewEnumerationValue>
                                                                                            predicateDefinition)
        {
            var view = await View<IViewEnumerationValue>.CreateAsync(this, baseSettings, predicateDefinition, EnumerationValues)
                .ConfigureAwait(false);

            // Same locking rule as for attribute views: creation happens outside the lock and both
            // lists change together.
            lock (ViewLock)
            {
                _EnumerationValueViews.Add(view);
                _AllViews.Add(view);

                return view;
            }
        }

        #region User Status

        /// <summary>
        /// Asynchronously marks an attribute's ID as created by the person.
        /// </summary>
        /// <param name="id">The ID of the attribute to mark created.</param>
        /// <returns>A task which can be used to monitor the asynchronous operation.</returns>
        internal async Task AddCreatedEnumeratedAttributeAsync(Guid id)
        {
            // The async lock guards the set against concurrent writers; a duplicate ID is simply
            // added again to the collection as its Add defines.
            using (await CreatedEnumeratedAttributesAccess.LockAsync().ConfigureAwait(false))
                CreatedEnumeratedAttributes.Add(id);
        }

        #endregion
        #region Timing Period Modification

        /// <summary>
        /// Asynchronously modifies the start of the person's timing period, or marks it as ended. If the person is not
        /// currently timing a period, this method has no effect.
        /// </summary>
        /// <param name="byAmount">
        /// The amount by which to adjust the start of the person's timing period. If the resulting start time is later
        /// than the current time, the timing period is treated as being ended.
        /// </param>
        /// <returns>A task which can be used to monitor the asynchronous operation.</returns>
        public async Task AdjustTimingStartTimeAsync(TimeSpan byAmount)
        {
            // The property is read once so the null check and the change set both use the same
            // period even if it is replaced while this method runs.
            var timingPeriod = TimingPeriod;

            // Nothing is sent when no period is being timed or the transactor is disconnected, so
            // the call silently does nothing rather than failing.
            if (timingPeriod == null || !ChangeApplicationListener.IsConnected)
                return;

            // The replacement period keeps the timing period's ID, item, person and notes; the
            // first argument is the current time and the second the shifted start, both truncated
            // to whole seconds so the stored values stay at that granularity. For example, a start
            // of 09:00:00 shifted by -00:05:30 gives 08:54:30.
            await ChangeApplicationListener.ApplyChangesAsync(new ChangeSet(createOrUpdatePeriods: new Dictionary<Guid, ItemPersonCorrelation<Period>>
                                                                                                                       {
                                                                                                                           {
                                                                                                                               timingPeriod
                                                                                                                                   .Id,
                                                                                                                               new ItemPersonCorrelation
                                                                                                                                   <Period
                                                                                                                                   >(timingPeriod
                                                                                                                                         .ItemId,
                                                                                                                                     timingPeriod
                                                                                                                                         .PersonId,
                                                                                                                                     new Period(
                                                                                                                                         DateTime
                                                                                                                                             .UtcNow
                                                                                                                                             .ApplyGranularity(
                                                                                                                                                 TemporalGranularity
                                                                                                                                                     .Second),
                                                                                                                                         (timingPeriod
                                                                                                                                              .Start +
                                                                                                                                          byAmount)
                                                                                                                                         .ApplyGranularity(
                                                                                                                                             TemporalGranularity
                                                                                                                                                 .Second),
                                                                                                                                         timingPeriod
                                                                                                                                             .Notes))
                                                                                                                           }
                                                                                                                       })).ConfigureAwait(false);
        }

        /// <summary>
        /// Asynchronously moves the person's timing period to the item identified by the given ID.
        /// </summary>
        /// <param name="itemId">The ID of the item to begin timing.</param>
        /// <returns>A task which can be used to monitor the asynchronous operation.</returns>
        public async Task<bool> ChangeTimingAsync(Guid itemId)
        {
            // Pending changes must finish their roundtrip first so that TimingPeriod and the
            // snapshot below reflect them.
            await WaitForChangesRoundtripAsync().ConfigureAwait(false);
            
            if (TimingPeriod != null)
            {
                var frame = await ChangeApplicationListener.IndexedSnapshotAsync().ConfigureAwait(false);
                
                // ReSharper disable once InconsistentNaming
                ItemPersonCorrelation<Period> correlation;
                // The period is looked up in the fresh snapshot, not the cached one; if the
                // service no longer has it, the method falls through and reports false.
                if (frame.Periods.TryGetValue(TimingPeriod.Id, out correlation))
                {
                    if (AutomaticallyMergeTimingChanges)
                    {
                        // A neighbouring period on the target item, starting from the running
                        // period's start, is searched in the same snapshot; Guid.Empty means none
                        // was found.
                        var adjoiningPeriodId = await GetAdjoiningPeriodIdAsync(PersonId, itemId, correlation.CorrelatedEntity.Start, null, frame).ConfigureAwait(false);

                        if (adjoiningPeriodId != Guid.Empty)
                        {
                            try
                            {
                                // Merging ends the running period and moves the timing onto the
                                // neighbour instead of retargeting the running period.
                                await ChangeApplicationListener.ApplyChangesAsync(new ChangeSet(deletePeriods: new[] { TimingPeriod.Id }, periodsStartTiming: new[] { adjoiningPeriodId })).ConfigureAwait(false);
                            }
                            catch (ChangeSetRejectedException) { }
                            // A rejected merge is swallowed and still counts as success, so the
                            // caller sees true even when the service refused the change.
                            return true;
                        }
                    }
                    
                    // The snapshot's correlation is cloned before its item is changed so the
                    // snapshot itself is left untouched.
                    correlation = correlation.Clone();
                    correlation.ItemId = itemId;

                    // The period keeps its ID and start; only its item changes, so timing
                    // continues without a break.
                    await ChangeApplicationListener.ApplyChangesAsync(new ChangeSet(createOrUpdatePeriods: new Dictionary<Guid, ItemPersonCorrelation<Period>>
                                                                                                            {
                                                                                                                {
                                                                                                                    TimingPeriod
                                                                                                                        .Id,
                                                                                                                    correlation
                                                                                                                }
                                                                                                            })).ConfigureAwait(false);
                    return true;
                }
            }

            // False means no period was being timed or it was missing from the snapshot.
            return false;
        }

        #endregion

        /// <summary>
        /// Asynchronously applies the given change set.
        /// </summary>
        /// <param name="changeSet">The set of changes to apply in the service.</param>
        /// <returns>A task which can be used to monitor the asynchronous operation.</returns>
        public async Task ApplyChangesAsync(ChangeSet changeSet)
        {
            // Any pending away resolution is cleared before the changes are sent, even when the
            // set is empty.
            LastAwayResolution = null;

            // Null and empty change sets skip the service call, but the steps below still run.
            if (changeSet?.IsEmpty == false)
                await ChangeApplicationListener.ApplyChangesAsync(changeSet);

            // During shutdown the return-from-away prompt and the user-left event are skipped.
            if (IsShuttingDown)
                return;
            
            CurrentActionableReturnFromAway?.WrapTarget.Dismiss();

            
            // The user-left event is raised after the changes have been applied, so handlers see
            // the updated state.
            OnUserLeft(new EventArgs());
        }
    }
}
