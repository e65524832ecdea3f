/*
 * Keeps an editable copy of one person's time periods within a From–To window and writes the edits
 * back as one merged change set. It is built through Create, for a window and person, or
 * CreateAsync, from one stored period; both subscribe to collection and period events and start a
 * self-rescheduling timer. Edits to a period are clamped into the window, and overlapping periods
 * are trimmed, split or queued for removal. Queued adds and removes are applied later by the timer
 * under PeriodsLock. CommitChangesAsync can join edge periods with adjoining stored ones and merge
 * touching runs, collects creates, updates and deletes, adjusts clock-in and clock-out, and
 * applies the result; Disconnect ends it.
 */
using Allevik.Client.Views.Entities;
using Allevik.Entities;
using Nito.AsyncEx;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Allevik.Client.Management
{
    public class EditableTimeframe : IEditableTimeframe, IWrapped<EditableTimeframe>
    {
        #region Values

        /// <summary>
        /// Holds the unwrapped proxy target (clientProxy.WrapTarget), not the wrapper that was
        /// passed in.
        /// </summary>
        private ClientProxy ClientProxy;

        /// <summary>
        /// One-shot timer that drains PeriodsToAdd and PeriodsToRemove into _Periods; it is null
        /// once Disconnect has run.
        /// </summary>
        private ITimer PeriodManagement;

        /// <summary>
        /// Ids of every period removed from _Periods, filled by Periods_CollectionChanged;
        /// CommitChangesAsync deletes only those that also exist in ClientProxy.PeriodsById, so ids
        /// of periods never saved are dropped.
        /// </summary>
        private HashSet<Guid> DeletedPeriodIds = new HashSet<Guid>();

        /// <summary>
        /// Guards the two pending queues below; ClearConflictsAsync holds it across its awaits, and
        /// the timer callback takes it only long enough to copy and clear the queues.
        /// </summary>
        private AsyncLock Access = new AsyncLock();

        private List<IEditablePeriod> PeriodsToAdd = new List<IEditablePeriod>();

        private List<IEditablePeriod> PeriodsToRemove = new List<IEditablePeriod>();

        /// <summary>
        /// Guards structural changes to _Periods; the timer callback takes Access and releases it
        /// before taking this lock.
        /// </summary>
        private readonly object PeriodsLock = new object();

        #endregion

        #region ctor

        /// <summary>
        /// Instances are made only through Create or CreateAsync, which run one of the Initialize
        /// overloads before returning the proxy's wrapper.
        /// </summary>
        private EditableTimeframe()
        {

        }

        private void Initialize(IClientProxy clientProxy, DateTime from, DateTime to, Guid? personId = null)
        {
            this.ClientProxy = clientProxy.WrapTarget;

            _From = from;
            _To = to;

            IViewPerson person;

            // A null personId falls back to the proxy's own PersonId; an unknown person throws
            // before any collection or timer exists.
            if(!this.ClientProxy.PeopleById.TryGetValue(personId ?? clientProxy.PersonId, out person))
            {
                throw new ArgumentOutOfRangeException(nameof(personId));
            }

            _Person = person;

            _Periods = new SynchronizedObservableCollection<IEditablePeriod>(ClientProxy.Owner, SynchronizationMode.Synchronous);

            _PeriodsReadOnly = new ReadOnlyObservableCollection<IEditablePeriod>(_Periods);
            
            // Subscribing before Initialize means every later add or remove hooks or unhooks
            // period handlers and records deleted ids.
            _Periods.CollectionChanged += Periods_CollectionChanged;

            Initialize();
        }

        private async Task InitializeAsync(IClientProxy clientProxy, Guid periodId)
        {
            ClientProxy = clientProxy.WrapTarget;

            // Polls 500 times at 10 ms, about 5 seconds, for the period to appear in the proxy,
            // then throws.
            var iterations = 500;	// Wait a maximum of 5 seconds

            while(!clientProxy.WrapTarget.PeriodsById.ContainsKey(periodId))
            {
                if(--iterations == 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(periodId));
                }

                await Task.Delay(10).ConfigureAwait(false);
            }

            var period = await EditablePeriod.CreateAsync(ClientProxy, periodId, null, null, false).ConfigureAwait(false);

            var snapshot = await ClientProxy.ChangeApplicationListener.IndexedSnapshotAsync().ConfigureAwait(false);

            // A period the snapshot still lists as timing has its End set to now, truncated to
            // whole seconds.
            if(snapshot.TimingByPeriodId.ContainsKey(periodId))
            {
                period.End = DateTime.UtcNow.ApplyGranularity(TemporalGranularity.Second);
            }

            // Update event handling

            period.PropertyChanged += Period_PropertyChanged;

            // Update self

            _From = period.Start;

            _To = period.End;

            _Person = ClientProxy.PeopleById[snapshot.Periods[periodId].PersonId];

            _Periods = new SynchronizedObservableCollection<IEditablePeriod>(ClientProxy.Owner, SynchronizationMode.Synchronous);

            // The period is added before the CollectionChanged subscription, so it gets no
            // conflict clearing on load.
            _Periods.Add(period);

            _PeriodsReadOnly = new ReadOnlyObservableCollection<IEditablePeriod>(_Periods);

            _Periods.CollectionChanged += Periods_CollectionChanged;

            // Initialize

            Initialize();
        }

        private void Initialize()
        {
            // The callback swaps both queues out under Access, then applies removals before
            // additions under PeriodsLock.
            PeriodManagement = Entanglement.TimerIntConstructor((state) =>
            {
                var periodsToAdd = default(List<IEditablePeriod>);
                var periodsToRemove = default(List<IEditablePeriod>);

                using(Access.Lock())
                {
                    periodsToAdd    = PeriodsToAdd.ToList();            PeriodsToAdd.Clear();
                    periodsToRemove = PeriodsToRemove.ToList();         PeriodsToRemove.Clear();
                }

                lock(PeriodsLock)
                {
                    foreach(var period in periodsToRemove)
                    {
                        _Periods.Remove(period);
                    }

                    foreach(var period in periodsToAdd)
                    {
                        _Periods.Add(period);
                    }

                    // Rearms the timer only after the work is done, so runs never overlap; once
                    // Disconnect has nulled the field the rearm is skipped and the cycle stops.
                    PeriodManagement?.Change(100, Timeout.Infinite);
                }
            }, null, 100, Timeout.Infinite);

            // Any edits made during setup are reset; the window starts out unchanged.
            HasChanges = false;
        }

        #endregion

        #region Event implementations

        /// <summary>
        /// Runs for every add and remove on _Periods, including removals by Disconnect and
        /// CommitChangesAsync, so each removed period ends up in DeletedPeriodIds.
        /// </summary>
        private async void Periods_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Update self

            if (e.OldItems != null)
            {
                foreach (IEditablePeriod period in e.OldItems)
                {
                    period.PropertyChanged -= Period_PropertyChanged;
                    
                    DeletedPeriodIds.Add(period.Id);
                }
            }

            if (e.NewItems != null)
            {
                foreach (IEditablePeriod period in e.NewItems)
                {
                    period.PropertyChanged += Period_PropertyChanged;

                    // Each new period wins over existing ones: other periods are trimmed, split or
                    // queued for removal around its range, and its own id is exempt.
                    await ClearConflictsAsync(period.Start, period.End, period.Id).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Each correction below sets a property and returns, and that set raises this handler
        /// again; checks thus repeat until the period fits and only then reach ClearConflictsAsync.
        /// </summary>
        private async void Period_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            HasChanges = true;

            var period = sender as IEditablePeriod;

            // A start moved past the end pushes the end to one second after it, e.g. Start
            // 10:00:05 with End 10:00:00 gives End 10:00:06.
            if (e.PropertyName == nameof(IEditablePeriod.Start) && period.Start > period.End)
            {
                period.End = period.Start + TimeSpan.FromSeconds(1);
                return;
            }

            if (e.PropertyName == nameof(IEditablePeriod.End) && period.End < period.Start)
            {
                period.Start = period.End - TimeSpan.FromSeconds(1);
                return;
            }

            // Zero-length periods are not removed here but queued; the timer callback removes them
            // later.
            if (e.PropertyName == nameof(IEditablePeriod.Duration) && period.Duration == TimeSpan.Zero)
            {
                PeriodsToRemove.Add(period);
                return;
            }

            // If a period falls outside of this editable timeframe, revert its bounds

            if (period.Start < From)
            {
                period.Start = From;

                return;
            }

            else if (period.Start > To)
            {
                period.Start = To - TimeSpan.FromSeconds(1);

                return;
            }

            else if (period.End > To)
            {
                period.End = To;

                return;
            }

            else if (period.End < From)
            {
                period.End = From + TimeSpan.FromSeconds(1);

                return;
            }

            await ClearConflictsAsync(period.Start, period.End, period.Id).ConfigureAwait(false);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Builds a new period holding the same Start, End, Notes, Item and Person; First throws if
        /// the item or person is not offered in the copy's available lists.
        /// </summary>
        private async Task<IEditablePeriod> CopyEditablePeriodAsync(IEditablePeriod period)
        {
            var copy = await EditablePeriod.CreateAsync(ClientProxy, null, null, null, true).ConfigureAwait(false);

            copy.Start = period.Start;
            copy.End = period.End;
            copy.Notes = period.Notes;

            copy.Item = copy.AvailableItems.First(i => i.Id == period.Item.Id);
            copy.Person = copy.AvailablePeople.First(p => p.Id == period.Person.Id);

            return copy;
        }

        /// <summary>
        /// Both bounds are converted to UTC and truncated to seconds before they are compared with
        /// From and To.
        /// </summary>
        public async Task CreateNewPeriodAsync(Guid itemId, DateTime from, DateTime to)
        {
            from = from.ToUniversalTime().ApplyGranularity(TemporalGranularity.Second);
            to = to.ToUniversalTime().ApplyGranularity(TemporalGranularity.Second);

            HasChanges = true;

            if (from < From || from > To)
            {
                throw new ArgumentOutOfRangeException(nameof(from), string.Format(Localization.Text.EditableTimeframeCreateNewPeriodFromOutOfRangeException, from, From, To));
            }

            if (to < From || to > To)
            {
                throw new ArgumentOutOfRangeException(nameof(to), string.Format(Localization.Text.EditableTimeframeCreateNewPeriodToOutOfRangeException, to, From, To));
            }

            // Equal bounds are rejected as well, so a new period always lasts at least one second.
            if (from >= to)
            {
                throw new ArgumentException(string.Format(Localization.Text.EditableTimeframeCreateNewPeriodToPrecedesFromOutOfRangeException, to, from));
            }

            var period = await EditablePeriod.CreateAsync(ClientProxy, null, null, null, true).ConfigureAwait(false);

            period.Start = from;
            period.End = to;
            // FirstOrDefault leaves Person null if the timeframe's person is not listed, while an
            // unknown item throws.
            period.Person = period.AvailablePeople.FirstOrDefault(p => p.Id == Person.Id);
            period.Item = period.AvailableItems.FirstOrDefault(i => i.Id == itemId) ?? throw new ArgumentOutOfRangeException(nameof(itemId));
            
            // The add raises CollectionChanged, which hooks the period's events and clears
            // conflicts around its range.
            lock(PeriodsLock) _Periods.Add(period);
        }

        public void RemovePeriod(IEditablePeriod period)
        {
            HasChanges = true;

            // The removal raises CollectionChanged, which unhooks the period and records its id
            // for deletion at commit.
            lock (PeriodsLock) _Periods.Remove(period);
        }

        /// <summary>
        /// Makes room for the range from–to against every period except exemptPeriodId. Periods
        /// inside the range are queued for removal rather than taken out of _Periods here.
        /// </summary>
        private async Task ClearConflictsAsync(DateTime from, DateTime to, Guid? exemptPeriodId = null)
        {
            using (await Access.LockAsync().ConfigureAwait(false))
            {
                var fullyIntersecting = _Periods.Where(p => !(p.Start < from || p.End > to) && (exemptPeriodId == null || p.Id != exemptPeriodId)).ToList();

                foreach(var period in fullyIntersecting)
                {
                    PeriodsToRemove.Add(period);
                }

                // A period covering the whole range is split, e.g. existing 09:00–12:00 against
                // 10:00–11:00 keeps 09:00–10:00 and queues a copy for 11:00–12:00.
                var partiallyIntersectingPeriodsInside = _Periods.Where(p => p.Start < from && p.End > to && (exemptPeriodId == null || p.Id != exemptPeriodId)).ToList();

                foreach(var period in partiallyIntersectingPeriodsInside)
                {
                    var copy = await CopyEditablePeriodAsync(period).ConfigureAwait(false);

                    period.End = from;
                    period.Duration = period.End - period.Start;

                    copy.Start = to;
                    copy.Duration = copy.End - copy.Start;

                    PeriodsToAdd.Add(copy);
                }

                // Split periods now end at from, so this query does not pick them up again;
                // periods crossing only from are cut back to end there.
                var overflowingPeriodsFromStart = _Periods.Where(p => p.Start < from && p.End > from && (exemptPeriodId == null || p.Id != exemptPeriodId)).ToList();

                foreach (var period in overflowingPeriodsFromStart)
                {
                    period.End = from;
                    period.Duration = period.End - period.Start;
                }

                // Periods crossing only to now start there, e.g. 10:30–12:00 against 10:00–11:00
                // becomes 11:00–12:00.
                var overflowingPeriodsFromEnd = _Periods.Where(p => p.Start < to && p.End > to && (exemptPeriodId == null || p.Id != exemptPeriodId)).ToList();

                foreach (var period in overflowingPeriodsFromEnd)
                {
                    period.Start = to;
                    period.Duration = period.End - period.Start;
                }
            }
        }

        public async Task CommitChangesAsync()
        {
            // Merge timing splits

            var mergedChanges = new List<ChangeSet>();

            {
                var snapshot = await ClientProxy.ChangeApplicationListener.IndexedSnapshotAsync().ConfigureAwait(false);

                // Merging is optional; without it only the periods' own changes and the recorded
                // deletes are committed.
                if(ClientProxy.AutomaticallyMergeTimingChanges)
                {
                    // Remove adjacent splits for the same item, and update contiguous IDs of "from" splits

                    var firstPeriod = default(IEditablePeriod);

                    lock(PeriodsLock)
                    {
                        firstPeriod = _Periods.OrderBy(p => p.Start).FirstOrDefault();
                    }

                    // If the earliest period starts at or before From, it may continue a stored
                    // period of the same person and item that meets From.
                    if(firstPeriod != null && firstPeriod.Start <= _From)
                    {
                        var id = await ClientProxy.GetAdjoiningPeriodIdAsync(Person.Id, firstPeriod.Item.Id, from: _From, currentChanges: snapshot).ConfigureAwait(false);

                        // The stored period is cloned and extended; the editable one is removed,
                        // which records its id as deleted, e.g. stored 08:00–09:00 with editable
                        // 09:00–10:00 becomes 08:00–10:00.
                        if (id != default(Guid) && id != firstPeriod.Id)
                        {
                            var replacementPeriod = snapshot.Periods[id].Clone();

                            var originalPeriod = default(ItemPersonCorrelation<Period>);

                            lock (PeriodsLock)
                            {
                                _Periods.Remove(firstPeriod);
                            }

                            var reachesTo = firstPeriod.End >= _To;

                            var adjoiningId = default(Guid);

                            if (reachesTo)
                            {
                                adjoiningId = await ClientProxy.GetAdjoiningPeriodIdAsync(Person.Id, firstPeriod.Item.Id, to: _To, currentChanges: snapshot).ConfigureAwait(false);
                            }

                            // If the same period also reaches To and a stored period meets To, all
                            // three join: the far period's End and notes go to the replacement,
                            // and that period is deleted.
                            if (reachesTo && adjoiningId != default(Guid) && adjoiningId != firstPeriod.Id && snapshot.Periods.TryGetValue(adjoiningId, out originalPeriod))
                            {
                                replacementPeriod.CorrelatedEntity.End = originalPeriod.CorrelatedEntity.End;

                                if (!string.IsNullOrWhiteSpace(originalPeriod.CorrelatedEntity.Notes))
                                {
                                    // Notes are joined with a blank line between them; empty or
                                    // blank notes on the far period are left out.
                                    replacementPeriod.CorrelatedEntity.Notes = string.IsNullOrWhiteSpace(replacementPeriod.CorrelatedEntity.Notes) ? originalPeriod.CorrelatedEntity.Notes : replacementPeriod.CorrelatedEntity.Notes + Environment.NewLine + Environment.NewLine + originalPeriod.CorrelatedEntity.Notes;
                                }

                                mergedChanges.Add(new ChangeSet(deletePeriods: new[] { adjoiningId }));

                                if (snapshot.TimingByPersonId.TryGetValue(Person.Id, out var adjoiningTimingPeriodId))
                                {
                                    if (adjoiningTimingPeriodId == adjoiningId)
                                    {
                                        // If the deleted far period was the person's timing
                                        // period, the merged id is passed in the slot the clock-in
                                        // step below also uses.
                                        mergedChanges.Add(new ChangeSet(null, null, null, null, null, null, null, null, null, null, null, null, null, null, new[] { id }, null));
                                    }
                                }
                            }
                            else
                            {
                                replacementPeriod.CorrelatedEntity.End = firstPeriod.End;
                            }

                            mergedChanges.Add(new ChangeSet(
                                createOrUpdatePeriods: new Dictionary<Guid, ItemPersonCorrelation<Period>>
                                {
                                    [id] = replacementPeriod
                                }));
                        }
                    }

                    var lastPeriod = default(IEditablePeriod);

                    lock(PeriodsLock)
                    {
                        lastPeriod = _Periods.OrderByDescending(p => p.End).FirstOrDefault();
                    }

                    // The same join at the To edge: a stored period meeting To takes the
                    // latest-ending editable period's Start, and the editable one is removed.
                    if (lastPeriod != null && lastPeriod.End >= _To)
                    {
                        var id = await ClientProxy.GetAdjoiningPeriodIdAsync(Person.Id, lastPeriod.Item.Id, to: _To, currentChanges: snapshot).ConfigureAwait(false);

                        if (id != default(Guid) && id != lastPeriod.Id)
                        {
                            var replacementPeriod = snapshot.Periods[id].Clone();

                            replacementPeriod.CorrelatedEntity.Start = lastPeriod.Start;

                            lock (PeriodsLock)
                            {
                                _Periods.Remove(lastPeriod);
                            }
                            
                            mergedChanges.Add(new ChangeSet(
                                createOrUpdatePeriods: new Dictionary<Guid, ItemPersonCorrelation<Period>>
                                {
                                    [id] = replacementPeriod
                                }));
                        }
                    }

                    lock(PeriodsLock)
                    {
                        var periods = _Periods.OrderBy(p => p.Start).ToList();

                        // i advances only when no merge happens, so a chain like 09–10, 10–11,
                        // 11–12 of one item becomes a single 09–12 period.
                        for (var i = 1; i < periods.Count;)
                        {
                            var current = periods[i];
                            var previous = periods[i - 1];

                            if (current.Item.Id == previous.Item.Id && current.Start == previous.End)
                            {
                                _Periods.Remove(current);

                                periods.RemoveAt(i);

                                previous.End = current.End;
                            }
                            else
                            {
                                i++;
                            }
                        }

                        // Creates/updates

                        mergedChanges.AddRange(periods.Select(p => p.WrapTarget.GetChanges()));
                    }
                }
                else
                {
                    lock(PeriodsLock)
                    {
                        // Creates/updates

                        mergedChanges.AddRange(_Periods.Select(p => p.WrapTarget.GetChanges()));
                    }
                }

                // Deletes

                mergedChanges.Add(new ChangeSet(
                    deletePeriods: DeletedPeriodIds.Intersect(ClientProxy.PeriodsById.Keys).ToList()));

                var changeSet = ChangeSet.Merge(mergedChanges.ToArray());

                // Clock in if necessary

                var myTimingPeriodId = default(Guid);

                // Clocking is adjusted only when the person's timing period exists and the changes
                // delete it or end it before To.
                if (snapshot.TimingByPersonId.TryGetValue(Person.Id, out myTimingPeriodId) && snapshot.Periods.TryGetValue(myTimingPeriodId, out var myTimingPeriod))
                {
                    var isTimingPeriodDeleted = (changeSet.DeletePeriods?.Contains(myTimingPeriodId)).GetValueOrDefault();

                    if (isTimingPeriodDeleted || (changeSet.CreateOrUpdatePeriods != null && changeSet.CreateOrUpdatePeriods.TryGetValue(myTimingPeriodId, out var timingPeriod) && timingPeriod.CorrelatedEntity.End < To))
                    {
                        // Picks the changed period that ends exactly at To; if there is none, or
                        // no create/update map, the id stays the empty Guid.
                        var affectedTimingPeriodId = changeSet.CreateOrUpdatePeriods?.FirstOrDefault(p => p.Value.CorrelatedEntity.End == To).Key ?? default(Guid);

                        // For the proxy's own person, timing moves to that period when one was
                        // found; otherwise no clock-in is added.
                        if (Person.Id == ClientProxy.PersonId)
                        {
                            if (affectedTimingPeriodId != default(Guid))
                            {
                                changeSet = ChangeSet.Merge(new[] { changeSet, new ChangeSet(null, null, null, null, null, null, null, null, null, null, null, null, null, null, new[] { affectedTimingPeriodId }, null) });
                            }
                        }
                        else if (isTimingPeriodDeleted || affectedTimingPeriodId != myTimingPeriodId)
                        {
                            // For another person, a new zero-length period at To, with the old
                            // timing period's item, person and notes, is created and clocked into.
                            var replacementTimingPeriodId = Guid.NewGuid();

                            changeSet = ChangeSet.Merge(new[] { changeSet, new ChangeSet(
                                null, null, null, null, null, null,
                                new Dictionary<Guid, ItemPersonCorrelation<Period>>
                                {
                                    [replacementTimingPeriodId] = new ItemPersonCorrelation<Period>(myTimingPeriod.ItemId, myTimingPeriod.PersonId, new Period(To, To, myTimingPeriod.CorrelatedEntity.Notes))
                                },
                                null, null, null, null, null, null, null,
                                new[] { replacementTimingPeriodId },
                                null) });
                        }

                        // Clock out if necessary

                        if (!isTimingPeriodDeleted)
                        {
                            // A timing period that was only shortened, not deleted, is also
                            // clocked out.
                            changeSet = ChangeSet.Merge(new[] { changeSet, new ChangeSet(null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, new[] { myTimingPeriodId }) });
                        }
                    }
                }

                // Await resolution of the changeset, which is done on a thread pool thread

                await Task.Run(async () => await ClientProxy.ChangeApplicationListener.ApplyChangesAsync(changeSet, false).ConfigureAwait(false)).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Run under PeriodsLock so no timer callback can change _Periods while it is torn down;
        /// the instance cannot be used again afterwards.
        /// </summary>
        public void Disconnect()
        {
            lock (PeriodsLock)
            {
                PeriodManagement?.Dispose();

                PeriodManagement = null;

                while (_Periods.Count > 0)
                {
                    // Periods are taken out one at a time so each removal raises CollectionChanged
                    // and unhooks that period before it is disposed.
                    var period = _Periods[0];

                    _Periods.RemoveAt(0);

                    period.Dispose();
                }

                _Periods.CollectionChanged -= Periods_CollectionChanged;

                _PeriodsReadOnly = null;

                _Periods = null;
            }
        }
        
        #endregion

        #region IEditableTimeframe implementation

        private IViewPerson _Person;
        public IViewPerson Person => _Person;

        private DateTime _From;
        public DateTime From => _From;

        private DateTime _To;
        public DateTime To => _To;

        private bool _HasChanges;
        /// <summary>
        /// Set to true by any period edit, creation or removal, and back to false only at the end
        /// of Initialize.
        /// </summary>
        public bool HasChanges
        {
            get { return _HasChanges; }
            private set
            {
                _HasChanges = value;
            }
        }

        private SynchronizedObservableCollection<IEditablePeriod> _Periods;

        private ReadOnlyObservableCollection<IEditablePeriod> _PeriodsReadOnly;
        /// <summary>
        /// The read-only view wraps _Periods, so callers see every change but can only alter the
        /// set through CreateNewPeriodAsync and RemovePeriod.
        /// </summary>
        public ReadOnlyObservableCollection<IEditablePeriod> Periods => _PeriodsReadOnly;

        #endregion

        #region IWrapped<EditableTimeframe> implementation

        /// <summary>
        /// The instance is its own unwrapped target, the counterpart of the wrapper the factories
        /// return.
        /// </summary>
        public EditableTimeframe WrapTarget => this;

        #endregion

        #region

        /// <summary>
        /// Builds a window for the given person, or the proxy's own person when personId is null,
        /// and returns it through the proxy's wrapper.
        /// </summary>
        public static IEditableTimeframe Create(
            IClientProxy clientProxy,
            DateTime from,
            DateTime to,
            Guid? personId = null)
        {
            var instance = new EditableTimeframe();

            instance.Initialize(
                clientProxy,
                from,
                to,
                personId);

            return clientProxy.WrapTarget.WrapEditableTimeframe(instance);
        }

        /// <summary>
        /// Builds a window bounded by one stored period, waiting up to about 5 seconds for it to
        /// appear, and returns it through the proxy's wrapper.
        /// </summary>
        public static async Task<IEditableTimeframe> CreateAsync(
            IClientProxy clientProxy,
            Guid periodId)
        {
            var instance = new EditableTimeframe();

            await instance.InitializeAsync(
                clientProxy,
                periodId).ConfigureAwait(false);

            return clientProxy.WrapTarget.WrapEditableTimeframe(instance);
        }

        #endregion
    }
}
