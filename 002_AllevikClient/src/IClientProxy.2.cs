/*
 * Contract for the client's central bindable object. It creates, deletes and reorders typed views
 * over attributes, enumeration values, interests, items, periods and persons, and edits those
 * entities by id. It also starts and stops timing and reads and writes named database settings.
 * Connection, transfer, busy and timing state, user presence and tunable durations are properties,
 * with PropertyChanged for bindings. Events report timing, presence, view selection, break and
 * deterrent triggers, and background exceptions.
 */
using Allevik.Transport;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using Allevik.Client.Views;
using Allevik.Client.Views.Entities;
using Allevik.Client.Management;

namespace Allevik.Client
{
    public interface IClientProxy : IWrapped<ClientProxy>, INotifyPropertyChanged
    {
        Task<bool> ChangeTimingAsync(Guid itemId);
        Task ClockChangedAsync(TimeSpan byAmount);
        /// <summary>
        /// Each create call takes base settings and an optional predicate typed to the same entity
        /// interface as the returned view; omitting the predicate passes null.
        /// </summary>
        Task<IView<IViewAttribute>> CreateAttributeViewAsync(ViewBaseSettings baseSettings, PredicateDefinition<IViewAttribute> predicateDefinition = null);
        Task<IView<IViewEnumerationValue>> CreateEnumerationValueViewAsync(ViewBaseSettings baseSettings, PredicateDefinition<IViewEnumerationValue> predicateDefinition = null);
        Task<IView<IViewInterest>> CreateInterestViewAsync(ViewBaseSettings baseSettings, PredicateDefinition<IViewInterest> predicateDefinition = null);
        Task<IView<IViewItem>> CreateItemViewAsync(ViewBaseSettings baseSettings, PredicateDefinition<IViewItem> predicateDefinition = null);
        Task<IView<IViewPeriod>> CreatePeriodViewAsync(ViewBaseSettings baseSettings, PredicateDefinition<IViewPeriod> predicateDefinition = null);
        Task<IView<IViewPerson>> CreatePersonViewAsync(ViewBaseSettings baseSettings, PredicateDefinition<IViewPerson> predicateDefinition = null);

        /// <summary>
        /// View deletion is synchronous and takes the view object itself rather than an id.
        /// </summary>
        void DeleteAttributeView(IView<IViewAttribute> view);
        /// <summary>
        /// Database settings are string name and value pairs, and each operation has a synchronous
        /// and a Task-returning form; deletion reports a bool.
        /// </summary>
        bool DeleteDatabaseSetting(string name);
        Task<bool> DeleteDatabaseSettingAsync(string name);
        /// <summary>
        /// Every id array is optional and defaults to null, so a caller can pass only the entity
        /// kinds it needs, for example just itemIds as a named argument.
        /// </summary>
        Task DeleteEntitiesAsync(Guid[] attributeIds = null, Guid[] enumerationValueIds = null, Guid[] interestIds = null, Guid[] itemIds = null, Guid[] periodIds = null, Guid[] personIds = null);
        void DeleteEnumerationValueView(IView<IViewEnumerationValue> view);
        void DeleteInterestView(IView<IViewInterest> view);
        void DeleteItemView(IView<IViewItem> view);
        void DeletePeriodView(IView<IViewPeriod> view);
        void DeletePersonView(IView<IViewPerson> view);
        Task<IReadOnlyList<Guid>> DuplicateAttributesAsync(Guid[] attributeIds);
        Task<IReadOnlyList<Guid>> DuplicateEnumerationValuesAsync(Guid[] enumerationValueIds);
        Task<IReadOnlyList<Guid>> DuplicateInterestsAsync(Guid[] interestIds);
        Task<IReadOnlyList<Guid>> DuplicateItemsAsync(Guid[] itemIds);
        Task<IReadOnlyList<Guid>> DuplicatePeriodsAsync(Guid[] periodIds);
        /// <summary>
        /// The result is a Task whose own result is another Task: awaiting once yields the inner
        /// task, which must be awaited again to observe its completion or its exceptions.
        /// </summary>
        Task<Task> DisconnectAsync(bool cleanUp = true);
        string GetDatabaseSetting(string name);
        Task<string> GetDatabaseSettingAsync(string name);
        IEnumerable<KeyValuePair<string, string>> GetDatabaseSettings();
        Task<IEnumerable<KeyValuePair<string, string>>> GetDatabaseSettingsAsync();
        /// <summary>
        /// The params arrays here and in the complete and incomplete calls below accept one id,
        /// several ids, or an existing array.
        /// </summary>
        Task MergePeriodsAsync(params Guid[] periodIds);
        Task MovePeriodsToItemAsync(IEnumerable<Guid> periodIds, Guid itemId);
        /// <summary>
        /// Both arguments are positions in the view ordering, not view ids.
        /// </summary>
        void MoveView(int currentIndex, int newIndex);
        Task ProcessPendingChangesAsync();
        Task RebuildHashesAsync();
        void SetDatabaseSetting(string name, string value);
        Task SetDatabaseSettingAsync(string name, string value);
        Task SetInterestsCompleteAtLatestPeriodEndAsync(params Guid[] interestIds);
        Task SetInterestsCompleteAtNowAsync(params Guid[] interestIds);
        Task SetInterestsIncompleteAsync(params Guid[] interestIds);
        Task SetItemsCompleteAtLatestPeriodEndAsync(params Guid[] itemIds);
        Task SetItemsCompleteAtNowAsync(params Guid[] itemIds);
        Task SetItemsIncompleteAsync(params Guid[] itemIds);
        Task SetOwnPasswordAsync(String oldPassword, String newPassword, String confirmPassword);
        Task SetUserActiveAsync();
        Task SetUserIdleAsync(DateTime? wentAway = null);
        void ShutdownThreads();
        void StartPendingChangesProcessor();
        Task StartRealTimeTimerAsync();
        /// <summary>
        /// Two overloads: one by item id, with an optional start time override, returns a Guid; one
        /// by item name returns a plain Task.
        /// </summary>
        Task<Guid> StartTimingAsync(Guid itemId, DateTime? overrideStartTime = null);
        Task StartTimingAsync(string itemName);
        Task StopTimingAsync();
        Task ToggleAttributeEnumerationAsync(Guid attributeId);

