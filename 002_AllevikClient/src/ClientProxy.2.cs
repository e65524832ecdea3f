/*
 * Keeps a time-tracking client's local entity database in step with the user: it serializes entity
 * access, builds and applies change sets for work and leisure timings, polls for timing changes,
 * tracks idle and away state, and builds filtered observable views. Most methods nest the same
 * way: hold EntityAccess, set EntityAccessLock.Value to a reverter, lock Database.Context, then
 * swap Context.ChangeApplicationListener for the block so applied changes go to a chosen handler
 * or to none. InitializeAsync must run first, because it creates the collections, lookup
 * dictionaries and client wrappers the other methods read. DisconnectAsync closes open timings,
 * ends the session and disposes the database. StartRealTimeTimerAsync then stops at the start of
 * its next pass.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Linq;
using Photon.Web.Api.Client;
using Photon.Web.Api.Client.Account;
using Allevik.Client.Localization;
using Allevik.Client.Views;
using Allevik.Client.Views.Entities;
using Allevik.Entities;
using Nito.AsyncEx;
using static Allevik.Extensions;
using static Photon.Web.Api.Client.Api;

namespace Allevik.Client
{
    /// <summary>
    /// Provides a proxy for a user in the time tracking system.
    /// </summary>
    public sealed partial class ClientProxy : IClientProxy
        , IWrapped<ClientProxy>
        , INotifyPropertyChanged
    {

        /// <summary>
        /// Runs the synchronous action on the thread pool and passes it to the Func&lt;Task&gt;
        /// overload, so the same lock and reentrancy rules apply.
        /// </summary>
        internal async Task LockEntityAccessAsync(Action action) =>
            await LockEntityAccessAsync(() => Task.Run(action));

        /// <summary>
        /// Reentrant entry point for entity access. A null EntityAccessLock.Value means the caller
        /// does not yet hold EntityAccess, so the lock is taken and the marker is set. A non-null
        /// value means an outer caller already holds it, and the action runs directly so a nested
        /// call does not wait on the lock its own caller holds.
        /// </summary>
        internal async Task LockEntityAccessAsync(Func<Task> action)
        {
            if (EntityAccessLock.Value == null)
            {
                // The lock is taken before the marker is set, so the marker never reports access
                // that is not yet held.
                using (await EntityAccess.Lock())
                {
                    // The reverter is disposed when this block ends, before the EntityAccess lock
                    // is released.
                    using (EntityAccessLock.Value = new Entanglement.SwitchAndReverter(this))
                    {
                        await action();
                    }
                }
            }
            else
            {
                // Nested path: no lock is taken, so the action runs under the outer caller's lock
                // and marker.
                await action();
            }
        }

        /// <summary>
        /// Same branching as the Func&lt;Task&gt; overload, but returns the action's result from
        /// either path.
        /// </summary>
        internal async Task<T> LockEntityAccessAsync<T>(Func<Task<T>> action)
        {
            if (EntityAccessLock.Value == null)
            {
                using (await EntityAccess.Lock())
                {
                    using (EntityAccessLock.Value = new Entanglement.SwitchAndReverter(this))
                    {
                        return await action();
                    }
                }
            }
            else
            {
                return await action();
            }
        }


        /// <summary>
        /// Creates all state the proxy needs before it is used: view collections, timing display
        /// modes, configuration flags, the database context, client wrappers and empty lookup
        /// tables. The context setup runs under DatabaseSettingsAccess. The wrappers and tables are
        /// set up under EntityAccess with the full change handler in place.
        /// </summary>
        private async Task InitializeAsync(Transactor transactor, ClientProxyConfiguration config)
        {
            // _AllViews gets every view; each typed list below gets only views of its entity type.
            // The Create*ViewAsync methods add to both under ViewLock.
            _AllViews = new SynchronizedObservableCollection<IViewBase>();
            _AttributeViews = new SynchronizedObservableCollection<IView<IViewAttribute>>();
            _EnumerationValueViews = new SynchronizedObservableCollection<IView<IViewEnumerationValue>>();
            _InterestViews = new SynchronizedObservableCollection<IView<IViewInterest>>();
            _ItemViews = new SynchronizedObservableCollection<IView<IViewItem>>();
            _PeriodViews = new SynchronizedObservableCollection<IView<IViewPeriod>>();
            _PersonViews = new SynchronizedObservableCollection<IView<IViewPerson>>();
            RealTimeTimerFrequency = config.RealTimeTimerFrequency;
            // Four display modes, each with a localized name, its TimingDisplayMode value as
            // Int32Value and a SortOrder of 0 to 3. UpdateTemporalPropertiesAsync branches on
            // Int32Value to choose how TimingDisplay is computed.
            _AvailableTimingDisplayModes = new SynchronizedObservableCollection<IBindableInt32Entity>
            (
                new IBindableInt32Entity[]
                {
                    new BindableInt32Entity
                    {
                        Name = Text.ClientProxyTimingDisplayTypeCurrentItem,
                        Int32Value = (int)Client.TimingDisplayMode.CurrentItem,
                        SortOrder = 0
                    },
                    new BindableInt32Entity
                    {
                        Name = Text.ClientProxyTimingDisplayTypeCurrentPeriod,
                        Int32Value = (int)Client.TimingDisplayMode.CurrentPeriod,
                        SortOrder = 1
                    },
                    new BindableInt32Entity
                    {
                        Name = Text.ClientProxyTimingDisplayTypeCurrentItemContinuous,
                        Int32Value = (int)Client.TimingDisplayMode.CurrentItemContinuous,
                        SortOrder = 2
                    },
                    new BindableInt32Entity
                    {
                        Name = Text.ClientProxyTimingDisplayTypeCurrentPeriodContinuous,
                        Int32Value = (int)Client.TimingDisplayMode.CurrentPeriodContinuous,
                        SortOrder = 3
                    }
                }
            );
            // Index 0 is the CurrentItem entry, so every proxy starts in CurrentItem display mode,
            // whatever config.TimingDisplayMode says. That config value goes to
            // TimingBasisDisplayMode instead.
            _TimingDisplayMode = _AvailableTimingDisplayModes[0];
            // The configured rounding passes through AdjustTimingDisplayRounding before it is
            // stored. UpdateTemporalPropertiesAsync uses it to decide how often TimingDisplay is
            // recomputed.
            _TimingDisplayRounding = AdjustTimingDisplayRounding(config.DefaultTimingDisplayRounding);
            _CanTakeTimingControl = config.CanTakeTimingControl;
            _ResolveAwayWhenLeftNotTiming = config.ResolveAwayWhenLeftNotTiming;
            using (await DatabaseSettingsAccess.Lock())
            {
                // A fresh Context replaces any earlier one while DatabaseSettingsAccess is held,
                // so methods that take that lock never see a half-set context.
                Database.Context = new Context();
                {
                    using (Database.Context.Lock())
                    {
                        // While TimingBasisDisplayMode is assigned, any change set applied as a
                        // side effect only calls NotifyChangeSetApplied, not the full async
                        // handler.
                        using (Database.Context.ChangeApplicationListener = new Entanglement.SwitchAndReverter
                        (
                            new Action<ChangeSet>(changeSet => NotifyChangeSetApplied())
                        ))
                        {
                            TimingBasisDisplayMode = config.TimingDisplayMode;
                        }
                    }
                }
            }
            using (await EntityAccess.Lock())
            {
                using (EntityAccessLock.Value = new Entanglement.SwitchAndReverter(this))
                {
                    using (Database.Context.Lock())
                    {
                        // From here on, applied change sets go to
                        // ChangeApplicationListener_ChangesAppliedAsync until the block ends.
                        using (Database.Context.ChangeApplicationListener = new Entanglement.SwitchAndReverter
                        (
                            new Func<object, ChangesAppliedEventArgs, Task>(ChangeApplicationListener_ChangesAppliedAsync)
                        ))
                        {
                            using (LogoutOperation.Lock())
                            {
                                // LogoutResults starts as a failed result carrying a "never
                                // occurred" exception, so it holds an error result before any
                                // logout.
                                LogoutResults.WrapTarget = new LogoutResult
                                (
                                    new Exception(Text.ClientProxyLogoutNeverOccurredException)
                                );
                            }
                            using (ExternalAuthenticationStrategy.Lock())
                            {
                                // The external strategy gets its name suffix and the force-logout
                                // flag from config. Each wrapper is replaced under its own lock.
                                ExternalAuthenticationStrategy.WrapTarget = new Allevik.Client.ExternalAuthenticationStrategy(config.ExternalAuthenticationStrategyNameSuffix, config.AutomaticallyForceLogout);
                            }
                            using (StorageAuthenticationStrategy.Lock())
                            {
                                StorageAuthenticationStrategy.WrapTarget = new Photon.Web.Api.Client.StorageAuthenticationStrategy(config.StorageAuthenticationStrategyNameSuffix);
                            }
                            // AuthenticatedClient gets its bearer token later, from
                            // TeamAgentTransactor_PropertyChanged.
                            AuthenticatedClient.WrapTarget = new AuthenticatedClient();
                            AccountClient.WrapTarget = new Allevik.Client.AccountClient();
                            // Empty lookup tables keyed by entity Id. TimedPeriodIds is later
                            // replaced as a whole set by ProcessPendingChanges.
                            TimedPeriodIds = new HashSet<Guid>();
                            AttributesById = new Dictionary<Guid, IViewAttribute>();
                            EnumerationValuesById = new Dictionary<Guid, IViewEnumerationValue>();
                            InterestsById = new Dictionary<Guid, IViewInterest>();
                            ItemsById = new Dictionary<Guid, IViewItem>();
                            PeriodsById = new Dictionary<Guid, IViewPeriod>();
                            PeopleById = new Dictionary<Guid, IViewPerson>();
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Polling loop that runs for the proxy's life. Each pass takes EntityAccess and, when
        /// logged in and not reconnecting, does three things: reacts to a change of the current
        /// timed item, creates missing timings for continuous interests, and raises one change
        /// notification if any period starts or finishes near this pass. The loop's only exit is
        /// the break when Database is null at the start of a pass.
        /// </summary>
        public async Task StartRealTimeTimerAsync()
        {
            while (true)
            {
                // term is the pass's reference instant; the period windows below and the pacing
                // after the lock are measured from it.
                var term = DateTime.UtcNow;

                var adjusted = false;
                var startDiff = TimeSpan.Zero;
                var endDiff = TimeSpan.Zero;

                using (await EntityAccess.Lock())
                {
                    // Checked after the lock is taken, so a DisconnectAsync holding the lock
                    // finishes first and the loop then sees its result.
                    if (Database == null)
                    {
                        break;
                    }
                    using (EntityAccessLock.Value = new Entanglement.SwitchAndReverter(this))
                    {
                        if (Database.IsLoggedIn && !IsReconnectingToDatabase)
                        {
                            // look for current item changed
                            var timing = GetTiming();
                            if (timing.Item1 != null)
                            {
                                // A null TimingItem yields a null Id, which differs from any
                                // item's Id, so the first item seen always counts as a change.
                                if (TimingItem?.Id != timing.Item1.Id)
                                {
                                    // While work timing is paused, queued changes are drained
                                    // first. The new item and period are then written straight to
                                    // the backing fields, and one notification is raised.
                                    if (IsWorkTimingPaused)
                                    {
                                        await ProcessPendingChangesAsync();

                                        _TimingItem = timing.Item1;
                                        _TimingPeriod = timing.Item2;

                                        NotifyChangeSetApplied();
                                    }
                                    else
                                    {
                                        // Otherwise the period's database object is fetched and a
                                        // change set removing it, stamped with
                                        // Database.ConcurrencyToken, is applied. The null listener
                                        // means this apply does not call the change handler.
                                        using (Database.Context.Lock())
                                        {
                                            using (Database.Context.ChangeApplicationListener = new Entanglement.SwitchAndReverter(null))
                                            {
                                                var period = await timing.Item2.FetchDatabaseObjectAsync();
                                                var builder = await period.Entity.BuildChangeSetAsync();
                                                builder = await builder.RemoveAsync(period.Id, Database.ConcurrencyToken);
                                                var changes = await builder.BuildAndClearAsync();
                                                await Database.ApplyChangeSetAsync(changes);
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // check if we have just began timing
                                var now = DateTime.UtcNow;
                                // Combine is called on this variable while it may still be null.
                                // It must therefore be an extension method that accepts a null
                                // first argument, since an instance call on null would throw.
                                ChangeSet periodChangeSet = null;
                                using (Database.Context.Lock())
                                {
                                    using (Database.Context.ChangeApplicationListener = new Entanglement.SwitchAndReverter(null))
                                    {
                                        // InterestsByItemPerson is rebuilt first so the loop sees
                                        // interests as they are now. The call is made only while
                                        // both locks are held.
                                        RebuildPeriodsByItemPersonNonThreadsafe();
                                        foreach (var pair in InterestsByItemPerson)
                                        {
                                            // For each interest flagged CurrentPeriodContinuous, a
                                            // missing work or leisure timing is created for the
                                            // current user, starting at the same 'now'. Builders
                                            // for all such interests are merged into one change
                                            // set.
                                            if (pair.Value.CurrentPeriodContinuous)
                                            {
                                                var builder = await pair.Value.Entity.BuildChangeSetAsync();
                                                if (pair.Value.WorkTiming == null)
                                                {
                                                    builder = await builder.CreateWorkTimingAsync(CurrentUser.Id, pair.Value.Id, now);
                                                }
                                                if (pair.Value.LeisureTiming == null)
                                                {
                                                    builder = await builder.CreateLeisureTimingAsync(CurrentUser.Id, pair.Value.Id, now);
                                                }
                                                // The builder is materialized into Database.Context,
                                                // and the change set built from that entity is
                                                // merged back in, before building.
                                                builder = builder.Combine(await (await builder.ToEntity(Database.Context)).BuildChangeSetAsync());
                                                periodChangeSet = periodChangeSet.Combine(await builder.BuildAndClearAsync());
                                            }
                                        }
                                        if (periodChangeSet != null)
                                        {
                                            // Applied only if at least one continuous interest
                                            // produced changes. This call and the
                                            // UpdateTimingAsync below depend on the same null
                                            // check.
                                            await Database.ApplyChangeSetAndRevertAsync(periodChangeSet);
                                        }
                                    }
                                }
                                if (periodChangeSet != null)
                                {
                                    // UpdateTimingAsync runs after the context lock is released
                                    // but still under EntityAccess.
                                    await UpdateTimingAsync();
                                }
                            }

                            // look for period started or completed
                            var projectedFrequency = RealTimeTimerFrequency.MultiplyBy(0.5);
                            var startLong = term - projectedFrequency;
                            var startShort = term + projectedFrequency;
                            var endLong = startLong + RealTimeTimerFrequency;
                            var endShort = startShort + RealTimeTimerFrequency;
                            // Three sets of periods are gathered: those starting in the start
                            // window, those finishing in the finish window, and tracked periods in
                            // TimedPeriodIds whose start and finish both lie outside the range.
                            // With lifted comparisons on nullable values, a null Finish fails
                            // every test here, so open periods match only by their Start.
                            var periods =
                                (
                                    from p in Database.Entities.OfType<IPeriod>()
                                    where startShort < p.Start && p.Start <= endLong
                                    select p
                                )
                                .Concat
                                (
                                    from p in Database.Entities.OfType<IPeriod>()
                                    where (startLong < p.Finish && p.Finish <= endShort)
                                    select p
                                )
                                .Concat
                                (
                                    from p in Database.Entities.OfType<IPeriod>()
                                    where TimedPeriodIds.Contains(p.Id) && (p.Start < startLong || endShort < p.Start) && (p.Finish < startLong || endShort < p.Finish)
                                    select p
                                )
                                .ToArray();

                            // Only whether any period matched counts: one notification is raised
                            // and the loop stops.
                            foreach (var matchingPeriod in periods)
                            {
                                NotifyChangeSetApplied();
                                break;
                            }
                        }
                    }
                }

                // Pacing: second is a tenth of the frequency, and remaining is how far the pass's
                // elapsed time exceeds half the frequency. Example: with a 1 s frequency, a 700 ms
                // pass gives remaining 200 ms > 100 ms, so the 3 ms delay runs. A 400 ms pass goes
                // straight into the next iteration.
                var now2 = DateTime.UtcNow;
                _RealTimeTimerFrequency.MultiplyBy(0.1, out TimeSpan second);
                var half = now2 - term;
                var remaining = half - RealTimeTimerFrequency.MultiplyBy(0.5);
                if (remaining > second)
                {
                    await Task.Delay(3);
                }
            }
        }

        /// <summary>
        /// Relays property changes from the transactor as this proxy's own. When the access token
        /// changes, it is first copied onto AuthenticatedClient as a Bearer token, so later
        /// authenticated requests carry the new token.
        /// </summary>
        private async void TeamAgentTransactor_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == PropertyName<ClientProxy>(_ => _.ApiConnectionProperties.AccessToken))
            {
                AuthenticatedClient.ApiConnectionProperties.AuthenticationType = ApiConnectionAuthenticationType.Bearer;
                AuthenticatedClient.ApiConnectionProperties.AuthenticationToken = ApiConnectionProperties.AccessToken;
            }
            // Every change, including the token change, is raised again with the same event args.
            OnPropertyChanged(e);
        }

        /// <summary>
        /// Ends the session. The outer task finishes after open timings are closed, the server
        /// session is deleted, the token is cleared and, when cleanUp is set, the database is
        /// disposed. The inner task returned only disposes a reverter built around the logout
        /// result's RaiseExceptionIfUnsuccessful callback. That callback goes through
        /// LockEntityAccessAsync with Forget, so the inner task does not await it.
        /// </summary>
        public async Task<Task> DisconnectAsync(bool cleanUp = true)
        {
            using (await EntityAccess.Lock())
            {
                using (EntityAccessLock.Value = new Entanglement.SwitchAndReverter(this))
                {
                    // With cleanUp false, or with no database, open timings are left untouched and
                    // the database is not disposed below.
                    if (cleanUp && Database != null)
                    {
                        using (Database.Context.Lock())
                        {
                            using (Database.Context.ChangeApplicationListener = new Entanglement.SwitchAndReverter(ChangeApplicationListener_ChangesAppliedAsync))
                            {
                                // Change sets are grouped per person. Each interest's changes are
                                // merged into that person's set, and each set is applied on its
                                // own at the end.
                                var periodChangeSetByPersonId = Allevik.Utilities.CreateDictionary<Guid, ChangeSet>();
                                foreach (var pair in InterestsByItemPerson)
                                {
                                    var interest = pair.Value;
                                    // Returns the person's set built so far, or null for the first
                                    // interest of that person; Combine starts from that null.
                                    ChangeSet periodChangeSet = periodChangeSetByPersonId.TryGetValue(interest.Entity.PersonId);
                                    // Only open work timings (no Finish) are handled. One that
                                    // started in the past is closed at now, keeping its Start. One
                                    // starting now or later has no elapsed span and is removed,
                                    // stamped with the concurrency token.
                                    if (interest.WorkTiming != null && interest.WorkTiming.Finish == null)
                                    {
                                        if (interest.WorkTiming.Start < DateTime.UtcNow)
                                        {
                                            var now = DateTime.UtcNow;
                                            var builder = await interest.WorkTiming.EntityWorkTiming.BuildChangeSetAsync()
                                                .AndThen(_ => aggregate => _.UpdateWorkTimingStartAndFinishAsync(this.CurrentUser.Id, aggregate, aggregate.Start, now));
                                            periodChangeSet = periodChangeSet.Combine(await builder.BuildAndClearAsync());
                                        }
                                        else
                                        {
                                            var builder = await interest.WorkTiming.EntityWorkTiming.BuildChangeSetAsync();
                                            builder = await builder.RemoveAsync(interest.WorkTiming.Entity.Id, Database.ConcurrencyToken);
                                            periodChangeSet = periodChangeSet.Combine(await builder.BuildAndClearAsync());
                                        }
                                    }
                                    // The same rule for open leisure timings: close at now if
                                    // started in the past, otherwise remove.
                                    if (interest.LeisureTiming != null && interest.LeisureTiming.Finish == null)
                                    {
                                        if (interest.LeisureTiming.Start < DateTime.UtcNow)
                                        {
                                            var now = DateTime.UtcNow;
                                            var builder = await interest.LeisureTiming.EntityLeisureTiming.BuildChangeSetAsync()
                                                .AndThen(_ => aggregate => _.UpdateLeisureTimingStartAndFinishAsync(this.CurrentUser.Id, aggregate, aggregate.Start, now));
                                            periodChangeSet = periodChangeSet.Combine(await builder.BuildAndClearAsync());
                                        }
                                        else
                                        {
                                            var builder = await interest.LeisureTiming.EntityLeisureTiming.BuildChangeSetAsync();
                                            builder = await builder.RemoveAsync(interest.LeisureTiming.Entity.Id, Database.ConcurrencyToken);
                                            periodChangeSet = periodChangeSet.Combine(await builder.BuildAndClearAsync());
                                        }
                                    }
                                    // A person's entry is written only if a change exists, so
                                    // people without open timings get no change set.
                                    if (periodChangeSet != null)
                                    {
                                        periodChangeSetByPersonId.SetValue(interest.Entity.PersonId, periodChangeSet);
                                    }
                                }
                                foreach (var pair in periodChangeSetByPersonId)
                                {
                                    var changeSet = pair.Value;
                                    await Database.ApplyChangeSetAsync(changeSet);
                                }
                            }
                        }
                    }
                    var returnValue = new LogoutResult();
                    // The server is asked to delete the session only when storage is available and
                    // a username/password session exists. Otherwise a plain LogoutResult is used.
                    if (Api.StorageAvailability == StorageAvailability.Available && UsernamePasswordSession != default)
                    {
                        var request = CreateDeleteSessionRequestMessage
                        (
                            AccountClient.ApiConnectionProperties,
                            UsernamePasswordSession.Id,
                            UsernamePasswordSession.Key
                        );
                        // The delete request uses AccountClient's data timeout.
                        request.Options.DataTimeout = AccountClient.GetDataTimeout;
                        returnValue = new LogoutResult
                        (
                            await AccountClient.TransmitRequestMessageAsync(request)
                        );
                    }
                    else
                    {
                        returnValue = new LogoutResult();
                    }
                    // The token is cleared on success, or when the request failed with
                    // HttpRequestMessagePatienceException, so the local session ends even if the
                    // server did not answer in time. Other failures keep the token.
                    if (returnValue.IsSuccessful || returnValue.Exception is HttpRequestMessagePatienceException)
                    {
                        AuthenticatedClient.WrapTarget.SetToken(null);
                    }
                    // Account and database ids are cleared under DatabaseSettingsAccess. With
                    // cleanUp set, the database is disposed under a null listener so disposal does
                    // not call the change handler.
                    using (await DatabaseSettingsAccess.Lock())
                    {
                        AccountId = null;
                        DatabaseId = null;
                        if (cleanUp && Database != null)
                        {
                            using (Database.Context.Lock())
                            {
                                using (Database.Context.ChangeApplicationListener = new Entanglement.SwitchAndReverter(null))
                                {
                                    ExternalIdentity = null;
                                    Database.Dispose();
                                }
                            }
                        }
                    }
                    // The reverter's callback captures returnValue, so it sees the logout outcome
                    // decided above.
                    var switchAndReverter = new Entanglement.SwitchAndReverter(() => LockEntityAccessAsync(returnValue.RaiseExceptionIfUnsuccessful).Forget());

                    return Task.Run(() => switchAndReverter.Dispose());
                }
            }
        }

        /// <summary>
        /// Refreshes time-based state, truncated to whole seconds: away detection from idle time
        /// and timing state, UserLastReturned, work and leisure timing updates, and TimingDisplay.
        /// The timing and display work runs only when the rounded time differs from LastDateTime,
        /// so with a 1-minute rounding it runs about once a minute.
        /// </summary>
        private async Task UpdateTemporalPropertiesAsync(bool considerAwayDetection = true)
        {
            var userLastReturnedUpdated = false;
            var now = DateTime.UtcNow.ApplyGranularity(TemporalGranularity.Second);
            // Idle check, only while AwayOnIdle is on and the user is not already away. The idle
            // start is the default attribute's IdleSince when a default attribute view and an idle
            // record exist, and UserLastReturned otherwise.
            if (AwayOnIdle && _UserIsAway == false)
            {
                var last = DefaultAttributeView == null
                    ? UserLastReturned
                    : await LockEntityAccessAsync
                    (
                        async () =>
                        {
                            // LockEntityAccessAsync reuses entity access if the caller already
                            // holds it; the settings and context locks are then taken inside.
                            using (await DatabaseSettingsAccess.Lock())
                            {
                                using (Database.Context.Lock())
                                {
                                    using (Database.Context.ChangeApplicationListener = new Entanglement.SwitchAndReverter(null))
                                    {
                                        var defaultAttribute = await ((IPersonAttribute)DefaultAttributeView.Entity.Entity).IdleSinceFor();
                                        return defaultAttribute == null ? UserLastReturned : defaultAttribute.IdleSince;
                                    }
                                }
                            }
                        }
                    );
                // Example: last at 10:00:00 with a 5-minute AwayOnIdleDuration makes the user away
                // from 10:05:00 on. The comparison is inclusive.
                if (last + AwayOnIdleDuration <= now)
                {
                    await SetUserIsAwayAsync(true);
                    last += AwayOnIdleDuration;
                    // Keeps UserLastReturned from being overwritten with now below, since the user
                    // has just been marked away.
                    userLastReturnedUpdated = true;
                }
            }
            if (willDetectAway && considerAwayDetection)
            {
                // The user counts as away when neither the work side (no period, or work paused)
                // nor the leisure side (no item, or leisure paused) is active.
                var detectAway =
                    (_TimingPeriod == null || IsWorkTimingPaused) &&
                    (_TimingItem == null || IsLeisureTimingPaused);
                if (_UserIsAway != detectAway)
                {
                    // Only a change of state is applied, started without awaiting.
                    SetUserIsAwayAsync(detectAway).Forget();
                }
            }
            if (!userLastReturnedUpdated)
            {
                UserLastReturned = now;
            }
            // 'now' is already whole seconds, so a 1-second rounding uses it directly; other
            // roundings map to a coarser granularity element.
            var rounded = TimingDisplayRounding == TimeSpan.FromSeconds(1)
                ? now
                : now.ApplyGranularity(TemporalGranularity.Second.ElementToRoundTo(TimingDisplayRounding));
            if (LastDateTime == null || LastDateTime.Value != rounded)
            {
                bool wasFinishing;
                bool isFinishing;
                // Work timing is updated only when there is a previous LastDateTime, so the first
                // recomputation updates leisure only. Each update is called with false, then with
                // true. If the false call reported finishing and the true call did not, the false
                // call runs once more. Leisure follows the same sequence.
                if (LastDateTime != null)
                {
                    wasFinishing = UpdateWorkTimingAsAppropriate(false);
                    isFinishing = UpdateWorkTimingAsAppropriate(true);
                    if (wasFinishing && !isFinishing)
                    {
                        UpdateWorkTimingAsAppropriate(false);
                    }
                    LastDateTime = rounded;
                }
                wasFinishing = UpdateLeisureTimingAsAppropriate(false);
                isFinishing = UpdateLeisureTimingAsAppropriate(true);
                if (wasFinishing && !isFinishing)
                {
                    UpdateLeisureTimingAsAppropriate(false);
                }
                LastDateTime = rounded;
                // TimingDisplay depends on the mode. CurrentPeriod is the time since the timed
                // period's start, or null with no period. CurrentItem sums the time since the
                // start of each open period of the timed item. The two continuous modes look at
                // the latest relevant period. Any other mode gives null.
                TimingDisplay = _TimingDisplayMode.Int32Value == (int)Client.TimingDisplayMode.CurrentPeriod
                    ? TimingPeriod == null ? default : (TimeSpan?)(now - TimingPeriod.Start)
                    : _TimingDisplayMode.Int32Value == (int)Client.TimingDisplayMode.CurrentItem
                        ? TimingItem == null
                            ? default
                            : (TimeSpan?)
                                (
                                    from p in DatabaseRuntime.Entities.OfType<IPeriod>()
                                    where p.ItemId == TimingItem.Entity.Id && p.Finish == null
                                    orderby p.Start
                                    select p.Start
                                )
                                .Select(_ =>
                                {
                                    // Periods starting after the rounded time, or with a
                                    // non-positive elapsed span, add nothing. Example: open
                                    // periods started at 09:00 and 09:30 give 90 minutes at 10:00.
                                    if (rounded < _)
                                    {
                                        return default;
                                    }
                                    var delta = now - _;
                                    return delta > TimeSpan.FromTicks(0) ? delta : default;
                                })
                                .Sum()
                        : _TimingDisplayMode.Int32Value == (int)Client.TimingDisplayMode.CurrentPeriodContinuous
                            ? TimingPeriod == null
                                ? TimingItem == null
                                    ? await LockEntityAccessAsync
                                    (
                                        async () =>
                                        {
                                            // No period and no item: the latest period of all is
                                            // taken, ordered by Finish and then Start, descending.
                                            // In LINQ to Objects a null Finish sorts below any
                                            // value, so it comes last when descending. The result
                                            // is the time since its start when it is open or
                                            // finished before now, and zero otherwise, or with no
                                            // periods at all.
                                            var latestPeriod =
                                                (
                                                    from p in await DatabaseRuntime.Entities.OfType<IPeriod>().ToArrayAsync()
                                                    orderby p.Finish descending, p.Start descending
                                                    select p
                                                )
                                                .FirstOrDefault();
                                            return (TimeSpan?)(latestPeriod == null ? TimeSpan.FromSeconds(0) : latestPeriod.Finish == null || latestPeriod.Finish < now ? now - latestPeriod.Start : TimeSpan.FromSeconds(0));
                                        }
                                    )
                                    : await LockEntityAccessAsync
                                    (
                                        async () =>
                                        {
                                            // With a timed item but no period, the item's timing
                                            // records are ordered the same way. The first open one
                                            // gives the time since its start, and zero if none is
                                            // open.
                                            var latestPeriod =
                                                (
                                                    from p in await await TimingItem.TimeTimingOfAsync(p => p.Entity.Id)
                                                    orderby p.Finish descending, p.Start descending
                                                    select p
                                                )
                                                .FirstOrDefault(p => p.Finish == null);
                                            return (TimeSpan?)(latestPeriod == null ? TimeSpan.FromSeconds(0) : latestPeriod.Finish == null || latestPeriod.Finish < now ? now - latestPeriod.Start : TimeSpan.FromSeconds(0));
                                        }
                                    )
                                : TimingPeriod.Finish == null || TimingPeriod.Finish > rounded ? now - TimingPeriod.Start : TimeSpan.FromSeconds(0)
                            : _TimingDisplayMode.Int32Value == (int)Client.TimingDisplayMode.CurrentItemContinuous
                                ? _TimingItem == null
                                    ? await LockEntityAccessAsync
                                    (
                                        async () =>
                                        {
                                            var latestPeriod =
                                                (
                                                    from p in await DatabaseRuntime.Entities.OfType<IPeriod>().ToArrayAsync()
                                                    orderby p.Finish descending, p.Start descending
                                                    select p
                                                )
                                                .FirstOrDefault();
                                            return (TimeSpan?)(latestPeriod == null ? TimeSpan.FromSeconds(0) : latestPeriod.Finish == null || latestPeriod.Finish < now ? now - latestPeriod.Start : TimeSpan.FromSeconds(0));
                                        }
                                    )
                                    : await LockEntityAccessAsync
                                    (
                                        async () =>
                                        {
                                            var latestPeriod =
                                                (
                                                    from p in await await TimingItem.TimeTimingOfAsync(p => p.Entity.Id)
                                                    orderby p.Finish descending, p.Start descending
                                                    select p
                                                )
                                                .FirstOrDefault(p => p.Finish == null);
                                            return (TimeSpan?)(latestPeriod == null ? TimeSpan.FromSeconds(0) : latestPeriod.Finish == null || latestPeriod.Finish < now ? now - latestPeriod.Start : TimeSpan.FromSeconds(0));
                                        }
                                    )
                                : null;
            }
        }


        /// <summary>
        /// Drains the PendingChanges queue on the caller's flow after waiting on
        /// PendingChangesProcessingClear. Each entry stays in the queue, peeked, until it has been
        /// handled. It is then removed, with a 5 ms pause between entries.
        /// </summary>
        public async Task ProcessPendingChangesAsync()
        {
            await PendingChangesProcessingClear.WaitAsync();
            while (!PendingChanges.IsEmpty)
            {
                if (PendingChanges.TryPeek(out var changeSet))
                {
                    await LockEntityAccessAsync
                    (
                        () =>
                        {
                            using (Database.Context.Lock())
                            {
                                using (Database.Context.ChangeApplicationListener = new Entanglement.SwitchAndReverter(null))
                                {
                                }
                            }
                        }
                    );
                    try
                    {
                        // AsyncContext.Run from Nito.AsyncEx blocks this thread until the async
                        // delegate completes, so the notification runs with the full change
                        // handler installed before the entry is dequeued.
                        AsyncContext.Run
                        (
                            async () =>
                            {
                                using (Database.Context.Lock())
                                {
                                    using (Database.Context.ChangeApplicationListener = new Entanglement.SwitchAndReverter(ChangeApplicationListener_ChangesAppliedAsync))
                                    {
                                        NotifyChangeSetApplied();
                                    }
                                }
                            }
                        );
                    }
                    catch (Exception exception)
                    {
                        // Failures are reported through the background-exception event instead of
                        // being thrown, so the entry is still dequeued and draining goes on.
                        OnUnhandledBackgroundOperationException(new BackgroundExceptionEventArgs(exception));
                    }
                    // Dequeuing after handling keeps the queue non-empty while an entry is in
                    // progress, so a concurrent IsEmpty check still sees work. If TryPeek fails,
                    // the loop checks again without pausing.
                    PendingChanges.TryDequeue(out var ignored);
                    await Task.Delay(5);
                }
            }
        }

        /// <summary>
        /// Background counterpart of ProcessPendingChangesAsync. Its object parameter fits a
        /// callback signature, and being async void, its caller cannot await it. For each queued
        /// entry it recomputes TimedPeriodIds, raises a change notification, then dequeues.
        /// </summary>
        private async void ProcessPendingChanges(object state)
        {
            await PendingChangesProcessor.DelayAsyncIfAnother();
            while (!PendingChanges.IsEmpty)
            {
                if (PendingChanges.TryPeek(out var changeSet))
                {
                    await LockEntityAccessAsync
                    (
                        async () =>
                        {
                            // The new set is built separately and assigned in one step, so readers
                            // of TimedPeriodIds see either the old set or the complete new one.
                            var testTimedPeriodIds = Allevik.Utilities.CreateHashSet<Guid>();
                            using (DatabaseRuntime.Context.Lock())
                            {
                                using (DatabaseRuntime.Context.ChangeApplicationListener = new Entanglement.SwitchAndReverter(null))
                                {
                                    foreach (var period in DatabaseRuntime.Entities.OfType<IPeriod>())
                                    {
                                        // A period counts as timed in three cases: it has no Start
                                        // and finishes after both the item's work and leisure
                                        // timing starts; it starts after both and is still open;
                                        // or it has an ordered Start and Finish and finishes after
                                        // both. Lifted comparisons with a null operand are false,
                                        // so a missing value fails any test that compares it.
                                        if
                                        (
                                            period.Start == null
                                            && 
                                            period.Finish > period.Item.EntityWorkTiming.Start
                                            &&
                                            period.Finish > period.Item.EntityLeisureTiming.Start
                                        )
                                        {
                                            testTimedPeriodIds.Add(period.Id);
                                        }
                                        else if
                                        (
                                            period.Start > period.Item.EntityWorkTiming.Start
                                            &&
                                            period.Start > period.Item.EntityLeisureTiming.Start
                                            && 
                                            period.Finish == null
                                        )
                                        {
                                            testTimedPeriodIds.Add(period.Id);
                                        }
                                        else if
                                        (
                                            period.Start != null
                                            &&
                                            period.Finish != null
                                            &&
                                            period.Start < period.Finish
                                            &&
                                            period.Finish > period.Item.EntityWorkTiming.Start
                                            &&
                                            period.Finish > period.Item.EntityLeisureTiming.Start
                                        )
                                        {
                                            testTimedPeriodIds.Add(period.Id);
                                        }
                                    }
                                }
                            }
                            TimedPeriodIds = testTimedPeriodIds;
                        }
                    );

                    // Raised outside the entity lock, after TimedPeriodIds has been replaced.
                    NotifyChangeSetApplied();

                    PendingChanges.TryDequeue(out var ignored);
                }
                // The 5 ms pause runs on every iteration here, even when TryPeek fails.
                await Task.Delay(5);
            }
        }


        /// <summary>
        /// Marks the user idle when no idle record exists yet, at wentAway or, if null, at
        /// UserLastReturned. The change set is built under entity access and committed separately.
        /// </summary>
        public async Task SetUserIdleAsync(DateTime? wentAway = null)
        {
            await LockEntityAccessAsync
            (
                async () =>
                {
                    var needsIdle = false;
                    using (await DatabaseSettingsAccess.Lock())
                    {
                        using (Database.Context.Lock())
                        {
                            using (Database.Context.ChangeApplicationListener = new Entanglement.SwitchAndReverter(null))
                            {
                                // Also true when there is no current user;
                                // GetSetUserIdleChangesetAsync then creates the user record.
                                needsIdle = CurrentUser == null || CurrentUser.IdleSinceFor().MatchNone;
                            }
                        }
                    }
                    ChangeSet changeSet = null;
                    if (needsIdle)
                    {
                        changeSet = await GetSetUserIdleChangesetAsync(wentAway);
                    }
                    // A null or empty change set is not committed.
                    if (changeSet?.Any ?? false)
                    {
                        // CommitUserIdleAsync takes EntityAccess.Lock() itself instead of going
                        // through LockEntityAccessAsync, so it would have to wait for the lock
                        // held by this block. It is started with Forget and not awaited.
                        CommitUserIdleAsync(changeSet).Forget();
                    }
                }
            );
        }

        /// <summary>
        /// Builds the idle change set under the settings and context locks with a null listener. It
        /// creates the user when CurrentUser is null and otherwise updates the user's idle time,
        /// using wentAway or UserLastReturned. The result is the builder assigned last.
        /// </summary>
        private async Task<ChangeSet> GetSetUserIdleChangesetAsync(DateTime? wentAway)
        {
            using (await DatabaseSettingsAccess.Lock())
            {
                using (Database.Context.Lock())
                {
                    using (Database.Context.ChangeApplicationListener = new Entanglement.SwitchAndReverter(null))
                    {
                        var builder = await Database.Entity.BuildChangeSetAsync();
                        // The callback rebuilds the builder synchronously from Database.Entity and
                        // adds the create or update step. The reverter is disposed right after it
                        // is built, before BuildAndClearAsync runs.
                        var switchAndReverter = new Entanglement.SwitchAndReverter
                        (
                            () =>
                            {
                                builder = Database.Entity.BuildChangeSet().AwaitForResult();
                                if (CurrentUser == null)
                                {
                                    builder = builder.CreateUser(CurrentUserId, wentAway ?? UserLastReturned);
                                }
                                else
                                {
                                    builder = builder.UpdateUserIdle(CurrentUser.Id, CurrentUser, wentAway ?? UserLastReturned);
                                }
                            }
                        );
                        switchAndReverter.Dispose();

                        return await builder.BuildAndClearAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Applies an idle change set with the full change handler in place. It does nothing when
        /// the database is gone by the time the lock is granted, for example after DisconnectAsync.
        /// </summary>
        private async Task CommitUserIdleAsync(ChangeSet changeSet)
        {
            using (await EntityAccess.Lock())
            {
                using (EntityAccessLock.Value = new Entanglement.SwitchAndReverter(this))
                {
                    if (Database != null)
                    {
                        using (Database.Context.Lock())
                        {
                            using (Database.Context.ChangeApplicationListener = new Entanglement.SwitchAndReverter(ChangeApplicationListener_ChangesAppliedAsync))
                            {
                                await Database.ApplyChangeSetAndRevertAsync(changeSet);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears the user's idle record. If the user's work timing is not running at the
        /// idle-since time, the record is just removed. Otherwise the idle time is first updated to
        /// UserLastReturned and then removed. With no user or no idle record, nothing is applied.
        /// </summary>
        public async Task SetUserActiveAsync()
        {
            using (await EntityAccess.Lock())
            {
                using (EntityAccessLock.Value = new Entanglement.SwitchAndReverter(this))
                {
                    using (Database.Context.Lock())
                    {
                        using (Database.Context.ChangeApplicationListener = new Entanglement.SwitchAndReverter(ChangeApplicationListener_ChangesAppliedAsync))
                        {
                            ChangeSet changeSet;
                            // DatabaseSettingsAccess is taken inside the context lock here, while
                            // UpdateTemporalPropertiesAsync and GetSetUserIdleChangesetAsync take
                            // it before the context lock.
                            using (await DatabaseSettingsAccess.Lock())
                            {
                                if (CurrentUser == null || CurrentUser.IdleSinceFor().MatchNone)
                                {
                                    changeSet = null;
                                }
                                else
                                {
                                    var builder =
                                        CurrentUser.EntityWorkTiming
                                        .IsRunningDuringDateTime(await CurrentUser.IdleSinceFor().SelectAsync(_ => _.IdleSince))
                                        .None
                                        ? (await CurrentUser.Entity.BuildChangeSetAsync()).RemoveUserIdle(CurrentUser.Id)
                                        : (await (await CurrentUser.Entity.BuildChangeSetAsync()).UpdateUserIdle(CurrentUser.Id, CurrentUser, UserLastReturned)).RemoveUserIdle(CurrentUser.Id);
                                    changeSet = await builder.BuildAndClearAsync();
                                }
                            }
                            // A null or empty change set is not applied.
                            if (changeSet?.Any ?? false)
                            {
                                await Database.ApplyChangeSetAndRevertAsync(changeSet);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The field is set before the awaited idle or active update, so later reads see the new
        /// state at once. The UserIsAway change is raised only when willDetectAway is set. The left
        /// or returned events are raised when quietAwayToBackgroundProcess or willDetectAway is
        /// set; the returned event carries UserLastReturned.
        /// </summary>
        private async Task SetUserIsAwayAsync(bool value)
        {
            _UserIsAway = value;
            if (value)
            {
                await SetUserIdleAsync();
            }
            else
            {
                await SetUserActiveAsync();
            }

            if (willDetectAway)
            {
                OnPropertyChanged(nameof(UserIsAway));
            }
            if (quietAwayToBackgroundProcess || willDetectAway)
            {
                if (value)
                {
                    OnUserLeft(new EventArgs());
                }
                else
                {
                    OnUserReturned(new UserReturnedEventArgs(UserLastReturned));
                }
            }
        }


        /// <summary>
        /// Public entry point for RebuildPeriodsByItemPersonNonThreadsafe. It takes entity access
        /// and the context lock that method's callers hold, the same locks StartRealTimeTimerAsync
        /// holds when it calls it.
        /// </summary>
        public async Task RebuildHashesAsync()
        {
            await LockEntityAccessAsync
            (
                () =>
                {
                    using (Database.Context.Lock())
                    {
                        using (Database.Context.ChangeApplicationListener = new Entanglement.SwitchAndReverter(null))
                        {
                            RebuildPeriodsByItemPersonNonThreadsafe();
                        }
                    }
                }
            );
        }

        /// <summary>
        /// Builds a filtered, observable attribute view. The ViewRuntime is initialized under
        /// EntityAccess with the predicate's subordinates and negation flag. Every attribute is
        /// then loaded and filtered into a snapshot collection. The view is built outside the locks
        /// and registered in the typed and global view lists.
        /// </summary>
        public async Task<IView<IViewAttribute>> CreateAttributeViewAsync(ViewBaseSettings baseSettings, PredicateDefinition<IViewAttribute> predicateDefinition = null)
        {
            var attributeViewSettings = new AttributeViewSettings(baseSettings);
            SynchronizedObservableCollection<IViewAttribute> attributes;
            var viewRuntime = new ViewRuntime();
            using (await EntityAccess.Lock())
            {
                using (EntityAccessLock.Value = new Entanglement.SwitchAndReverter(this))
                {
                    // The runtime is initialized before loading because the filter below evaluates
                    // the predicate against it.
                    await viewRuntime.InitializeAsync(this, baseSettings, predicateDefinition?.GetSubordinates(), predicateDefinition?.Negate);
                    using (Database.Context.Lock())
                    {
                        using (Database.Context.ChangeApplicationListener = new Entanglement.SwitchAndReverter(null))
                        {
                            attributes = new SynchronizedObservableCollection<IViewAttribute>
                            (
                                (
                                    await await Database.Context.GetAllAsync<Attribute>
                                    (
                                        _ => predicateDefinition == null || _.MatchesPredicateAsync(predicateDefinition, viewRuntime).AwaitForResult()
                                    )
                                )
                                .ToArray()
                            );
                        }
                    }
                }
            }
            // The factory wraps each entity for this proxy through WrappedClient, so items the
            // view creates are bound to the proxy that owns the view.
            var attributeView = new View<IViewAttribute>(viewRuntime, attributeViewSettings, predicateDefinition, (runtime, _) => new WrappedClient<ClientProxy, Attribute>((ClientProxy)runtime, _).WrapTarget, attributes);
            // Both lists are updated under ViewLock so no reader sees a view in one list but not
            // the other.
            lock (ViewLock)
            {
                _AttributeViews.Add(attributeView);
                _AllViews.Add(attributeView);
            }
            return attributeView;
        }

        /// <summary>
        /// Same pattern as CreateAttributeViewAsync for enumeration values: runtime initialized
        /// under EntityAccess, filtered snapshot loaded, view registered under ViewLock.
        /// </summary>
        public async Task<IView<IViewEnumerationValue>> CreateEnumerationValueViewAsync(ViewBaseSettings baseSettings, PredicateDefinition<IViewEnumerationValue> predicateDefinition = null)
        {
            var enumerationValueViewSettings = new EnumerationValueViewSettings(baseSettings);
            SynchronizedObservableCollection<IViewEnumerationValue> enumerationValues;
            var viewRuntime = new ViewRuntime();
            using (await EntityAccess.Lock())
            {
                using (EntityAccessLock.Value = new Entanglement.SwitchAndReverter(this))
                {
                    await viewRuntime.InitializeAsync(this, baseSettings, predicateDefinition?.GetSubordinates(), predicateDefinition?.Negate);
                    using (Database.Context.Lock())
                    {
                        using (Database.Context.ChangeApplicationListener = new Entanglement.SwitchAndReverter(null))
                        {
                            enumerationValues = new SynchronizedObservableCollection<IViewEnumerationValue>
                            (
                                (
                                    await await Database.Context.GetAllAsync<EnumerationValue>
                                    (
                                        _ => predicateDefinition == null || _.MatchesPredicateAsync(predicateDefinition, viewRuntime).AwaitForResult()
                                    )
                                )
                                .ToArray()
                            );
                        }
                    }
                }
            }
            var enumerationValueView = new View<IViewEnumerationValue>(viewRuntime, enumerationValueViewSettings, predicateDefinition, (runtime, _) => new WrappedClient<ClientProxy, EnumerationValue>((ClientProxy)runtime, _).WrapTarget, enumerationValues);
            lock (ViewLock)
            {
                _EnumerationValueViews.Add(enumerationValueView);
                _AllViews.Add(enumerationValueView);
            }
            return enumerationValueView;
        }

        /// <summary>
        /// Same pattern for interests, with InterestViewSettings wrapping the base settings and
        /// Interest entities loaded into the snapshot.
        /// </summary>
        public async Task<IView<IViewInterest>> CreateInterestViewAsync(ViewBaseSettings baseSettings, PredicateDefinition<IViewInterest> predicateDefinition = null)
        {
            var interestViewSettings = new InterestViewSettings(baseSettings);
            SynchronizedObservableCollection<IViewInterest> interests;
            var viewRuntime = new ViewRuntime();
            using (await EntityAccess.Lock())
            {
                using (EntityAccessLock.Value = new Entanglement.SwitchAndReverter(this))
                {
                    await viewRuntime.InitializeAsync(this, baseSettings, predicateDefinition?.GetSubordinates(), predicateDefinition?.Negate);
                    using (Database.Context.Lock())
                    {
                        using (Database.Context.ChangeApplicationListener = new Entanglement.SwitchAndReverter(null))
                        {
                            interests = new SynchronizedObservableCollection<IViewInterest>
                            (
                                (
                                    await await Database.Context.GetAllAsync<Interest>
                                    (
                                        _ => predicateDefinition == null || _.MatchesPredicateAsync(predicateDefinition, viewRuntime).AwaitForResult()
                                    )
                                )
                                .ToArray()
                            );
                        }
                    }
                }
            }
            // Interest entities are wrapped through WrappedClient with this proxy as the runtime.
            var interestView = new View<IViewInterest>(viewRuntime, interestViewSettings, predicateDefinition, (runtime, _) => new WrappedClient<ClientProxy, Interest>((ClientProxy)runtime, _).WrapTarget, interests);
            lock (ViewLock)
            {
                _InterestViews.Add(interestView);
                _AllViews.Add(interestView);
            }
            return interestView;
        }

        /// <summary>
        /// Same pattern for items: settings wrapped, runtime initialized under EntityAccess, Item
        /// entities filtered into the snapshot.
        /// </summary>
        public async Task<IView<IViewItem>> CreateItemViewAsync(ViewBaseSettings baseSettings, PredicateDefinition<IViewItem> predicateDefinition = null)
        {
            var itemViewSettings = new ItemViewSettings(baseSettings);
            SynchronizedObservableCollection<IViewItem> items;
            var viewRuntime = new ViewRuntime();
            using (await EntityAccess.Lock())
            {
                using (EntityAccessLock.Value = new Entanglement.SwitchAndReverter(this))
                {
                    await viewRuntime.InitializeAsync(this, baseSettings, predicateDefinition?.GetSubordinates(), predicateDefinition?.Negate);
                    using (Database.Context.Lock())
                    {
                        using (Database.Context.ChangeApplicationListener = new Entanglement.SwitchAndReverter(null))
                        {
                            items = new SynchronizedObservableCollection<IViewItem>
                            (
                                (
                                    await await Database.Context.GetAllAsync<Item>
                                    (
                                        _ => predicateDefinition == null || _.MatchesPredicateAsync(predicateDefinition, viewRuntime).AwaitForResult()
                                    )
                                )
                                .ToArray()
                            );
                        }
                    }
                }
            }
            // The view is registered in _ItemViews and _AllViews under ViewLock before being
            // returned.
            var itemView = new View<IViewItem>(viewRuntime, itemViewSettings, predicateDefinition, (runtime, _) => new WrappedClient<ClientProxy, Item>((ClientProxy)runtime, _).WrapTarget, items);
            lock (ViewLock)
            {
                _ItemViews.Add(itemView);
                _AllViews.Add(itemView);
            }
            return itemView;
        }

        /// <summary>
        /// Same pattern for periods. The snapshot contains every Period the predicate accepts at
        /// creation time.
        /// </summary>
        public async Task<IView<IViewPeriod>> CreatePeriodViewAsync(ViewBaseSettings baseSettings, PredicateDefinition<IViewPeriod> predicateDefinition = null)
        {
            var periodViewSettings = new PeriodViewSettings(baseSettings);
            SynchronizedObservableCollection<IViewPeriod> periods;
            var viewRuntime = new ViewRuntime();
            using (await EntityAccess.Lock())
            {
                using (EntityAccessLock.Value = new Entanglement.SwitchAndReverter(this))
                {
                    await viewRuntime.InitializeAsync(this, baseSettings, predicateDefinition?.GetSubordinates(), predicateDefinition?.Negate);
                    using (Database.Context.Lock())
                    {
                        using (Database.Context.ChangeApplicationListener = new Entanglement.SwitchAndReverter(null))
                        {
                            periods = new SynchronizedObservableCollection<IViewPeriod>
                            (
                                (
                                    await await Database.Context.GetAllAsync<Period>
                                    (
                                        _ => predicateDefinition == null || _.MatchesPredicateAsync(predicateDefinition, viewRuntime).AwaitForResult()
                                    )
                                )
                                .ToArray()
                            );
                        }
                    }
                }
            }
            // Period entities are wrapped through WrappedClient with this proxy as the runtime.
            var periodView = new View<IViewPeriod>(viewRuntime, periodViewSettings, predicateDefinition, (runtime, _) => new WrappedClient<ClientProxy, Period>((ClientProxy)runtime, _).WrapTarget, periods);
            lock (ViewLock)
            {
                _PeriodViews.Add(periodView);
                _AllViews.Add(periodView);
            }
            return periodView;
        }

        /// <summary>
        /// Same pattern for people, with Person entities loaded into the snapshot and the view
        /// registered in _PersonViews and _AllViews.
        /// </summary>
        public async Task<IView<IViewPerson>> CreatePersonViewAsync(ViewBaseSettings baseSettings, PredicateDefinition<IViewPerson> predicateDefinition = null)
        {
            var personViewSettings = new PersonViewSettings(baseSettings);
            SynchronizedObservableCollection<IViewPerson> people;
            var viewRuntime = new ViewRuntime();
            using (await EntityAccess.Lock())
            {
                using (EntityAccessLock.Value = new Entanglement.SwitchAndReverter(this))
                {
                    await viewRuntime.InitializeAsync(this, baseSettings, predicateDefinition?.GetSubordinates(), predicateDefinition?.Negate);
                    using (Database.Context.Lock())
                    {
                        using (Database.Context.ChangeApplicationListener = new Entanglement.SwitchAndReverter(null))
                        {
                            people = new SynchronizedObservableCollection<IViewPerson>
                            (
                                (
                                    await await Database.Context.GetAllAsync<Person>
                                    (
                                        _ => predicateDefinition == null || _.MatchesPredicateAsync(predicateDefinition, viewRuntime).AwaitForResult()
                                    )
                                )
                                .ToArray()
                            );
                        }
                    }
                }
            }
            // Person entities are wrapped through WrappedClient with this proxy as the runtime
            // before the view is registered.
            var personView = new View<IViewPerson>(viewRuntime, personViewSettings, predicateDefinition, (runtime, _) => new WrappedClient<ClientProxy, Person>((ClientProxy)runtime, _).WrapTarget, people);
            lock (ViewLock)
            {
                _PersonViews.Add(personView);
                _AllViews.Add(personView);
            }
            return personView;
        }

    }
}
