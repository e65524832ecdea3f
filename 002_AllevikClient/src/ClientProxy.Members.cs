/*
 * Holds the proxy's bindable settings and status, the queue through which applied change sets
 * reach the proxy, the view lists and the database settings. The ChangesApplied handler only
 * queues each change set. StartPendingChangesProcessor arms a timer with ProcessPendingChanges as
 * its callback, while ProcessPendingChangesAsync drains the queue directly, taking EntityAccess
 * once per change set. EntityAccessLock records per async flow whether EntityAccess is held, so
 * the LockEntityAccessAsync overloads take it only in the outermost call and
 * WaitForChangesRoundtripAsync can skip a wait that could not end. ViewLock guards the view
 * collections, DatabaseSettingsAccess serializes the settings methods, and most setters raise
 * PropertyChanged after storing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Nito.AsyncEx;
using Allevik.Client.Localization;
using Allevik.Client.Management;
using Allevik.Client.Views;
using Allevik.Client.Views.Entities;
using Allevik.Entities;
using Attribute = Allevik.Entities.Attribute;
using static System.String;

namespace Allevik.Client
{
    /// <summary>
    /// Members kept from ClientProxy.2.cs, ClientProxy.3.cs and ClientProxy.Entities.cs, whose other
    /// bodies are written for other back-ends and stay out of the build.
    /// </summary>
    public sealed partial class ClientProxy
    {
        public TimeSpan? TimingDisplay
        {
            get
            {
                return _TimingDisplay;
            }
            private set
            {
                if (value != null)
                {
                    // The value is rounded toward zero to a whole multiple of the rounding by
                    // integer division of ticks. With one minute rounding, 2 min 35 s gives 2,
                    // times one minute, so 2 min; -2 min 35 s gives -2 min. Values set through
                    // TimingDisplayRounding are at least one second, so the divisor is not zero.
                    // Listeners are told only when the rounded value differs.
                    var value2 = new TimeSpan(value.Value.Ticks / _TimingDisplayRounding.Ticks * _TimingDisplayRounding.Ticks);
                    if (_TimingDisplay != value2)
                    {
                        _TimingDisplay = value2;
                        OnPropertyChanged(nameof(TimingDisplay));
                    }
                }
                else if (_TimingDisplay != null)
                {
                    // A null value clears the display and notifies only if a value was showing.
                    _TimingDisplay = value;
                    OnPropertyChanged(nameof(TimingDisplay));
                }
            }
        }
        /// <summary>
        /// Each read returns a new read-only wrapper over the same inner collection.
        /// </summary>
        public ReadOnlyObservableCollection<IBindableInt32Entity> AvailableTimingDisplayModes => new ReadOnlyObservableCollection<IBindableInt32Entity>(_AvailableTimingDisplayModes);
        public IBindableInt32Entity TimingDisplayMode
        {
            get => _TimingDisplayMode;
            set
            {
                // There is no equality check, so every set calls UpdateTimingAsync and notifies.
                // UpdateTimingAsync is not awaited, so the notification can come before the update
                // finishes.
                _TimingDisplayMode = value;
                UpdateTimingAsync();
                OnPropertyChanged(nameof(TimingDisplayMode));
            }
        }
        private static TimeSpan AdjustTimingDisplayRounding(TimeSpan value)
        {
            var value2 = value;
            // Anything under one second is raised to one second first. The bands use strict
            // comparisons, so exactly one hour falls in the minute band and exactly one minute in
            // the second band. For example, 90 s is over one minute and goes to ApplyGranularity
            // with Minute, while exactly one second is returned unchanged.
            if (value2 < TimeSpan.FromSeconds(1))
            {
                value2 = TimeSpan.FromSeconds(1);
            }
            if (value2 > TimeSpan.FromHours(1))
            {
                value2 = value2.ApplyGranularity(TemporalGranularity.Hour);
            }
            else if (value2 > TimeSpan.FromMinutes(1))
            {
                value2 = value2.ApplyGranularity(TemporalGranularity.Minute);
            }
            else if (value2 > TimeSpan.FromSeconds(1))
            {
                value2 = value2.ApplyGranularity(TemporalGranularity.Second);
            }
            return value2;
        }
        public TimeSpan TimingDisplayRounding
        {
            get => _TimingDisplayRounding;
            set
            {
                // Every value passes through the adjustment before it is stored. This is what
                // keeps the TimingDisplay setter's divisor at one second or more.
                _TimingDisplayRounding = AdjustTimingDisplayRounding(value);
                UpdateTimingAsync();
                OnPropertyChanged(nameof(TimingDisplayRounding));
            }
        }

        public IViewPeriod TimingPeriod
        {
            get => _TimingPeriod;
            private set
            {
                _TimingPeriod = value;
                OnPropertyChanged(nameof(TimingPeriod));
            }
        }
        public IViewItem TimingItem
        {
            get => _TimingItem;
            private set
            {
                _TimingItem = value;
                OnPropertyChanged(nameof(TimingItem));
            }
        }

        public bool CanTakeTimingControl
        {
            get => _CanTakeTimingControl;
            set
            {
                _CanTakeTimingControl = value;
                OnPropertyChanged(nameof(CanTakeTimingControl));
            }
        }

        /// <summary>
        /// This and the status properties after it notify on every set, even when the value does
        /// not change.
        /// </summary>
        public bool IsReconnecting
        {
            get => _IsReconnecting;
            private set
            {
                _IsReconnecting = value;
                OnPropertyChanged(nameof(IsReconnecting));
            }
        }

        public bool IsTransmitting
        {
            get => _IsTransmitting;
            private set
            {
                _IsTransmitting = value;
                OnPropertyChanged(nameof(IsTransmitting));
            }
        }

        public bool IsReceiving
        {
            get => _IsReceiving;
            private set
            {
                _IsReceiving = value;
                OnPropertyChanged(nameof(IsReceiving));
            }
        }

        public bool IsOffline
        {
            get => _IsOffline;
            private set
            {
                _IsOffline = value;
                OnPropertyChanged(nameof(IsOffline));
            }
        }

        public bool IsSessionActive
        {
            get => _IsSessionActive;
            private set
            {
                _IsSessionActive = value;
                OnPropertyChanged(nameof(IsSessionActive));
            }
        }

        public bool ResolveAwayWhenLeftNotTiming
        {
            get => _ResolveAwayWhenLeftNotTiming;
            set
            {
                _ResolveAwayWhenLeftNotTiming = value;
                OnPropertyChanged(nameof(ResolveAwayWhenLeftNotTiming));
            }
        }

        public string BusyStatus
        {
            get => _BusyStatus;
            private set
            {
                _BusyStatus = value;
                OnPropertyChanged(nameof(BusyStatus));
            }
        }

        public double? BusyProgress
        {
            get => _BusyProgress;
            private set
            {
                _BusyProgress = value;
                OnPropertyChanged(nameof(BusyProgress));
            }
        }

        public bool AutomaticallyMergeTimingChanges
        {
            get
            {
                return _AutomaticallyMergeTimingChanges;
            }
            set
            {
                _AutomaticallyMergeTimingChanges = value;
                OnPropertyChanged(nameof(AutomaticallyMergeTimingChanges));
            }
        }

        /// <summary>
        /// An async lock that serializes work on the proxy's entity state. AsyncLock is not
        /// reentrant, so code already holding it must not wait for it again.
        /// </summary>
        internal readonly AsyncLock EntityAccess = new AsyncLock();
        /// <summary>
        /// Holds the releaser while the current async flow holds EntityAccess, and null otherwise.
        /// A value set inside an async method flows into the calls it awaits but not back out to
        /// its caller.
        /// </summary>
        internal AsyncLocal<IDisposable> EntityAccessLock = new AsyncLocal<IDisposable>();

        /// <summary>
        /// Filled by the ChangesApplied handler. ApplyNextPendingChangeSetAsync removes a change
        /// set only after applying it, so on that path a non-empty queue includes the one being
        /// applied.
        /// </summary>
        private readonly ConcurrentQueue<ChangeSet> PendingChanges = new ConcurrentQueue<ChangeSet>();
        /// <summary>
        /// Guards _AllViews and the per-type view lists against being changed while they are
        /// enumerated.
        /// </summary>
        private object ViewLock = new object();
        private HashSet<Guid> CreatedEnumeratedAttributes = new HashSet<Guid>();
        private AsyncLock CreatedEnumeratedAttributesAccess = new AsyncLock();
        /// <summary>
        /// Waited on by both WaitForPendingChangesProcessed methods.
        /// </summary>
        private AsyncManualResetEvent PendingChangesProcessingClear = new AsyncManualResetEvent();
        internal HashSet<Guid> TimedPeriodIds = new HashSet<Guid>();
        internal Dictionary<Guid, IViewAttribute> AttributesById = new Dictionary<Guid, IViewAttribute>();
        internal Dictionary<Guid, IViewEnumerationValue> EnumerationValuesById = new Dictionary<Guid, IViewEnumerationValue>();
        internal Dictionary<Guid, IViewInterest> InterestsById = new Dictionary<Guid, IViewInterest>();
        /// <summary>
        /// Lookups by entity id, one for each kind of view entity.
        /// </summary>
        internal Dictionary<Guid, IViewItem> ItemsById = new Dictionary<Guid, IViewItem>();
        internal Dictionary<Guid, IViewPeriod> PeriodsById = new Dictionary<Guid, IViewPeriod>();
        internal Dictionary<Guid, IViewPerson> PeopleById = new Dictionary<Guid, IViewPerson>();
        /// <summary>
        /// Keyed by the (item, person) pair. PeriodsByItemPerson maps each pair to that pair's
        /// periods by id.
        /// </summary>
        internal Dictionary<(Guid itemId, Guid personId), IViewInterest> InterestsByItemPerson = new Dictionary<(Guid, Guid), IViewInterest>();
        internal Dictionary<(Guid itemId, Guid personId), Dictionary<Guid, IViewPeriod>> PeriodsByItemPerson = new Dictionary<(Guid, Guid), Dictionary<Guid, IViewPeriod>>();
        /// <summary>
        /// The default working days for the gap detector are Monday to Friday. The default working
        /// hours are 9:00 to 17:00, held as offsets from midnight.
        /// </summary>
        internal IEnumerable<DayOfWeek> GapDetectorIncludeDaysOfWeek =
            Utilities.CreateEnumerable
            (
                DayOfWeek.Monday,
                DayOfWeek.Tuesday,
                DayOfWeek.Wednesday,
                DayOfWeek.Thursday,
                DayOfWeek.Friday
            );
        internal IEnumerable<(TimeSpan from, TimeSpan to)> GapDetectorIncludeTimesOfDay =
            Utilities.CreateEnumerable
            (
                (TimeSpan.FromHours(9), TimeSpan.FromHours(17))
            );

        private bool _CanTakeTimingControl = true;
        /// <summary>
        /// Starts at construction time in UTC, passed through ApplyGranularity with Second.
        /// </summary>
        private DateTime UserLastReturned = DateTime.UtcNow.ApplyGranularity(TemporalGranularity.Second);
        private bool _UserIsAway = true;
        private TimingDisplayMode TimingBasisDisplayMode = Client.TimingDisplayMode.CurrentPeriod;
        /// <summary>
        /// A single lock shared by the sync and async settings methods, so a blocking call and an
        /// async call exclude each other.
        /// </summary>
        private readonly AsyncLock DatabaseSettingsAccess = new AsyncLock();

        private ClientProxy() : base()
        {
        }

        /// <summary>
        /// May run once per proxy: a second call, or a call after ShutdownThreads, throws. The timer
        /// is made disarmed and armed for one immediate run only once the field holds it, since
        /// each pass re-arms it through the field.
        /// </summary>
        public void StartPendingChangesProcessor()
        {
            if (PendingChangesProcessor != null)
            {
                throw new Exception(Text.ClientProxyStartPendingChangesProcessorAlreadyStartedException);
            }
            if (IsShuttingDown)
            {
                throw new Exception(Text.ClientProxyStartPendingChangesProcessorAfterShutdownException);
            }
            PendingChangesProcessor = Entanglement.TimerIntConstructor
            (
                ProcessPendingChanges,
                null,
                Timeout.Infinite,
                Timeout.Infinite
            );
            PendingChangesProcessor.Change(0, Timeout.Infinite);
        }

        public void ShutdownThreads()
        {
            // IsShuttingDown is set first, which makes StartPendingChangesProcessor refuse
            // afterwards and ends the loop in WaitForPendingChangesProcessedAsync. A second call
            // does nothing. The timer fields are nulled so the null-conditional calls elsewhere
            // skip them.
            if (!IsShuttingDown)
            {
                IsShuttingDown = true;
                PendingChangesProcessor?.Dispose();
                PendingChangesProcessor = null;
                RealTimeTimer?.Dispose();
                RealTimeTimer = null;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(PropertyChangedEventArgs e) =>
            PropertyChanged?.Invoke(this, e);
        /// <summary>
        /// CallerMemberName lets the parameterless calls in setters such as BreakTimeThreshold
        /// report their own property's name.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));

        private Task ChangeApplicationListener_ChangesAppliedAsync(object sender, ChangesAppliedEventArgs e)
        {
            // Only queues the change set and completes at once, so the listener is not held while
            // the change set is applied. Applying happens when the queue is drained.
            PendingChanges.Enqueue(e.ChangeSet);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The view collections are enumerated under ViewLock because view creation, deletion and
        /// MoveView change them under the same lock, and enumerating a collection while it changes
        /// would throw. The views are refreshed outside it: a refresh waits for the owner thread,
        /// which may be waiting for ViewLock to delete a view. A view deleted meanwhile is
        /// trashed, so its refresh finds nothing to show.
        /// </summary>
        private void NotifyChangeSetApplied()
        {
            DefaultAttributeView?.WrapTarget.ChangeSetApplied();
            DefaultItemView?.WrapTarget.ChangeSetApplied();

            var refreshes = new List<Action>();
            lock (ViewLock)
            {
                foreach (var view in _AttributeViews)
                {
                    refreshes.Add(view.WrapTarget.ChangeSetApplied);
                }
                foreach (var view in _EnumerationValueViews)
                {
                    refreshes.Add(view.WrapTarget.ChangeSetApplied);
                }
                foreach (var view in _InterestViews)
                {
                    refreshes.Add(view.WrapTarget.ChangeSetApplied);
                }
                foreach (var view in _ItemViews)
                {
                    refreshes.Add(view.WrapTarget.ChangeSetApplied);
                }
                foreach (var view in _PeriodViews)
                {
                    refreshes.Add(view.WrapTarget.ChangeSetApplied);
                }
                foreach (var view in _PersonViews)
                {
                    refreshes.Add(view.WrapTarget.ChangeSetApplied);
                }
            }
            foreach (var refresh in refreshes)
            {
                refresh();
            }
        }

        public TimeSpan RealTimeTimerFrequency
        {
            get
            {
                return _RealTimeTimerFrequency;
            }
            set
            {
                // Setting the current value returns before the range check. A change re-arms
                // RealTimeTimer to fire once at once, or does nothing if there is no timer, and no
                // PropertyChanged is raised.
                if (_RealTimeTimerFrequency != value)
                {
                    if (value < TimeSpan.FromSeconds(1))
                    {
                        throw new ArgumentOutOfRangeException();
                    }
                    _RealTimeTimerFrequency = value;
                    RealTimeTimer?.Change(0, Timeout.Infinite);
                }
            }
        }

        public bool AwayOnIdle
        {
            get
            {
                return _AwayOnIdle;
            }
            set
            {
                _AwayOnIdle = value;
                OnPropertyChanged(nameof(AwayOnIdle));
            }
        }

        public TimeSpan AwayOnIdleDuration
        {
            get
            {
                return _AwayOnIdleDuration;
            }
            set
            {
                _AwayOnIdleDuration = value;
                OnPropertyChanged(nameof(AwayOnIdleDuration));
            }
        }

        public bool UserIsAway => _UserIsAway;

        public event EventHandler<SelectViewEventArgs> SelectView;
        private void OnSelectView(SelectViewEventArgs e) =>
            SelectView?.Invoke(this, e);

        public event EventHandler<BackgroundExceptionEventArgs> UnhandledBackgroundOperationException;
        private void OnUnhandledBackgroundOperationException(BackgroundExceptionEventArgs e) =>
            UnhandledBackgroundOperationException?.Invoke(this, e);

        public event EventHandler<EventArgs> UserLeft;
        private void OnUserLeft(EventArgs e) =>
            UserLeft?.Invoke(this, e);

        public event EventHandler<UserReturnedEventArgs> UserReturned;
        private void OnUserReturned(UserReturnedEventArgs e) =>
            UserReturned?.Invoke(this, e);

        public event EventHandler<TimingEventArgs> TimingStarted;

        public event EventHandler<TimingEventArgs> TimingStopped;

        public void MoveView(int currentIndex, int newIndex)
        {
            lock (ViewLock)
            {
                // newIndex counts positions after the removal. For [A, B, C], MoveView(0, 2)
                // removes A to leave [B, C], then inserts A at 2, giving [B, C, A].
                var view = _AllViews[currentIndex];
                _AllViews.RemoveAt(currentIndex);
                _AllViews.Insert(newIndex, view);
            }
        }

        /// <summary>
        /// The view is trashed before it leaves both collections. All of this happens under
        /// ViewLock, so NotifyChangeSetApplied never enumerates a half removed view list.
        /// </summary>
        public void DeleteAttributeView(IView<IViewAttribute> view)
        {
            lock (ViewLock)
            {
                view.WrapTarget.Trash();
                _AttributeViews.Remove(view);
                _AllViews.Remove(view);
            }
        }

        public void DeleteEnumerationValueView(IView<IViewEnumerationValue> view)
        {
            lock (ViewLock)
            {
                // Same steps and lock as DeleteAttributeView, applied to the enumeration value
                // views.
                view.WrapTarget.Trash();
                _EnumerationValueViews.Remove(view);
                _AllViews.Remove(view);
            }
        }

        public void DeleteInterestView(IView<IViewInterest> view)
        {
            lock (ViewLock)
            {
                view.WrapTarget.Trash();
                _InterestViews.Remove(view);
                _AllViews.Remove(view);
            }
        }
        public void DeleteItemView(IView<IViewItem> view)
        {
            lock (ViewLock)
            {
                // The view is trashed first. All three view lists are changed under ViewLock.
                view.WrapTarget.Trash();
                _ItemViews.Remove(view);
                _AllViews.Remove(view);
            }
        }

        public void DeletePeriodView(IView<IViewPeriod> view)
        {
            lock (ViewLock)
            {
                view.WrapTarget.Trash();
                _PeriodViews.Remove(view);
                _AllViews.Remove(view);
            }
        }
        
        public void DeletePersonView(IView<IViewPerson> view)
        {
            lock (ViewLock)
            {
                view.WrapTarget.Trash();
                _PersonViews.Remove(view);
                _AllViews.Remove(view);
            }
        }

        public TimeSpan? BreakTimeThreshold
        {
            get { return _BreakTimeThreshold; }
            set
            {
                // Only a different value resets IsBreakTimeTriggered and notifies. Setting the
                // same value leaves the triggered state as it was.
                if (_BreakTimeThreshold != value)
                {
                    _BreakTimeThreshold = value;
                    IsBreakTimeTriggered = false;
                    OnPropertyChanged();
                }
            }
        }
        public event EventHandler BreakTimeTriggered;

        public TimeSpan? WorkaholicDeterrentDomain
        {
            get { return _WorkaholicDeterrentDomain; }
            set
            {
                // Changing either the domain or the threshold resets the same
                // IsWorkaholicDeterrentTriggered flag.
                if (_WorkaholicDeterrentDomain != value)
                {
                    _WorkaholicDeterrentDomain = value;
                    IsWorkaholicDeterrentTriggered = false;
                    OnPropertyChanged();
                }
            }
        }

        public TimeSpan? WorkaholicDeterrentThreshold
        {
            get { return _WorkaholicDeterrentThreshold; }
            set
            {
                if (_WorkaholicDeterrentThreshold != value)
                {
                    _WorkaholicDeterrentThreshold = value;
                    IsWorkaholicDeterrentTriggered = false;
                    OnPropertyChanged();
                }
            }
        }
        public event EventHandler WorkaholicDeterrentTriggered;

        public TimeSpan MinimumTimedPeriodDuration
        {
            get { return minimumTimedPeriodDuration; }
            set
            {
                minimumTimedPeriodDuration = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Returns after there are no pending changes that have not yet been generated into a transaction, and none of
        /// the transactions being generated and put in flights have not yet been published.
        /// </summary>
        private async Task WaitForChangesRoundtripAsync()
        {
            // A flow holding EntityAccess is the processing pass itself (which notices idleness
            // and goes away through here) or keeps the next pass from taking the lock, so waiting
            // for a pass would never end.
            if (EntityAccessLock.Value == null)
                await WaitForPendingChangesProcessedAsync();

            try
            {
                // Only TaskCanceledException is swallowed; any other failure of the team round
                // trip reaches the caller.
                await WaitForTeamChangesRoundtripAsync();
            }
            catch (TaskCanceledException)
            {
                // Our client closed before the server could publish changes to it. Ignore the exception.
            }
        }

        /// <summary>
        /// Indexes PeopleById directly, so it throws KeyNotFoundException until the current person
        /// has been loaded.
        /// </summary>
        public string PersonName => PeopleById[PersonId].Name;

        public ReadOnlyObservableCollection<IViewItem> AllItems
        {
            get { return _AllItems; }
            private set { _AllItems = value; OnPropertyChanged(); } 
        }

        public ClientProxy WrapTarget => this;

        internal void NotifyOfNewMonitoredVisibleEntities()
        {
            lock (ViewLock)
            {
                // Unlike NotifyChangeSetApplied, each view is called while ViewLock is held.
                foreach (IViewBase view in AllViews)
                    view.WrapBaseTarget.NotifyOfNewMonitoredVisibleEntities();
            }
        }

        public bool IsAdmin
        {
            get { return _IsAdmin; }
            private set { _IsAdmin = value; OnPropertyChanged(); }
        }

        public Guid[] ManagedPersonIds
        {
            get { return _ManagedPersonIds; }
            private set { _ManagedPersonIds = value; OnPropertyChanged(); }
        }

        public bool IsTeam
        {
            // Derived from UserMode and raises no notification of its own.
            get { return UserMode == UserMode.Multiple; }
        }

        /// <summary>
        /// Eleven entries. Each key is one day past a span, counting a year as 365 days, a month as
        /// 30 and a week as 7. For example, 1 * 365 + 1 = 366 is paired with Text.Years formatted
        /// with 1. Each label is built from a localized format string.
        /// </summary>
        private static readonly Dictionary<int, string> ViewTunerMaxCalendarDaysSinceEndTargets = new Dictionary<int, string>
        {
            {4 * 365 + 1, Format(Text.Years, 4)}, {3 * 365 + 1, Format(Text.Years, 3)},
            {2 * 365 + 1, Format(Text.Years, 2)}, {1 * 365 + 1, Format(Text.Years, 1)}, {6 * 30 + 1, Format(Text.Months, 6)},
            {3 * 30 + 1, Format(Text.Months, 3)}, {2 * 30 + 1, Format(Text.Months, 2)}, {1 * 30 + 1, Format(Text.Months, 1)},
            {3 * 7 + 1, Format(Text.Weeks, 3)}, {2 * 7 + 1, Format(Text.Weeks, 2)}, {1 * 7 + 1, Format(Text.Weeks, 1)}
        };

        public IEnumerable<KeyValuePair<string, string>> GetDatabaseSettings()
        {
            using (DatabaseSettingsAccess.Lock())
            {
                // ToList copies the settings while the lock is held, so the caller enumerates a
                // snapshot that later changes cannot affect. Lock blocks the calling thread until
                // the lock is free.
                return DatabaseSettings.ToList();
            }
        }

        public async Task<IEnumerable<KeyValuePair<string, string>>> GetDatabaseSettingsAsync()
        {
            using (await DatabaseSettingsAccess.LockAsync())
                return DatabaseSettings.ToList();
        }

        /// <summary>
        /// If the database setting to be deleted was transient, then its transient value will disappear.
        /// </summary>
        /// <param name="name">The setting to be deleted</param>
        /// <returns>true if the entry was deleted; false otherwise</returns>
        public bool DeleteDatabaseSetting(string name)
        {
            using (DatabaseSettingsAccess.Lock())
            {
                return DatabaseSettings.Remove(name);
            }
        }

        public async Task<bool> DeleteDatabaseSettingAsync(string name)
        {
            using (await DatabaseSettingsAccess.LockAsync())
                return DatabaseSettings.Remove(name);
        }

        public string GetDatabaseSetting(string name)
        {
            using (DatabaseSettingsAccess.Lock())
            {
                // A missing name gives null rather than throwing.
                return DatabaseSettings.TryGetValue(name, out var value) ? value : null;
            }
        }

        public async Task<string> GetDatabaseSettingAsync(string name)
        {
            using (await DatabaseSettingsAccess.LockAsync())
                return DatabaseSettings.TryGetValue(name, out string value) ? value : null;
        }

        public void SetDatabaseSetting(string name, string value)
        {
            using (DatabaseSettingsAccess.Lock())
            {
                // The check and the add run under one hold of the lock, so no other settings call
                // can add the same name in between.
                if (DatabaseSettings.ContainsKey(name))
                    DatabaseSettings[name] = value;
                else
                    DatabaseSettings.Add(name, value);
            }
        }

        public async Task SetDatabaseSettingAsync(string name, string value)
        {
            using ((await DatabaseSettingsAccess.LockAsync()))
            {
                if (DatabaseSettings.ContainsKey(name))
                    DatabaseSettings[name] = value;
                else
                    DatabaseSettings.Add(name, value);
            }
        }
        
        public int? PeriodQuickViewThrottle
        {
            get
            {
                return _PeriodQuickViewThrottle;
            }
            set
            {
                // Null makes GetMaxCalendarDaysSinceEnd return null whatever the views' filters
                // are.
                _PeriodQuickViewThrottle = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Returns the largest calendar-days-since-end limit set by the period views, or null if quick view throttling is
        /// off, there are no period views, or any period view sets no such limit.
        /// </summary>
        private int? GetMaxCalendarDaysSinceEnd()
        {
            if (PeriodQuickViewThrottle == null || PeriodViews.Count == 0)
                return null;

            List<int> results = new List<int>();

            foreach (IView<IViewPeriod> periodView in PeriodViews)
            {
                // Only CalendarDaysSinceEnd filters using LessThanOrEqualTo count, and their
                // parameters are cast to int. For example, views limited to 30 and 90 days give
                // 90, but adding a third view with no such filter gives null.
                IEnumerable<int> filterResults = periodView.PredicateDefinition?.Filters?.Where(f => f.Property.Name == "CalendarDaysSinceEnd" && f.FilterOperation == FilterOperation.LessThanOrEqualTo).Select(f => (int)f.FilterParameter);

                IEnumerable<int> possibleResult = filterResults ?? Enumerable.Empty<int>();

                if (!possibleResult.Any())
                    return null;

                results.AddRange(possibleResult);
            }
            
            // Each view adds at least one value and there is at least one view, so results is
            // never empty here and Max cannot throw.
            return results.Max();
        }
        

        public void WaitForPendingChangesProcessed()
        {
            // Blocks the calling thread until the event is set, without the queue check the async
            // variant makes.
            PendingChangesProcessingClear.Wait();
        }

        public async Task WaitForPendingChangesProcessedAsync()
        {
            // A change set leaves the queue only once applied, so an empty queue has nothing left
            // to wait for. A pass that found the queue empty before the latest change set was
            // queued pulses too, so the wait goes on until a pass leaves the queue empty.
            while (!PendingChanges.IsEmpty && !IsShuttingDown)
                await PendingChangesProcessingClear.WaitAsync().ConfigureAwait(false);
        }
        internal async Task LockEntityAccessAsync( Action action )
        {
            // True only in the outermost call on this async flow, which then takes EntityAccess. A
            // nested call, for instance from inside an action running under the lock, sees the
            // releaser and runs directly instead of waiting on a lock its own flow holds.
            bool hasLock = EntityAccessLock.Value == null;

            try
            {
                if ( hasLock )
                {
                    EntityAccessLock.Value = await EntityAccess.LockAsync().ConfigureAwait( false );
                }

                action();
            }
            finally
            {
                // Only the call that took the lock releases it and clears the slot, so a nested
                // call's return leaves the outer hold in place.
                if ( hasLock )
                {
                    EntityAccessLock.Value?.Dispose();
                    EntityAccessLock.Value = null;
                }
            }
        }

        internal async Task LockEntityAccessAsync( Func<Task> action )
        {
            bool hasLock = EntityAccessLock.Value == null;

            try
            {
                if ( hasLock )
                {
                    EntityAccessLock.Value = await EntityAccess.LockAsync().ConfigureAwait( false );
                }

                // The lock is held until the awaited action completes, not just until it first
                // yields.
                await action().ConfigureAwait( false );
            }
            finally
            {
                if ( hasLock )
                {
                    EntityAccessLock.Value?.Dispose();
                    EntityAccessLock.Value = null;
                }
            }
        }

        internal async Task<T> LockEntityAccessAsync<T>( Func<Task<T>> action )
        {
            bool hasLock = EntityAccessLock.Value == null;

            try
            {
                if ( hasLock )
                {
                    EntityAccessLock.Value = await EntityAccess.LockAsync().ConfigureAwait( false );
                }

                // The action's result is returned after the finally block has released the lock.
                return await action().ConfigureAwait( false );
            }
            finally
            {
                if ( hasLock )
                {
                    EntityAccessLock.Value?.Dispose();
                    EntityAccessLock.Value = null;
                }
            }
        }

        /// <summary>
        /// Drains the queue under EntityAccess, so it returns once every change set queued so far
        /// is applied.
        /// </summary>
        public async Task ProcessPendingChangesAsync()
        {
            // The lock is taken afresh for each change set, so other work needing EntityAccess can
            // run between them. A change set queued during the loop is drained too. An exception
            // from applying ends the loop, although that change set has already been dequeued.
            while (!PendingChanges.IsEmpty)
                await LockEntityAccessAsync(ApplyNextPendingChangeSetAsync).ConfigureAwait(false);
        }

        /// <summary>
        /// Peeks, applies, then dequeues, so the queue stays non-empty until the change set is
        /// handled; a failing change set is still dequeued.
        /// </summary>
        private async Task ApplyNextPendingChangeSetAsync()
        {
            // If the queue is already empty when peeked, nothing is applied and nothing is
            // dequeued.
            if (PendingChanges.TryPeek(out var changeSet))
            {
                try
                {
                    await ApplyPendingChangeSetAsync(changeSet).ConfigureAwait(false);
                }
                finally
                {
                    PendingChanges.TryDequeue(out _);
                }
            }
        }

        /// <summary>
        /// The id of the person's period on the item that ends at from, or starts at to;
        /// Guid.Empty if there is none.
        /// </summary>
        internal async Task<Guid> GetAdjoiningPeriodIdAsync(Guid personId, Guid itemId, DateTime? from = null, DateTime? to = null, IndexedFrame frame = null, IndexedFrame currentChanges = null)
        {
            // The frame argument comes first, then currentChanges, and only when both are null is
            // a new indexed snapshot taken.
            frame = frame ?? currentChanges ?? await ChangeApplicationListener.IndexedSnapshotAsync().ConfigureAwait(false);
            // A person with no periods gives Guid.Empty, and so does a match that finds nothing,
            // through FirstOrDefault on Guid. With both from and to null, any of the person's
            // periods on the item matches. For example, from = 10:00 matches the period on that
            // item ending at 10:00.
            return !frame.PeriodIdsByPersonId.TryGetValue(personId, out var periodIds) ? Guid.Empty : periodIds.FirstOrDefault(id =>
                frame.Periods[id].ItemId == itemId && (from == null || frame.Periods[id].CorrelatedEntity.End == from) && (to == null || frame.Periods[id].CorrelatedEntity.Start == to));
        }

        /// <summary>
        /// In a team database a person sees an item through an interest, so each item the change
        /// set creates gets one for this person, unless the change set already gives one.
        /// </summary>
        internal Task<ChangeSet> GuaranteeVisibilityOfCreatedItemsAsync(ChangeSet changeSet)
        {
            // An item counts as created when ItemsById does not hold it yet. The != true test also
            // lets a change set with no interests at all count its items as lacking one.
            var createdItemIds = changeSet.CreateOrUpdateItems?.Keys.Where(id => !ItemsById.ContainsKey(id) && changeSet.CreateOrUpdateInterests?.Values.Any(i => i.ItemId == id && i.PersonId == PersonId) != true).ToArray();
            // Outside Multiple mode, or with no such items, the change set is returned unchanged.
            if (UserMode != UserMode.Multiple || createdItemIds == null || createdItemIds.Length == 0)
                return Task.FromResult(changeSet);
            // Each interest gets a new random id and an empty Interest linking the item to
            // PersonId, merged into the original change set.
            return Task.FromResult(ChangeSet.Merge(changeSet, new ChangeSet(createOrUpdateInterests: createdItemIds.ToDictionary(id => Guid.NewGuid(), id => new ItemPersonCorrelation<Interest>(id, PersonId, new Interest())))));
        }

        /// <summary>
        /// Clears the person's away time and offers the time away as CurrentActionableReturnFromAway,
        /// with the period that going away ended, if its end is near the away time. Without such a
        /// period the time is offered only when ResolveAwayWhenLeftNotTiming is set.
        /// </summary>
        public async Task SetUserActiveAsync()
        {
            var person = (await ChangeApplicationListener.SnapshotAsync().ConfigureAwait(false)).People[PersonId];
            if (person.WentAway == null)
                return;
            var wentAway = person.WentAway.Value;
            // Chosen before the person is updated: this person's period with the latest End in
            // PeriodsById, or null if there is none.
            var periodLastTimed = PeriodsById.Values.Where(p => p.PersonId == PersonId).OrderByDescending(p => p.End).FirstOrDefault();
            // The snapshot's person object is changed and sent back whole as a change set.
            person.WentAway = null;
            await ApplyChangeSetAsync(new ChangeSet(createOrUpdatePeople: new Dictionary<Guid, Person> { { PersonId, person } })).ConfigureAwait(false);
            var leftTiming = IsPeriodEndNearAwayTime(periodLastTimed, wentAway);
            // Any earlier offer is dismissed whether or not a new one is made.
            CurrentActionableReturnFromAway?.WrapTarget.Dismiss();
            // The period is passed only when it ended near the away time. Otherwise the offer
            // carries null.
            if (leftTiming || _ResolveAwayWhenLeftNotTiming)
                CurrentActionableReturnFromAway = WrapActionableReturnFromAway(new ActionableReturnFromAway(this, wentAway, DateTime.UtcNow.ApplyGranularity(TemporalGranularity.Second), leftTiming ? periodLastTimed : null));
        }

        /// <summary>
        /// The clock shift is handed straight to AdjustTimingStartTimeAsync.
        /// </summary>
        public Task ClockChangedAsync(TimeSpan byAmount) => AdjustTimingStartTimeAsync(byAmount);

        private IBindableInt32Entity CreateBindableInt32(Client.TimingDisplayMode mode) =>
            WrapBindableInt32Entity(new BindableInt32Entity((int)mode, Text.ResourceManager.GetString("TimingDisplayMode" + mode)));

        private void UpdateViewColumnNewModel(IViewBase view, Attribute attribute, object[] indexers, PropertyInfo property, ViewPropertyAttribute viewPropertyAttribute) =>
            FilterPropertyAttributeToViewColumn(view, attribute, indexers, viewPropertyAttribute, property);

        private (Dictionary<Guid, Guid> enumeratedAttributeValues, Dictionary<Guid, string> textAttributeValues) EnumerateViewColumnObjectValuesForItem(Guid itemId) =>
            GetItemAttributeValues(ProcessingFrame, new Dictionary<Guid, Dictionary<Guid, Guid>>(), new Dictionary<Guid, Dictionary<Guid, string>>(), itemId);
    }
}
