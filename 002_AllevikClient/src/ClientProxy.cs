/*
 * Holds the instance state of the partial ClientProxy class: timers, per-entity collections with
 * their live monitors, frame-processing data, public read-only view lists backed by private
 * synchronized collections, wrapper factory delegates, timing display settings, operational flags
 * and cached lookups. The six entity kinds (attribute, enumeration value, interest, item, period,
 * person) recur in parallel sets of fields, so adding a kind means adding a matching member to
 * each set. Most members are uninitialized references or private-set properties, so each stays
 * null or default until some method of the class assigns it. The one behaviour here is the
 * RealTimeDifferenceGranularityHorizon setter, which stores its value and then raises
 * PropertyChanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Nito.AsyncEx;
using Newtonsoft.Json;
using Allevik.Client.Legacy;
using Allevik.Client.Management;
using Allevik.Client.Reports;
using Allevik.Client.Views.Entities;
using Allevik.Client.Views;
using Allevik.Entities;
using Allevik.Transport;

namespace Allevik.Client
{
    public sealed partial class ClientProxy : IClientProxy, IWrapped<ClientProxy>, INotifyPropertyChanged
	{
		#region Timers

		/// <summary>
		/// Stopwatch used to trigger the transmission of real time temporal updates to the server
		/// </summary>
	    private DateTime LastTemporalUpdate = DateTime.UtcNow; // not static; favor continuity across logins

        /// <summary>
        /// Track User Idle time for making sure we don't enter into REAL-TIME if user is idle.
        /// </summary>
        private TimeSpan LastUserIdleTime = TimeSpan.Zero;

	    /// <summary>
		/// Timer that fires in ClientMode.REAL_TIME[/BACKGROUND] to trigger ClientMode.NORMAL
		/// </summary>
        private ITimer RealTimeTimer;

	    /// <summary>
		/// Timer that processes pending changes from the server
		/// </summary>
        private ITimer PendingChangesProcessor;

	    #endregion

		#region Tracked View Deltas
		
		/// <summary>
		/// Created with the object, so this set starts empty rather than null. Being a HashSet,
		/// adding an interest that is already present changes nothing, and equality follows
		/// IViewInterest's own Equals and GetHashCode.
		/// </summary>
		private HashSet<IViewInterest> RealTimeDifferenceGranularInterests = new HashSet<IViewInterest>();
		/// <summary>
		/// The period counterpart of the interest set above, with the same rules: created empty
		/// with the object, and a duplicate period added again leaves the set unchanged.
		/// </summary>
		private HashSet<IViewPeriod> RealTimeDifferenceGranularPeriods = new HashSet<IViewPeriod>();

		#endregion

		#region Monitored Views

        /// <summary>
        /// First of six synchronized collections, one per entity kind. None is assigned here, so
        /// each is null until the class fills it in. Each one shares its element type with the
        /// monitor of the same kind declared below.
        /// </summary>
        internal SynchronizedObservableCollection<IViewAttribute> Attributes;
        /// <summary>
        /// Enumeration value entities. Null until assigned, like the other five collections in this
        /// group.
        /// </summary>
        internal SynchronizedObservableCollection<IViewEnumerationValue> EnumerationValues;
        /// <summary>
        /// Interest entities. Null until assigned.
        /// </summary>
        internal SynchronizedObservableCollection<IViewInterest> Interests;
        /// <summary>
        /// Item entities. Null until assigned.
        /// </summary>
        internal SynchronizedObservableCollection<IViewItem> Items;
        /// <summary>
        /// Period entities. Null until assigned.
        /// </summary>
        internal SynchronizedObservableCollection<IViewPeriod> Periods;
        /// <summary>
        /// Person entities. Note the plural naming (People rather than Persons), which the matching
        /// monitor below repeats.
        /// </summary>
        internal SynchronizedObservableCollection<IViewPerson> People;

        /// <summary>
        /// A LiveCollectionMonitor for each entity kind, typed to match the collection above. It is
        /// declared separately and left unassigned, so it is null until constructed, and code that
        /// reads it before then gets a null.
        /// </summary>
        internal LiveCollectionMonitor<IViewAttribute> AttributesMonitor;
        /// <summary>
        /// Monitor for enumeration values, typed to match the EnumerationValues collection.
        /// </summary>
        internal LiveCollectionMonitor<IViewEnumerationValue> EnumerationValuesMonitor;
        /// <summary>
        /// Monitor for interests, typed to match the Interests collection.
        /// </summary>
        internal LiveCollectionMonitor<IViewInterest> InterestsMonitor;
        /// <summary>
        /// Monitor for items, typed to match the Items collection.
        /// </summary>
        internal LiveCollectionMonitor<IViewItem> ItemsMonitor;
        /// <summary>
        /// Monitor for periods, typed to match the Periods collection.
        /// </summary>
        internal LiveCollectionMonitor<IViewPeriod> PeriodsMonitor;
        /// <summary>
        /// Monitor for people, typed to match the People collection.
        /// </summary>
        internal LiveCollectionMonitor<IViewPerson> PeopleMonitor;

	    #endregion

		#region Frame Processing Data

	    /// <summary>
	    /// The indexed frame currently being processed. It is held in a field so that other members
	    /// of the class can reach it during processing. Internal visibility lets types in the same
	    /// assembly read it too. It is separate from the private currentFrame declared below.
	    /// </summary>
	    internal IndexedFrame ProcessingFrame;
	    /// <summary>
	    /// A timestamp that goes with ProcessingFrame. It has no initializer, so until set it holds
	    /// default(DateTime), which is DateTime.MinValue.
	    /// </summary>
	    internal DateTime ProcessingTime;
	    /// <summary>
	    /// Maps a Guid to the view items associated with it. The value is an IEnumerable, so a
	    /// lookup may yield a lazily evaluated sequence; it has no initializer and is null until
	    /// built.
	    /// </summary>
	    internal Dictionary<Guid, IEnumerable<IViewItem>> ProcessingEnumerationValueViewItemLookUp;
	    /// <summary>
	    /// The snapshot LoadAndRunAsync loads the views from.
	    /// </summary>
	    private IndexedFrame currentFrame;

		#endregion

	    #region Views

		/// <summary>
		/// Private, mutable backing store for AllViews. Changes are made through this field, while
		/// consumers only see the read-only wrapper.
		/// </summary>
		private SynchronizedObservableCollection<IViewBase> _AllViews;
        /// <summary>
        /// Public read-only wrapper over the backing collection, with a private setter.
        /// ReadOnlyObservableCollection passes on the change notifications of the collection it
        /// wraps, so bindings see updates made through _AllViews.
        /// </summary>
        public ReadOnlyObservableCollection<IViewBase> AllViews { get; private set; }

        /// <summary>
        /// The same backing and read-only pair as AllViews, typed to attribute views; the same
        /// pattern repeats for each of the five entity kinds that follow.
        /// </summary>
        private SynchronizedObservableCollection<IView<IViewAttribute>> _AttributeViews;
        public ReadOnlyObservableCollection<IView<IViewAttribute>> AttributeViews { get; private set; }

        /// <summary>
        /// Backing and read-only pair for enumeration value views.
        /// </summary>
        private SynchronizedObservableCollection<IView<IViewEnumerationValue>> _EnumerationValueViews;
        public ReadOnlyObservableCollection<IView<IViewEnumerationValue>> EnumerationValueViews { get; private set; }

        /// <summary>
        /// Backing and read-only pair for interest views.
        /// </summary>
        private SynchronizedObservableCollection<IView<IViewInterest>> _InterestViews;
        public ReadOnlyObservableCollection<IView<IViewInterest>> InterestViews { get; private set; }

        /// <summary>
        /// Backing and read-only pair for item views.
        /// </summary>
        private SynchronizedObservableCollection<IView<IViewItem>> _ItemViews;
        public ReadOnlyObservableCollection<IView<IViewItem>> ItemViews { get; private set; }

        /// <summary>
        /// Backing and read-only pair for period views.
        /// </summary>
        private SynchronizedObservableCollection<IView<IViewPeriod>> _PeriodViews;
        public ReadOnlyObservableCollection<IView<IViewPeriod>> PeriodViews { get; private set; }

        /// <summary>
        /// Backing and read-only pair for person views.
        /// </summary>
        private SynchronizedObservableCollection<IView<IViewPerson>> _PersonViews;
        public ReadOnlyObservableCollection<IView<IViewPerson>> PersonViews { get; private set; }
        /// <summary>
        /// Like the two LiveEnumerable properties after it, this has a private setter and no
        /// initializer, so it is null until the class assigns it.
        /// </summary>
        public LiveEnumerable<IViewBase> AllUnmonitoredViews { get; private set; }

        public LiveEnumerable<IViewBase> AllTriggeredMonitoredViews { get; private set; }

        public LiveEnumerable<IViewBase> AllUntriggeredMonitoredViews { get; private set; }

        /// <summary>
        /// The default attribute and item views have internal setters rather than private ones, so
        /// other types in the assembly may assign them. Both are null until set.
        /// </summary>
        public IView<IViewAttribute> DefaultAttributeView { get; internal set; }
        public IView<IViewItem> DefaultItemView { get; internal set; }

        #endregion

        #region Client State

        /// <summary>
        /// Also has an internal setter, so code outside this class in the same assembly can set it.
        /// It is Guid.Empty until then.
        /// </summary>
        public Guid DatabaseId { get; internal set; }

        /// <summary>
        /// Guid.Empty until the class assigns it, since the setter is private.
        /// </summary>
        public Guid PersonId { get; private set; }
        /// <summary>
        /// Has a private setter and no initializer, so it is null until the class assigns it.
        /// </summary>
        public ChangeApplicationListener ChangeApplicationListener { get; private set; }
        public UserMode UserMode { get; private set; }
        /// <summary>
        /// The SynchronizationContext captured for this proxy. It has a private setter and is null
        /// until assigned.
        /// </summary>
        internal SynchronizationContext Owner { get; private set; }

        /// <summary>
        /// Backing field for the property below. Writing to this field directly skips the
        /// PropertyChanged notification, so assignments should go through the property.
        /// </summary>
        private TimeSpan _RealTimeDifferenceGranularityHorizon;
        public TimeSpan RealTimeDifferenceGranularityHorizon
        {
            // Returns the stored value with no computation.
            get { return _RealTimeDifferenceGranularityHorizon; }
            set
            {
                // The value is stored before the event is raised, so a handler that reads the
                // property sees the new value. There is no equality check, so assigning the same
                // value again still raises the event.
                _RealTimeDifferenceGranularityHorizon = value;
                // nameof keeps the event's property name in step with a rename of the property.
                OnPropertyChanged(nameof(RealTimeDifferenceGranularityHorizon));
            }
        }

        #endregion

        #region Wrappers

        /// <summary>
        /// Each Wrap delegate turns a concrete object into the interface of the same name. All of
        /// them have private setters and stay null until assigned, so calling one before it is set
        /// throws a NullReferenceException.
        /// </summary>
        internal Func<ActionableReturnFromAway, IActionableReturnFromAway> WrapActionableReturnFromAway { get; private set; }
        internal Func<ApiAccessGrantsManager, IApiAccessGrantsManager> WrapApiAccessGrantsManager { get; private set; }
        internal Func<BindableFilterOperation, IBindableFilterOperation> WrapBindableFilterOperation { get; private set; }
        internal Func<BindableFilterProperty, IBindableFilterProperty> WrapBindableFilterProperty { get; private set; }
        internal Func<BindableGap, IBindableGap> WrapBindableGap { get; private set; }
        internal Func<BindableGapDetector, IBindableGapDetector> WrapBindableGapDetector { get; private set; }
        internal Func<BindableGraphConfiguration, IBindableGraphConfiguration> WrapBindableGraphConfiguration { get; private set; }
        /// <summary>
        /// Generic types get one delegate per closed type argument, here five for
        /// BindableGraphDataPoint, because a Func field cannot stay open-generic. Supporting a new
        /// entity kind means adding another delegate in each such group.
        /// </summary>
        internal Func<BindableGraphDataPoint<IViewEnumerationValue>, IBindableGraphDataPoint<IViewEnumerationValue>> WrapBindableGraphDataPointOfViewEnumerationValue { get; private set; }
        internal Func<BindableGraphDataPoint<IViewInterest>, IBindableGraphDataPoint<IViewInterest>> WrapBindableGraphDataPointOfViewInterest { get; private set; }
        internal Func<BindableGraphDataPoint<IViewItem>, IBindableGraphDataPoint<IViewItem>> WrapBindableGraphDataPointOfViewItem { get; private set; }
        internal Func<BindableGraphDataPoint<IViewPeriod>, IBindableGraphDataPoint<IViewPeriod>> WrapBindableGraphDataPointOfViewPeriod { get; private set; }
        internal Func<BindableGraphDataPoint<IViewPerson>, IBindableGraphDataPoint<IViewPerson>> WrapBindableGraphDataPointOfViewPerson { get; private set; }
        internal Func<BindableGraph<IViewEnumerationValue>, IBindableGraph<IViewEnumerationValue>> WrapBindableGraphOfViewEnumerationValue { get; private set; }
        internal Func<BindableGraph<IViewInterest>, IBindableGraph<IViewInterest>> WrapBindableGraphOfViewInterest { get; private set; }
        internal Func<BindableGraph<IViewItem>, IBindableGraph<IViewItem>> WrapBindableGraphOfViewItem { get; private set; }
        internal Func<BindableGraph<IViewPeriod>, IBindableGraph<IViewPeriod>> WrapBindableGraphOfViewPeriod { get; private set; }
        internal Func<BindableGraph<IViewPerson>, IBindableGraph<IViewPerson>> WrapBindableGraphOfViewPerson { get; private set; }
        internal Func<BindableGraphSeries<IViewEnumerationValue>, IBindableGraphSeries<IViewEnumerationValue>> WrapBindableGraphSeriesOfViewEnumerationValue { get; private set; }
        internal Func<BindableGraphSeries<IViewInterest>, IBindableGraphSeries<IViewInterest>> WrapBindableGraphSeriesOfViewInterest { get; private set; }
        internal Func<BindableGraphSeries<IViewItem>, IBindableGraphSeries<IViewItem>> WrapBindableGraphSeriesOfViewItem { get; private set; }
        internal Func<BindableGraphSeries<IViewPeriod>, IBindableGraphSeries<IViewPeriod>> WrapBindableGraphSeriesOfViewPeriod { get; private set; }
        internal Func<BindableGraphSeries<IViewPerson>, IBindableGraphSeries<IViewPerson>> WrapBindableGraphSeriesOfViewPerson { get; private set; }
        internal Func<BindableGuidEntity, IBindableGuidEntity> WrapBindableGuidEntity { get; private set; }
        internal Func<BindableInt32Entity, IBindableInt32Entity> WrapBindableInt32Entity { get; private set; }
        internal Func<BindableInt64Entity, IBindableInt64Entity> WrapBindableInt64Entity { get; private set; }
        internal Func<BindableReferenceEntity, IBindableReferenceEntity> WrapBindableReferenceEntity { get; private set; }
        internal Func<EditableAttribute, IEditableAttribute> WrapEditableAttribute { get; private set; }
        internal Func<EditableAttributeValue, IEditableAttributeValue> WrapEditableAttributeValue { get; private set; }
        internal Func<EditableAttributeValueFilter, IEditableAttributeValueFilter> WrapEditableAttributeValueFilter { get; private set; }
        internal Func<EditableEnumerationValue, IEditableEnumerationValue> WrapEditableEnumerationValue { get; private set; }
        /// <summary>
        /// Only attribute and item versions are declared for EditableEntityMatch, unlike the groups
        /// of five or six around it.
        /// </summary>
        internal Func<EditableEntityMatch<IViewAttribute>, IEditableEntityMatch<IViewAttribute>> WrapEditableEntityMatchOfViewAttribute { get; private set; }
        internal Func<EditableEntityMatch<IViewItem>, IEditableEntityMatch<IViewItem>> WrapEditableEntityMatchOfViewItem { get; private set; }
        internal Func<EditableFilter<IViewAttribute>, IEditableFilter<IViewAttribute>> WrapEditableFilterOfViewAttribute { get; private set; }
        internal Func<EditableFilter<IViewEnumerationValue>, IEditableFilter<IViewEnumerationValue>> WrapEditableFilterOfViewEnumerationValue { get; private set; }
        internal Func<EditableFilter<IViewInterest>, IEditableFilter<IViewInterest>> WrapEditableFilterOfViewInterest { get; private set; }
        internal Func<EditableFilter<IViewItem>, IEditableFilter<IViewItem>> WrapEditableFilterOfViewItem { get; private set; }
        internal Func<EditableFilter<IViewPeriod>, IEditableFilter<IViewPeriod>> WrapEditableFilterOfViewPeriod { get; private set; }
        internal Func<EditableFilter<IViewPerson>, IEditableFilter<IViewPerson>> WrapEditableFilterOfViewPerson { get; private set; }
        internal Func<EditableInterests, IEditableInterests> WrapEditableInterests { get; private set; }
        internal Func<EditableItems, IEditableItems> WrapEditableItems { get; private set; }
        internal Func<EditableNewPersonIntegrator, IEditableNewPersonIntegrator> WrapEditableNewPersonIntegrator { get; private set; }
        internal Func<EditablePeriod, IEditablePeriod> WrapEditablePeriod { get; private set; }
        internal Func<EditablePerson, IEditablePerson> WrapEditablePerson { get; private set; }
        internal Func<EditablePersonSecurity, IEditablePersonSecurity> WrapEditablePersonSecurity { get; private set; }
        internal Func<EditablePredicateDefinition<IViewAttribute>, IEditablePredicateDefinition<IViewAttribute>> WrapEditablePredicateDefinitionOfViewAttribute { get; private set; }
        internal Func<EditablePredicateDefinition<IViewEnumerationValue>, IEditablePredicateDefinition<IViewEnumerationValue>> WrapEditablePredicateDefinitionOfViewEnumerationValue { get; private set; }
        internal Func<EditablePredicateDefinition<IViewInterest>, IEditablePredicateDefinition<IViewInterest>> WrapEditablePredicateDefinitionOfViewInterest { get; private set; }
        internal Func<EditablePredicateDefinition<IViewItem>, IEditablePredicateDefinition<IViewItem>> WrapEditablePredicateDefinitionOfViewItem { get; private set; }
        internal Func<EditablePredicateDefinition<IViewPeriod>, IEditablePredicateDefinition<IViewPeriod>> WrapEditablePredicateDefinitionOfViewPeriod { get; private set; }
        internal Func<EditablePredicateDefinition<IViewPerson>, IEditablePredicateDefinition<IViewPerson>> WrapEditablePredicateDefinitionOfViewPerson { get; private set; }
        internal Func<EditableQuickEntrySpecificationResolution<IViewAttribute>, IEditableQuickEntrySpecificationResolution<IViewAttribute>> WrapEditableQuickEntrySpecificationResolutionOfViewAttribute { get; private set; }
        internal Func<EditableQuickEntrySpecificationResolution<IViewEnumerationValue>, IEditableQuickEntrySpecificationResolution<IViewEnumerationValue>> WrapEditableQuickEntrySpecificationResolutionOfViewEnumerationValue { get; private set; }
        internal Func<EditableQuickEntrySpecificationResolution<IViewInterest>, IEditableQuickEntrySpecificationResolution<IViewInterest>> WrapEditableQuickEntrySpecificationResolutionOfViewInterest { get; private set; }
        internal Func<EditableQuickEntrySpecificationResolution<IViewItem>, IEditableQuickEntrySpecificationResolution<IViewItem>> WrapEditableQuickEntrySpecificationResolutionOfViewItem { get; private set; }
        internal Func<EditableQuickEntrySpecificationResolution<IViewPeriod>, IEditableQuickEntrySpecificationResolution<IViewPeriod>> WrapEditableQuickEntrySpecificationResolutionOfViewPeriod { get; private set; }
        internal Func<EditableQuickEntrySpecificationResolution<IViewPerson>, IEditableQuickEntrySpecificationResolution<IViewPerson>> WrapEditableQuickEntrySpecificationResolutionOfViewPerson { get; private set; }
        internal Func<EditableTeamSecurity, IEditableTeamSecurity> WrapEditableTeamSecurity { get; private set; }
        internal Func<EditableTimeframe, IEditableTimeframe> WrapEditableTimeframe { get; private set; }
        internal Func<EditableView<IViewAttribute>, IEditableView<IViewAttribute>> WrapEditableViewOfViewAttribute { get; private set; }
        internal Func<EditableView<IViewEnumerationValue>, IEditableView<IViewEnumerationValue>> WrapEditableViewOfViewEnumerationValue { get; private set; }
        internal Func<EditableView<IViewInterest>, IEditableView<IViewInterest>> WrapEditableViewOfViewInterest { get; private set; }
        internal Func<EditableView<IViewItem>, IEditableView<IViewItem>> WrapEditableViewOfViewItem { get; private set; }
        internal Func<EditableView<IViewPeriod>, IEditableView<IViewPeriod>> WrapEditableViewOfViewPeriod { get; private set; }
        internal Func<EditableView<IViewPerson>, IEditableView<IViewPerson>> WrapEditableViewOfViewPerson { get; private set; }
        internal Func<GorgoConverter, IGorgoConverter> WrapGorgoConverter { get; private set; }
        internal Func<LightBindableGraphDataPoint, ILightBindableGraphDataPoint> WrapLightBindableGraphDataPoint { get; private set; }
        internal Func<LightBindableGraph<IViewEnumerationValue>, ILightBindableGraph<IViewEnumerationValue>> WrapLightBindableGraphOfViewEnumerationValue { get; private set; }
        internal Func<LightBindableGraph<IViewInterest>, ILightBindableGraph<IViewInterest>> WrapLightBindableGraphOfViewInterest { get; private set; }
        internal Func<LightBindableGraph<IViewItem>, ILightBindableGraph<IViewItem>> WrapLightBindableGraphOfViewItem { get; private set; }
        internal Func<LightBindableGraph<IViewPeriod>, ILightBindableGraph<IViewPeriod>> WrapLightBindableGraphOfViewPeriod { get; private set; }
        internal Func<LightBindableGraph<IViewPerson>, ILightBindableGraph<IViewPerson>> WrapLightBindableGraphOfViewPerson { get; private set; }
        internal Func<LightBindableGraphSeries, ILightBindableGraphSeries> WrapLightBindableGraphSeries { get; private set; }
        internal Func<PairedClientsManager, IPairedClientsManager> WrapPairedClientsManager { get; private set; }
        internal Func<QuickViewOperation, IQuickViewOperation> WrapQuickViewOperation { get; private set; }
        /// <summary>
        /// The wrappers for the entity view types themselves: attribute, enumeration value,
        /// interest, item, period and person, plus ViewColumn.
        /// </summary>
        internal Func<ViewAttribute, IViewAttribute> WrapViewAttribute { get; private set; }
        internal Func<ViewColumn, IViewColumn> WrapViewColumn { get; private set; }
        internal Func<ViewEnumerationValue, IViewEnumerationValue> WrapViewEnumerationValue { get; private set; }
        internal Func<ViewInterest, IViewInterest> WrapViewInterest { get; private set; }
        internal Func<ViewItem, IViewItem> WrapViewItem { get; private set; }
        /// <summary>
        /// Wrappers for View of each entity kind, one per type argument, matching the six typed
        /// view lists above.
        /// </summary>
        internal Func<View<IViewAttribute>, IView<IViewAttribute>> WrapViewOfViewAttribute { get; private set; }
        internal Func<View<IViewEnumerationValue>, IView<IViewEnumerationValue>> WrapViewOfViewEnumerationValue { get; private set; }
        internal Func<View<IViewInterest>, IView<IViewInterest>> WrapViewOfViewInterest { get; private set; }
        internal Func<View<IViewItem>, IView<IViewItem>> WrapViewOfViewItem { get; private set; }
        internal Func<View<IViewPeriod>, IView<IViewPeriod>> WrapViewOfViewPeriod { get; private set; }
        internal Func<View<IViewPerson>, IView<IViewPerson>> WrapViewOfViewPerson { get; private set; }
        internal Func<ViewPeriod, IViewPeriod> WrapViewPeriod { get; private set; }
        internal Func<ViewPerson, IViewPerson> WrapViewPerson { get; private set; }

        #endregion

        #region Timing Display

        /// <summary>
        /// Nullable, so null stands apart from any real time value.
        /// </summary>
        internal DateTime? LastAwayResolution { get; set; }
        /// <summary>
        /// Internal setter, null until assigned.
        /// </summary>
        public IActionableReturnFromAway CurrentActionableReturnFromAway { get; internal set; }

        /// <summary>
        /// Starts as null.
        /// </summary>
        private TimeSpan? _TimingDisplay = null;

        /// <summary>
        /// Unassigned here, so null until assigned.
        /// </summary>
        private SynchronizedObservableCollection<IBindableInt32Entity> _AvailableTimingDisplayModes;

        /// <summary>
        /// Starts as null, meaning no mode object is chosen yet.
        /// </summary>
        private IBindableInt32Entity _TimingDisplayMode = null;

        /// <summary>
        /// Starts at TimeSpan.Zero.
        /// </summary>
        private TimeSpan _TimingDisplayRounding = TimeSpan.Zero;

        /// <summary>
        /// Both the timing period and the timing item are null until set.
        /// </summary>
        private IViewPeriod _TimingPeriod;

        private IViewItem _TimingItem;

        /// <summary>
        /// Graph configuration lists exist for five entity kinds, with no attribute entry. All are
        /// unassigned here and so null until built.
        /// </summary>
        internal SynchronizedObservableCollection<IBindableGraphConfiguration> EnumerationValueBindableGraphConfigurations;

        internal SynchronizedObservableCollection<IBindableGraphConfiguration> InterestBindableGraphConfigurations;

        internal SynchronizedObservableCollection<IBindableGraphConfiguration> ItemBindableGraphConfigurations;

        internal SynchronizedObservableCollection<IBindableGraphConfiguration> PeriodBindableGraphConfigurations;

        internal SynchronizedObservableCollection<IBindableGraphConfiguration> PersonBindableGraphConfigurations;

        #endregion

        #region Operational State

        /// <summary>
        /// Private setter, so only the class itself can raise this flag; it is false by default.
        /// </summary>
        public bool IsShuttingDown { get; private set; }

        /// <summary>
        /// These operational flags are plain bools with no initializer, so each starts false.
        /// </summary>
        private bool _IsReconnecting;
        /// <summary>
        /// An internal auto-property; types in the same assembly can toggle it.
        /// </summary>
        internal bool SuppressViewMonitoringEvents { get; set; }

        internal bool AreEntityPropertyChangeEventsEnabled { get; set; }

        private bool _IsTransmitting;

        private bool _IsReceiving;

        private bool _IsOffline;

        private bool _IsSessionActive;
        private bool _ResolveAwayWhenLeftNotTiming;

        /// <summary>
        /// Null until assigned, since strings default to null.
        /// </summary>
        private string _BusyStatus;
        
        /// <summary>
        /// Null until assigned; a nullable double lets null stand apart from any number, zero
        /// included.
        /// </summary>
        private double? _BusyProgress;

        #endregion

        #region REAL-TIME Client Mode Settings and State

        /// <summary>
        /// The real-time settings start at false and TimeSpan.Zero, because none of them has an
        /// initializer.
        /// </summary>
        private bool _AutomaticallyMergeTimingChanges;

        private TimeSpan _RealTimeTimerFrequency;

        private bool _AwayOnIdle;
        private TimeSpan _AwayOnIdleDuration;

        /// <summary>
        /// Obtains the time the user kept pressing no activity keys in their keyboard.
        /// We need this because the Away timeout detection does not take into account
        /// those no activity keystrokes and we need to compensate the time.
        /// </summary>
        internal Func<TimeSpan> GetUserIdleTime { get; private set; }

        #endregion

        #region Date For Timing

        /// <summary>
        /// These three fields start as null and are assigned together by the class's logic. Code
        /// that reads TimingBasisPeriods or TimingBasisPeriodsDuration should allow for null.
        /// </summary>
        private DateTime? TimingBasisDate = null;
        private LiveEnumerable<IViewPeriod> TimingBasisPeriods = null;
        /// <summary>
        /// A live aggregate of long values, null until assigned.
        /// </summary>
        private LiveAggregateValue<long> TimingBasisPeriodsDuration = null;

        #endregion

        #region Break Time & Workaholic Config
        /// <summary>
        /// A compile-time constant of 50000. As a const, its value is copied into every use when
        /// compiled.
        /// </summary>
        private const int ViewTunerMaxBoundPeriods = 50000;

        /// <summary>
        /// Null when unset, which a nullable TimeSpan keeps apart from TimeSpan.Zero.
        /// </summary>
        private TimeSpan? _BreakTimeThreshold;
        /// <summary>
        /// Plain bool, false until set.
        /// </summary>
        private bool IsBreakTimeTriggered;

        /// <summary>
        /// Both workaholic TimeSpans are nullable, so each can be unset on its own, apart from the
        /// other.
        /// </summary>
        private TimeSpan? _WorkaholicDeterrentDomain;
        private TimeSpan? _WorkaholicDeterrentThreshold;
        private bool IsWorkaholicDeterrentTriggered;
		#endregion

		#region State Lookups

		/// <summary>
		/// Initialized to one second, TimeSpan.FromSeconds(1), when the object is created.
		/// </summary>
		private TimeSpan minimumTimedPeriodDuration = TimeSpan.FromSeconds(1);
        
        // Optimization for very commonly used computed constraint
        private ReadOnlyObservableCollection<IViewItem> _AllItems;

        /// <summary>
        /// False until set.
        /// </summary>
        private bool _IsAdmin;
        /// <summary>
        /// An array that is null until assigned. Code should allow for both null and an empty
        /// array.
        /// </summary>
        private Guid[] _ManagedPersonIds;

        #endregion

        #region Database Preferences

        /// <summary>
        /// String-to-string settings, null until a dictionary is assigned. Reading it with the
        /// indexer before then throws, and the indexer also throws for a missing key.
        /// </summary>
        private Dictionary<string, string> DatabaseSettings;

        #endregion

        #region UI Toggles

        /// <summary>
        /// Null until set, which is kept apart from zero.
        /// </summary>
        private int? _PeriodQuickViewThrottle;
        #endregion
    }
}