        /// <summary>
        /// The synchronous form is a void call, while the Async form returns a Task to await.
        /// </summary>
        void WaitForPendingChangesProcessed();
        Task WaitForPendingChangesProcessedAsync();

        ChangeApplicationListener ChangeApplicationListener { get; }
        Guid DatabaseId { get; }
        IView<IViewAttribute> DefaultAttributeView { get; }
        IView<IViewItem> DefaultItemView { get; }
        /// <summary>
        /// AllItems and AllViews are read-only observable collections for binding; the three
        /// LiveEnumerable properties group views by monitored and triggered state.
        /// </summary>
        ReadOnlyObservableCollection<IViewItem> AllItems { get; }
        LiveEnumerable<IViewBase> AllTriggeredMonitoredViews { get; }
        LiveEnumerable<IViewBase> AllUnmonitoredViews { get; }
        LiveEnumerable<IViewBase> AllUntriggeredMonitoredViews { get; }
        ReadOnlyObservableCollection<IViewBase> AllViews { get; }
        ReadOnlyObservableCollection<IView<IViewAttribute>> AttributeViews { get; }
        ReadOnlyObservableCollection<IView<IViewEnumerationValue>> EnumerationValueViews { get; }
        bool IsAdmin { get; }
        bool IsOffline { get; }
        bool IsReconnecting { get; }
        bool IsReceiving { get; }
        bool IsShuttingDown { get; }
        bool IsTransmitting { get; }
        bool IsSessionActive { get; }
        bool IsTeam { get; }
        ReadOnlyObservableCollection<IView<IViewInterest>> InterestViews { get; }
        ReadOnlyObservableCollection<IView<IViewItem>> ItemViews { get; }
        Guid[] ManagedPersonIds { get; }
        ReadOnlyObservableCollection<IView<IViewPeriod>> PeriodViews { get; }
        Guid PersonId { get; }
        String PersonName { get; }
        ReadOnlyObservableCollection<IView<IViewPerson>> PersonViews { get; }
        IActionableReturnFromAway CurrentActionableReturnFromAway { get; }
        TimeSpan? TimingDisplay { get; }
        /// <summary>
        /// Typed as the bindable Int32 entity, the same element type as
        /// AvailableTimingDisplayModes, so a bound selector can assign one of those items directly.
        /// </summary>
        IBindableInt32Entity TimingDisplayMode { get; set; }
        IViewItem TimingItem { get; }
        IViewPeriod TimingPeriod { get; }
        UserMode UserMode { get; }

        ReadOnlyObservableCollection<IBindableInt32Entity> AvailableTimingDisplayModes { get; }
        bool AutomaticallyMergeTimingChanges { get; set; }
        TimeSpan AwayOnIdleDuration { get; set; }
        /// <summary>
        /// BreakTimeThreshold and the two WorkaholicDeterrent settings are nullable and accept
        /// null, unlike the plain TimeSpan settings.
        /// </summary>
        TimeSpan? BreakTimeThreshold { get; set; }
        string BusyStatus { get; }
        double? BusyProgress { get; }
        bool CanTakeTimingControl { get; set; }
        int? PeriodQuickViewThrottle { get; set; }
        bool ResolveAwayWhenLeftNotTiming { get; set; }
        TimeSpan RealTimeDifferenceGranularityHorizon { get; set; }
        TimeSpan RealTimeTimerFrequency { get; set; }
        TimeSpan MinimumTimedPeriodDuration { get; set; }
        TimeSpan TimingDisplayRounding { get; set; }
        bool UserIsAway { get; }
        TimeSpan? WorkaholicDeterrentDomain { get; set; }
        TimeSpan? WorkaholicDeterrentThreshold { get; set; }

        /// <summary>
        /// BreakTimeTriggered and WorkaholicDeterrentTriggered carry no event data; the other
        /// events pass typed argument objects.
        /// </summary>
        event EventHandler BreakTimeTriggered;
        event EventHandler<SelectViewEventArgs> SelectView;
        event EventHandler<TimingEventArgs> TimingStarted;
        event EventHandler<TimingEventArgs> TimingStopped;
        event EventHandler<BackgroundExceptionEventArgs> UnhandledBackgroundOperationException;
        event EventHandler<EventArgs> UserLeft;
        event EventHandler<UserReturnedEventArgs> UserReturned;
        event EventHandler WorkaholicDeterrentTriggered;
    }
}
