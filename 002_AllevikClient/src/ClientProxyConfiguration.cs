using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Allevik.Client.Management;
using Allevik.Client.Reports;
using Allevik.Client.Legacy;
using Allevik.Client.Views;
using Allevik.Client.Views.Entities;

namespace Allevik.Client
{
    /// <summary>
    /// <para>
    /// Contains all user-specified configuration settings that control the timing client.
    /// </para>
    /// </summary>
    public class ClientProxyConfiguration
    {
        /// <summary>
        /// <para>
        /// Initializes a new instance of this type.
        /// </para>
        /// </summary>
        public ClientProxyConfiguration() : this(null)
        {
        }

        public ClientProxyConfiguration(SynchronizationContext owner)
        {
            #region policy

            // The constructor gives every delegate property a non-null default, so a host that
            // changes nothing gets a client with no decoration and no idle detection. Members not
            // assigned here keep their type defaults: AwayOnIdleDuration is TimeSpan.Zero,
            // PersonId is Guid.Empty, UserMode is the enum's zero value, and BackgroundSaved,
            // BreakTimeThreshold, DatabaseSettings, TeamAgentTransactorTransportType,
            // WorkaholicDeterrentDomain and WorkaholicDeterrentThreshold are null.
            AutomaticallyMergeTimingChanges = DefaultAutomaticallyMergeTimingChanges;
            // Away on idle is on by default, but with the default GetUserIdleTime below the
            // reported idle time is always zero. A host must therefore replace GetUserIdleTime
            // before idleness can be seen.
            AwayOnIdle = DefaultAwayOnIdle;
            // The default returns the transactor it was given as an already completed task. No
            // extra values are attached, and awaiting it never yields.
            ConnectExtensionTransactorsAsync = DefaultConnectExtensionTransactorsAsync;
            // This must be set before any idle-based behaviour can trigger, because the default
            // always reports TimeSpan.Zero.
            GetUserIdleTime = DefaultGetUserIdleTime;
            // The default is one minute, taken from the shared static field rather than written
            // here.
            MinimumTimedPeriodDuration = DefaultMinimumTimedPeriodDuration;
            // The context is stored exactly as passed, and it is not checked for null. It is the
            // only value this constructor takes from its caller.
            Owner = owner;
            // Null is the default, so no throttle value is set. The property is a nullable int
            // with no unit in its type. Any replacement must use whatever unit its consumers
            // expect.
            PeriodQuickViewThrottle = DefaultPeriodQuickViewThrottle;
            // Seven days, written inline rather than through a Default field as most policy values
            // are. Changing it here affects only new instances.
            RealTimeDifferenceGranularityHorizon = TimeSpan.FromDays(7.0);
            // One tick per second. Per its documentation, this is used only when TimingDisplayMode
            // is RealTimeCurrentItemTotal, which the default TimingDisplayMode is not.
            RealTimeTimerFrequency = TimeSpan.FromSeconds(1.0);
            // Written inline as true, with no matching Default field. Per its documentation, true
            // means recover from the background save rather than fault when the away state
            // disagrees.
            RecoverAwayStateFromBackgroundSave = true;
            ResolveAwayWhenLeftNotTiming = DefaultResolveAwayWhenLeftNotTiming;
            // The default is CurrentItemTotal, so RealTimeTimerFrequency and TimingDisplayRounding
            // have no effect until a host switches to RealTimeCurrentItemTotal.
            TimingDisplayMode = TimingDisplayMode.CurrentItemTotal;
            // One second, matching RealTimeTimerFrequency. With both at one second, each real-time
            // publish covers one whole rounding step.
            TimingDisplayRounding = TimeSpan.FromSeconds(1.0);

            #endregion

            #region cloaking

            // Every Wrap default below is an identity function, so the component is used
            // undecorated. A replacement must return an object that implements the interface type,
            // and it may return its argument unchanged.
            WrapActionableReturnFromAway = DefaultWrapActionableReturnFromAway;
            WrapApiAccessGrantsManager = DefaultWrapApiAccessGrantsManager;
            WrapBindableFilterOperation = DefaultWrapBindableFilterOperation;
            WrapBindableFilterProperty = DefaultWrapBindableFilterProperty;
            WrapBindableGap = DefaultWrapBindableGap;
            WrapBindableGapDetector = DefaultWrapBindableGapDetector;
            WrapBindableGraphConfiguration = DefaultWrapBindableGraphConfiguration;
            WrapBindableGraphDataPointOfViewEnumerationValue = DefaultWrapBindableGraphDataPointOfViewEnumerationValue;
            WrapBindableGraphDataPointOfViewInterest = DefaultWrapBindableGraphDataPointOfViewInterest;
            WrapBindableGraphDataPointOfViewItem = DefaultWrapBindableGraphDataPointOfViewItem;
            WrapBindableGraphDataPointOfViewPeriod = DefaultWrapBindableGraphDataPointOfViewPeriod;
            WrapBindableGraphDataPointOfViewPerson = DefaultWrapBindableGraphDataPointOfViewPerson;
            WrapBindableGraphOfViewEnumerationValue = DefaultWrapBindableGraphOfViewEnumerationValue;
            WrapBindableGraphOfViewInterest = DefaultWrapBindableGraphOfViewInterest;
            WrapBindableGraphOfViewItem = DefaultWrapBindableGraphOfViewItem;
            WrapBindableGraphOfViewPeriod = DefaultWrapBindableGraphOfViewPeriod;
            WrapBindableGraphOfViewPerson = DefaultWrapBindableGraphOfViewPerson;
            WrapBindableGraphSeriesOfViewEnumerationValue = DefaultWrapBindableGraphSeriesOfViewEnumerationValue;
            WrapBindableGraphSeriesOfViewInterest = DefaultWrapBindableGraphSeriesOfViewInterest;
            WrapBindableGraphSeriesOfViewItem = DefaultWrapBindableGraphSeriesOfViewItem;
            WrapBindableGraphSeriesOfViewPeriod = DefaultWrapBindableGraphSeriesOfViewPeriod;
            WrapBindableGraphSeriesOfViewPerson = DefaultWrapBindableGraphSeriesOfViewPerson;
            WrapBindableGuidEntity = DefaultWrapBindableGuidEntity;
            WrapBindableInt32Entity = DefaultWrapBindableInt32Entity;
            WrapBindableInt64Entity = DefaultWrapBindableInt64Entity;
            WrapBindableReferenceEntity = DefaultWrapBindableReferenceEntity;
            // The client proxy itself can be decorated like any other component, and this hook is
            // assigned in the same pass as the rest.
            WrapClientProxy = DefaultWrapClientProxy;
            WrapEditableAttribute = DefaultWrapEditableAttribute;
            WrapEditableAttributeValue = DefaultWrapEditableAttributeValue;
            WrapEditableAttributeValueFilter = DefaultWrapEditableAttributeValueFilter;
            WrapEditableEntityMatchOfViewAttribute = DefaultWrapEditableEntityMatchOfViewAttribute;
            WrapEditableEntityMatchOfViewItem = DefaultWrapEditableEntityMatchOfViewItem;
            WrapEditableEnumerationValue = DefaultWrapEditableEnumerationValue;
            WrapEditableFilterOfViewAttribute = DefaultWrapEditableFilterOfViewAttribute;
            WrapEditableFilterOfViewEnumerationValue = DefaultWrapEditableFilterOfViewEnumerationValue;
            WrapEditableFilterOfViewInterest = DefaultWrapEditableFilterOfViewInterest;
            WrapEditableFilterOfViewItem = DefaultWrapEditableFilterOfViewItem;
            WrapEditableFilterOfViewPeriod = DefaultWrapEditableFilterOfViewPeriod;
            WrapEditableFilterOfViewPerson = DefaultWrapEditableFilterOfViewPerson;
            WrapEditableInterests = DefaultWrapEditableInterests;
            WrapEditableItems = DefaultWrapEditableItems;
            WrapEditableNewPersonIntegrator = DefaultWrapEditableNewPersonIntegrator;
            WrapEditablePeriod = DefaultWrapEditablePeriod;
            WrapEditablePerson = DefaultWrapEditablePerson;
            WrapEditablePersonSecurity = DefaultWrapEditablePersonSecurity;
            WrapEditablePredicateDefinitionOfViewAttribute = DefaultWrapEditablePredicateDefinitionOfViewAttribute;
            WrapEditablePredicateDefinitionOfViewEnumerationValue = DefaultWrapEditablePredicateDefinitionOfViewEnumerationValue;
            WrapEditablePredicateDefinitionOfViewInterest = DefaultWrapEditablePredicateDefinitionOfViewInterest;
            WrapEditablePredicateDefinitionOfViewItem = DefaultWrapEditablePredicateDefinitionOfViewItem;
            WrapEditablePredicateDefinitionOfViewPeriod = DefaultWrapEditablePredicateDefinitionOfViewPeriod;
            WrapEditablePredicateDefinitionOfViewPerson = DefaultWrapEditablePredicateDefinitionOfViewPerson;
            WrapEditableQuickEntrySpecificationResolutionOfViewAttribute = DefaultWrapEditableQuickEntrySpecificationResolutionOfViewAttribute;
            WrapEditableQuickEntrySpecificationResolutionOfViewEnumerationValue = DefaultWrapEditableQuickEntrySpecificationResolutionOfViewEnumerationValue;
            WrapEditableQuickEntrySpecificationResolutionOfViewInterest = DefaultWrapEditableQuickEntrySpecificationResolutionOfViewInterest;
            WrapEditableQuickEntrySpecificationResolutionOfViewItem = DefaultWrapEditableQuickEntrySpecificationResolutionOfViewItem;
            WrapEditableQuickEntrySpecificationResolutionOfViewPeriod = DefaultWrapEditableQuickEntrySpecificationResolutionOfViewPeriod;
            WrapEditableQuickEntrySpecificationResolutionOfViewPerson = DefaultWrapEditableQuickEntrySpecificationResolutionOfViewPerson;
            WrapEditableTeamSecurity = DefaultWrapEditableTeamSecurity;
            WrapEditableTimeframe = DefaultWrapEditableTimeframe;
            WrapEditableViewOfViewAttribute = DefaultWrapEditableViewOfViewAttribute;
            WrapEditableViewOfViewEnumerationValue = DefaultWrapEditableViewOfViewEnumerationValue;
            WrapEditableViewOfViewInterest = DefaultWrapEditableViewOfViewInterest;
            WrapEditableViewOfViewItem = DefaultWrapEditableViewOfViewItem;
            WrapEditableViewOfViewPeriod = DefaultWrapEditableViewOfViewPeriod;
            WrapEditableViewOfViewPerson = DefaultWrapEditableViewOfViewPerson;
            WrapGorgoConverter = DefaultWrapGorgoConverter;
            WrapLightBindableGraphDataPoint = DefaultWrapLightBindableGraphDataPoint;
            WrapLightBindableGraphOfViewEnumerationValue = DefaultWrapLightBindableGraphOfViewEnumerationValue;
            WrapLightBindableGraphOfViewInterest = DefaultWrapLightBindableGraphOfViewInterest;
            WrapLightBindableGraphOfViewItem = DefaultWrapLightBindableGraphOfViewItem;
            WrapLightBindableGraphOfViewPeriod = DefaultWrapLightBindableGraphOfViewPeriod;
            WrapLightBindableGraphOfViewPerson = DefaultWrapLightBindableGraphOfViewPerson;
            WrapLightBindableGraphSeries = DefaultWrapLightBindableGraphSeries;
            WrapPairedClientsManager = DefaultWrapPairedClientsManager;
            WrapQuickViewOperation = DefaultWrapQuickViewOperation;
            WrapViewAttribute = DefaultWrapViewAttribute;
            WrapViewColumn = DefaultWrapViewColumn;
            WrapViewEnumerationValue = DefaultWrapViewEnumerationValue;
            WrapViewInterest = DefaultWrapViewInterest;
            WrapViewItem = DefaultWrapViewItem;
            WrapViewOfViewAttribute = DefaultWrapViewOfViewAttribute;
            WrapViewOfViewEnumerationValue = DefaultWrapViewOfViewEnumerationValue;
            WrapViewOfViewInterest = DefaultWrapViewOfViewInterest;
            WrapViewOfViewItem = DefaultWrapViewOfViewItem;
            WrapViewOfViewPeriod = DefaultWrapViewOfViewPeriod;
            WrapViewOfViewPerson = DefaultWrapViewOfViewPerson;
            WrapViewPeriod = DefaultWrapViewPeriod;
            WrapViewPerson = DefaultWrapViewPerson;

            #endregion
        }

        /// <summary>
        /// These defaults are static readonly, so one delegate instance of each is shared by every
        /// configuration object. Comparing a property to its Default field by reference therefore
        /// shows whether a host replaced it.
        /// </summary>
        private static readonly bool DefaultAutomaticallyMergeTimingChanges = true;
        private static readonly bool DefaultAwayOnIdle = true;
        /// <summary>
        /// Task.FromResult completes synchronously, which keeps the default extension free of
        /// scheduling cost.
        /// </summary>
        private static readonly Func<Transactor, Task<Transactor>> DefaultConnectExtensionTransactorsAsync = transactor => Task.FromResult(transactor);
        /// <summary>
        /// This always returns zero regardless of real user activity.
        /// </summary>
        private static readonly Func<TimeSpan> DefaultGetUserIdleTime = () => TimeSpan.Zero;
        /// <summary>
        /// One minute.
        /// </summary>
        private static readonly TimeSpan DefaultMinimumTimedPeriodDuration = TimeSpan.FromMinutes(1.0);
        /// <summary>
        /// Null means no throttle value is given.
        /// </summary>
        private static readonly int? DefaultPeriodQuickViewThrottle = null;
        private static readonly bool DefaultResolveAwayWhenLeftNotTiming = true;
        /// <summary>
        /// The identity lambda compiles only because ActionableReturnFromAway is convertible to
        /// IActionableReturnFromAway. The same holds for every concrete and interface pair in this
        /// list.
        /// </summary>
        private static readonly Func<ActionableReturnFromAway, IActionableReturnFromAway> DefaultWrapActionableReturnFromAway = o => o;
        private static readonly Func<ApiAccessGrantsManager, IApiAccessGrantsManager> DefaultWrapApiAccessGrantsManager = o => o;
        private static readonly Func<BindableFilterOperation, IBindableFilterOperation> DefaultWrapBindableFilterOperation = o => o;
        private static readonly Func<BindableFilterProperty, IBindableFilterProperty> DefaultWrapBindableFilterProperty = o => o;
        private static readonly Func<BindableGap, IBindableGap> DefaultWrapBindableGap = o => o;
        private static readonly Func<BindableGapDetector, IBindableGapDetector> DefaultWrapBindableGapDetector = o => o;
        private static readonly Func<BindableGraphConfiguration, IBindableGraphConfiguration> DefaultWrapBindableGraphConfiguration = o => o;
        /// <summary>
        /// The generic wrappers are declared once per closed view type: enumeration value,
        /// interest, item, period and person. A new view type needs its own Default field, property
        /// and constructor assignment in each generic family.
        /// </summary>
        private static readonly Func<BindableGraphDataPoint<IViewEnumerationValue>, IBindableGraphDataPoint<IViewEnumerationValue>> DefaultWrapBindableGraphDataPointOfViewEnumerationValue = o => o;
        private static readonly Func<BindableGraphDataPoint<IViewInterest>, IBindableGraphDataPoint<IViewInterest>> DefaultWrapBindableGraphDataPointOfViewInterest = o => o;
        private static readonly Func<BindableGraphDataPoint<IViewItem>, IBindableGraphDataPoint<IViewItem>> DefaultWrapBindableGraphDataPointOfViewItem = o => o;
        private static readonly Func<BindableGraphDataPoint<IViewPeriod>, IBindableGraphDataPoint<IViewPeriod>> DefaultWrapBindableGraphDataPointOfViewPeriod = o => o;
        private static readonly Func<BindableGraphDataPoint<IViewPerson>, IBindableGraphDataPoint<IViewPerson>> DefaultWrapBindableGraphDataPointOfViewPerson = o => o;
        private static readonly Func<BindableGraph<IViewEnumerationValue>, IBindableGraph<IViewEnumerationValue>> DefaultWrapBindableGraphOfViewEnumerationValue = o => o;
        private static readonly Func<BindableGraph<IViewInterest>, IBindableGraph<IViewInterest>> DefaultWrapBindableGraphOfViewInterest = o => o;
        private static readonly Func<BindableGraph<IViewItem>, IBindableGraph<IViewItem>> DefaultWrapBindableGraphOfViewItem = o => o;
        private static readonly Func<BindableGraph<IViewPeriod>, IBindableGraph<IViewPeriod>> DefaultWrapBindableGraphOfViewPeriod = o => o;
        private static readonly Func<BindableGraph<IViewPerson>, IBindableGraph<IViewPerson>> DefaultWrapBindableGraphOfViewPerson = o => o;
        private static readonly Func<BindableGraphSeries<IViewEnumerationValue>, IBindableGraphSeries<IViewEnumerationValue>> DefaultWrapBindableGraphSeriesOfViewEnumerationValue = o => o;
        private static readonly Func<BindableGraphSeries<IViewInterest>, IBindableGraphSeries<IViewInterest>> DefaultWrapBindableGraphSeriesOfViewInterest = o => o;
        private static readonly Func<BindableGraphSeries<IViewItem>, IBindableGraphSeries<IViewItem>> DefaultWrapBindableGraphSeriesOfViewItem = o => o;
        private static readonly Func<BindableGraphSeries<IViewPeriod>, IBindableGraphSeries<IViewPeriod>> DefaultWrapBindableGraphSeriesOfViewPeriod = o => o;
        private static readonly Func<BindableGraphSeries<IViewPerson>, IBindableGraphSeries<IViewPerson>> DefaultWrapBindableGraphSeriesOfViewPerson = o => o;
        private static readonly Func<BindableGuidEntity, IBindableGuidEntity> DefaultWrapBindableGuidEntity = o => o;
        private static readonly Func<BindableInt32Entity, IBindableInt32Entity> DefaultWrapBindableInt32Entity = o => o;
        private static readonly Func<BindableInt64Entity, IBindableInt64Entity> DefaultWrapBindableInt64Entity = o => o;
        private static readonly Func<BindableReferenceEntity, IBindableReferenceEntity> DefaultWrapBindableReferenceEntity = o => o;
        private static readonly Func<ClientProxy, IClientProxy> DefaultWrapClientProxy = o => o;
        private static readonly Func<EditableAttribute, IEditableAttribute> DefaultWrapEditableAttribute = o => o;
        private static readonly Func<EditableAttributeValue, IEditableAttributeValue> DefaultWrapEditableAttributeValue = o => o;
        private static readonly Func<EditableAttributeValueFilter, IEditableAttributeValueFilter> DefaultWrapEditableAttributeValueFilter = o => o;
        private static readonly Func<EditableEnumerationValue, IEditableEnumerationValue> DefaultWrapEditableEnumerationValue = o => o;
        /// <summary>
        /// EditableEntityMatch has only the attribute and item closures, unlike the six-way
        /// families around it.
        /// </summary>
        private static readonly Func<EditableEntityMatch<IViewAttribute>, IEditableEntityMatch<IViewAttribute>> DefaultWrapEditableEntityMatchOfViewAttribute = o => o;
        private static readonly Func<EditableEntityMatch<IViewItem>, IEditableEntityMatch<IViewItem>> DefaultWrapEditableEntityMatchOfViewItem = o => o;
        private static readonly Func<EditableFilter<IViewAttribute>, IEditableFilter<IViewAttribute>> DefaultWrapEditableFilterOfViewAttribute = o => o;
        private static readonly Func<EditableFilter<IViewEnumerationValue>, IEditableFilter<IViewEnumerationValue>> DefaultWrapEditableFilterOfViewEnumerationValue = o => o;
        private static readonly Func<EditableFilter<IViewInterest>, IEditableFilter<IViewInterest>> DefaultWrapEditableFilterOfViewInterest = o => o;
        private static readonly Func<EditableFilter<IViewItem>, IEditableFilter<IViewItem>> DefaultWrapEditableFilterOfViewItem = o => o;
        private static readonly Func<EditableFilter<IViewPeriod>, IEditableFilter<IViewPeriod>> DefaultWrapEditableFilterOfViewPeriod = o => o;
        private static readonly Func<EditableFilter<IViewPerson>, IEditableFilter<IViewPerson>> DefaultWrapEditableFilterOfViewPerson = o => o;
        private static readonly Func<EditableInterests, IEditableInterests> DefaultWrapEditableInterests = o => o;
        private static readonly Func<EditableItems, IEditableItems> DefaultWrapEditableItems = o => o;
        private static readonly Func<EditableNewPersonIntegrator, IEditableNewPersonIntegrator> DefaultWrapEditableNewPersonIntegrator = o => o;
        private static readonly Func<EditablePeriod, IEditablePeriod> DefaultWrapEditablePeriod = o => o;
        private static readonly Func<EditablePerson, IEditablePerson> DefaultWrapEditablePerson = o => o;
        private static readonly Func<EditablePersonSecurity, IEditablePersonSecurity> DefaultWrapEditablePersonSecurity = o => o;
        /// <summary>
        /// The predicate definition, quick-entry resolution, editable view and view families add
        /// IViewAttribute as a sixth closure beside the five used by the graph families.
        /// </summary>
        private static readonly Func<EditablePredicateDefinition<IViewAttribute>, IEditablePredicateDefinition<IViewAttribute>> DefaultWrapEditablePredicateDefinitionOfViewAttribute = o => o;
        private static readonly Func<EditablePredicateDefinition<IViewEnumerationValue>, IEditablePredicateDefinition<IViewEnumerationValue>> DefaultWrapEditablePredicateDefinitionOfViewEnumerationValue = o => o;
        private static readonly Func<EditablePredicateDefinition<IViewInterest>, IEditablePredicateDefinition<IViewInterest>> DefaultWrapEditablePredicateDefinitionOfViewInterest = o => o;
        private static readonly Func<EditablePredicateDefinition<IViewItem>, IEditablePredicateDefinition<IViewItem>> DefaultWrapEditablePredicateDefinitionOfViewItem = o => o;
        private static readonly Func<EditablePredicateDefinition<IViewPeriod>, IEditablePredicateDefinition<IViewPeriod>> DefaultWrapEditablePredicateDefinitionOfViewPeriod = o => o;
        private static readonly Func<EditablePredicateDefinition<IViewPerson>, IEditablePredicateDefinition<IViewPerson>> DefaultWrapEditablePredicateDefinitionOfViewPerson = o => o;
        private static readonly Func<EditableQuickEntrySpecificationResolution<IViewAttribute>, IEditableQuickEntrySpecificationResolution<IViewAttribute>> DefaultWrapEditableQuickEntrySpecificationResolutionOfViewAttribute = o => o;
        private static readonly Func<EditableQuickEntrySpecificationResolution<IViewEnumerationValue>, IEditableQuickEntrySpecificationResolution<IViewEnumerationValue>> DefaultWrapEditableQuickEntrySpecificationResolutionOfViewEnumerationValue = o => o;
        private static readonly Func<EditableQuickEntrySpecificationResolution<IViewInterest>, IEditableQuickEntrySpecificationResolution<IViewInterest>> DefaultWrapEditableQuickEntrySpecificationResolutionOfViewInterest = o => o;
        private static readonly Func<EditableQuickEntrySpecificationResolution<IViewItem>, IEditableQuickEntrySpecificationResolution<IViewItem>> DefaultWrapEditableQuickEntrySpecificationResolutionOfViewItem = o => o;
        private static readonly Func<EditableQuickEntrySpecificationResolution<IViewPeriod>, IEditableQuickEntrySpecificationResolution<IViewPeriod>> DefaultWrapEditableQuickEntrySpecificationResolutionOfViewPeriod = o => o;
        private static readonly Func<EditableQuickEntrySpecificationResolution<IViewPerson>, IEditableQuickEntrySpecificationResolution<IViewPerson>> DefaultWrapEditableQuickEntrySpecificationResolutionOfViewPerson = o => o;
        private static readonly Func<EditableTeamSecurity, IEditableTeamSecurity> DefaultWrapEditableTeamSecurity = o => o;
        private static readonly Func<EditableTimeframe, IEditableTimeframe> DefaultWrapEditableTimeframe = o => o;
        private static readonly Func<EditableView<IViewAttribute>, IEditableView<IViewAttribute>> DefaultWrapEditableViewOfViewAttribute = o => o;
        private static readonly Func<EditableView<IViewEnumerationValue>, IEditableView<IViewEnumerationValue>> DefaultWrapEditableViewOfViewEnumerationValue = o => o;
        private static readonly Func<EditableView<IViewInterest>, IEditableView<IViewInterest>> DefaultWrapEditableViewOfViewInterest = o => o;
        private static readonly Func<EditableView<IViewItem>, IEditableView<IViewItem>> DefaultWrapEditableViewOfViewItem = o => o;
        private static readonly Func<EditableView<IViewPeriod>, IEditableView<IViewPeriod>> DefaultWrapEditableViewOfViewPeriod = o => o;
        private static readonly Func<EditableView<IViewPerson>, IEditableView<IViewPerson>> DefaultWrapEditableViewOfViewPerson = o => o;
        private static readonly Func<GorgoConverter, IGorgoConverter> DefaultWrapGorgoConverter = o => o;
        /// <summary>
        /// LightBindableGraphDataPoint and LightBindableGraphSeries are non-generic, while
        /// LightBindableGraph is closed per view type. Each needs its own hook.
        /// </summary>
        private static readonly Func<LightBindableGraphDataPoint, ILightBindableGraphDataPoint> DefaultWrapLightBindableGraphDataPoint = o => o;
        private static readonly Func<LightBindableGraph<IViewEnumerationValue>, ILightBindableGraph<IViewEnumerationValue>> DefaultWrapLightBindableGraphOfViewEnumerationValue = o => o;
        private static readonly Func<LightBindableGraph<IViewInterest>, ILightBindableGraph<IViewInterest>> DefaultWrapLightBindableGraphOfViewInterest = o => o;
        private static readonly Func<LightBindableGraph<IViewItem>, ILightBindableGraph<IViewItem>> DefaultWrapLightBindableGraphOfViewItem = o => o;
        private static readonly Func<LightBindableGraph<IViewPeriod>, ILightBindableGraph<IViewPeriod>> DefaultWrapLightBindableGraphOfViewPeriod = o => o;
        private static readonly Func<LightBindableGraph<IViewPerson>, ILightBindableGraph<IViewPerson>> DefaultWrapLightBindableGraphOfViewPerson = o => o;
        private static readonly Func<LightBindableGraphSeries, ILightBindableGraphSeries> DefaultWrapLightBindableGraphSeries = o => o;
        private static readonly Func<PairedClientsManager, IPairedClientsManager> DefaultWrapPairedClientsManager = o => o;
        private static readonly Func<QuickViewOperation, IQuickViewOperation> DefaultWrapQuickViewOperation = o => o;
        private static readonly Func<ViewAttribute, IViewAttribute> DefaultWrapViewAttribute = o => o;
        private static readonly Func<ViewColumn, IViewColumn> DefaultWrapViewColumn = o => o;
        private static readonly Func<ViewEnumerationValue, IViewEnumerationValue> DefaultWrapViewEnumerationValue = o => o;
        private static readonly Func<ViewInterest, IViewInterest> DefaultWrapViewInterest = o => o;
        private static readonly Func<ViewItem, IViewItem> DefaultWrapViewItem = o => o;
        private static readonly Func<View<IViewAttribute>, IView<IViewAttribute>> DefaultWrapViewOfViewAttribute = o => o;
        private static readonly Func<View<IViewEnumerationValue>, IView<IViewEnumerationValue>> DefaultWrapViewOfViewEnumerationValue = o => o;
        private static readonly Func<View<IViewInterest>, IView<IViewInterest>> DefaultWrapViewOfViewInterest = o => o;
        private static readonly Func<View<IViewItem>, IView<IViewItem>> DefaultWrapViewOfViewItem = o => o;
        private static readonly Func<View<IViewPeriod>, IView<IViewPeriod>> DefaultWrapViewOfViewPeriod = o => o;
        private static readonly Func<View<IViewPerson>, IView<IViewPerson>> DefaultWrapViewOfViewPerson = o => o;
        /// <summary>
        /// The list is in alphabetical order by type name, matching the constructor assignments.
        /// Keeping both in the same order makes a missing assignment easy to spot.
        /// </summary>
        private static readonly Func<ViewPeriod, IViewPeriod> DefaultWrapViewPeriod = o => o;
        private static readonly Func<ViewPerson, IViewPerson> DefaultWrapViewPerson = o => o;

        /// <summary>
        /// Gets or sets a function that returns how long the user has been idle.
        /// </summary>
        public Func<TimeSpan> GetUserIdleTime { get; set; }

        /// <summary>
        /// Gets or sets a custom extension that can be used to connect additional values, such as use credentials, to the transactor,
        /// after its has been validated, but before its kept.
        /// </summary>
        public Func<Transactor, Task<Transactor>> ConnectExtensionTransactorsAsync { get; set; }

        /// <summary>
        /// Gets or sets whether to automatically merge changes to timing (periods and away), as mediated by another client, which affect periods being
        /// timing in this client.
        /// </summary>
        public bool AutomaticallyMergeTimingChanges { get; set; }

        /// <summary>
        /// Gets or sets whether to move the user in to away automatically after <see cref="ClientProxyConfiguration.AwayOnIdleDuration" />
        /// of inactivity while only timing one item.
        /// </summary>
        public bool AwayOnIdle { get; set; }

        /// <summary>
        /// Gets or sets how long to wait for user activity before calling returning effect away from timing.
        /// </summary>
        public TimeSpan AwayOnIdleDuration { get; set; }

        /// <summary>
        /// <para>
        /// Gets or sets the a point in time that the user was still active.
        /// </para>
        /// <para>
        /// This property can be used to recover away state, and is updated as part of <see cref="ClientProxy.Save()" />.
        /// </para>
        /// </summary>
        public DateTime? BackgroundSaved { get; set; }

        /// <summary>
        /// Gets or sets how long a break must be before Allevik Timing reports it.
        /// </summary>
        public TimeSpan? BreakTimeThreshold { get; set; }

        /// <summary>
        /// <para>
        /// Gets or sets a custom collection of settings that can be used to override any default database configuration setting.
        /// </para>
        /// </summary>
        public Dictionary<string, string> DatabaseSettings { get; set; }

        /// <summary>
        /// Gets or sets how long after stopping timing to consider the effect of having left an item to be recent.
        /// </summary>
        public TimeSpan MinimumTimedPeriodDuration { get; set; }

        /// <summary>
        /// <para>
        /// Gets or sets the synchronization context associated with use thread.
        /// </para>
        /// </summary>
        public SynchronizationContext Owner { get; set; }

        /// <summary>
        /// <para>
        /// Gets or sets how long to wait for further timing changes before sending view updates.
        /// </para>
        /// </summary>
        public int? PeriodQuickViewThrottle { get; set; }

        /// <summary>
        /// <para>
        /// Gets the unique identifier of the person that uses the client proxy.
        /// </para>
        /// </summary>
        public Guid PersonId { get; set; }

        /// <summary>
        /// <para>
        /// Gets or sets the granularity used to represent time differences of <see cref="RealTimeDifferenceGranularityHorizon" />.
        /// </para>
        /// </summary>
        public TimeSpan RealTimeDifferenceGranularityHorizon { get; set; }

        /// <summary>
        /// <para>
        /// Gets or sets the frequency to publish the real time duration of timed periods, if
        /// <see cref="TimingDisplayMode" /> is set to <see cref="TimingDisplayMode.RealTimeCurrentItemTotal" />.
        /// </para>
        /// </summary>
        public TimeSpan RealTimeTimerFrequency { get; set; }

        /// <summary>
        /// <para>
        /// Gets or sets cause a fault in the client if the away state in the background save is inconsistent with the live client proxy, or recover from the
        /// background save.
        /// </para>
        /// </summary>
        public bool RecoverAwayStateFromBackgroundSave { get; set; }

        /// <summary>
        /// Gets or sets whether to resolve away when leaving a timed period, if it was the only one started.
        /// </summary>
        public bool ResolveAwayWhenLeftNotTiming { get; set; }

        /// <summary>
        /// Gets or sets a type that implements <see cref=" ITransactorTransport" /> to customize how the client proxy communicates with
        /// the team agent.
        /// </summary>
        public Type TeamAgentTransactorTransportType { get; set; }

        /// <summary>
        /// <para>
        /// Gets or sets whether to periodically publish a value of the duration of the current timed period, or to publish the
        /// accumulated timing of the period.
        /// </para>
        /// </summary>
        public TimingDisplayMode TimingDisplayMode { get; set; }

        /// <summary>
        /// <para>
        /// Gets or sets a value to round the published real time duration of a timed period, if
        /// <see cref="TimingDisplayMode" /> is set to <see cref="TimingDisplayMode.RealTimeCurrentItemTotal" />.
        /// </para>
        /// </summary>
        public TimeSpan TimingDisplayRounding { get; set; }

        /// <summary>
        /// <para>
        /// Gets or sets the user mode, which opts in to legacy behaviors.
        /// </para>
        /// </summary>
        public UserMode UserMode { get; set; }

        /// <summary>
        /// <para>
        /// Gets or sets how long to measure "workaholism".
        /// </para>
        /// </summary>
        public TimeSpan? WorkaholicDeterrentDomain { get; set; }

        /// <summary>
        /// <para>
        /// Gets or sets the maximum "workaholism" before deterrent messages are reported to standard out.
        /// </para>
        /// <para>
        /// "Workaholism" is defined as the percent of the <see cref="ClientProxyConfiguration.WorkaholicDeterrentThreshold"/> that the
        /// user is timing for.
        /// </para>
        /// </summary>
        public TimeSpan? WorkaholicDeterrentThreshold { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="ActionableReturnFromAway" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<ActionableReturnFromAway, IActionableReturnFromAway> WrapActionableReturnFromAway { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="ApiAccessGrantsManager" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<ApiAccessGrantsManager, IApiAccessGrantsManager> WrapApiAccessGrantsManager { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="BindableFilterOperation" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<BindableFilterOperation, IBindableFilterOperation> WrapBindableFilterOperation { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="BindableFilterProperty" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<BindableFilterProperty, IBindableFilterProperty> WrapBindableFilterProperty { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="BindableGap" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<BindableGap, IBindableGap> WrapBindableGap { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="BindableGapDetector" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<BindableGapDetector, IBindableGapDetector> WrapBindableGapDetector { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="BindableGraphConfiguration" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<BindableGraphConfiguration, IBindableGraphConfiguration> WrapBindableGraphConfiguration { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="BindableGraphDataPoint{AttributeEntities}" /> during initialization of
        /// <see cref="ClientProxy" />.
        /// </summary>
        public Func<BindableGraphDataPoint<IViewEnumerationValue>, IBindableGraphDataPoint<IViewEnumerationValue>> WrapBindableGraphDataPointOfViewEnumerationValue { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="BindableGraphDataPoint{InterestEntities}" /> during initialization of
        /// <see cref="ClientProxy" />.
        /// </summary>
        public Func<BindableGraphDataPoint<IViewInterest>, IBindableGraphDataPoint<IViewInterest>> WrapBindableGraphDataPointOfViewInterest { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="BindableGraphDataPoint{ItemEntities}" /> during initialization of
        /// <see cref="ClientProxy" />.
        /// </summary>
        public Func<BindableGraphDataPoint<IViewItem>, IBindableGraphDataPoint<IViewItem>> WrapBindableGraphDataPointOfViewItem { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="BindableGraphDataPoint{PeriodEntities}" /> during initialization of
        /// <see cref="ClientProxy" />.
        /// </summary>
        public Func<BindableGraphDataPoint<IViewPeriod>, IBindableGraphDataPoint<IViewPeriod>> WrapBindableGraphDataPointOfViewPeriod { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="BindableGraphDataPoint{PersonEntities}" /> during initialization of
        /// <see cref="ClientProxy" />.
        /// </summary>
        public Func<BindableGraphDataPoint<IViewPerson>, IBindableGraphDataPoint<IViewPerson>> WrapBindableGraphDataPointOfViewPerson { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="BindableGraph{AttributeEntities}" /> during initialization of
        /// <see cref="ClientProxy" />.
        /// </summary>
        public Func<BindableGraph<IViewEnumerationValue>, IBindableGraph<IViewEnumerationValue>> WrapBindableGraphOfViewEnumerationValue { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="BindableGraph{InterestEntities}" /> during initialization of
        /// <see cref="ClientProxy" />.
        /// </summary>
        public Func<BindableGraph<IViewInterest>, IBindableGraph<IViewInterest>> WrapBindableGraphOfViewInterest { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="BindableGraph{ItemEntities}" /> during initialization of
        /// <see cref="ClientProxy" />.
        /// </summary>
        public Func<BindableGraph<IViewItem>, IBindableGraph<IViewItem>> WrapBindableGraphOfViewItem { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="BindableGraph{PeriodEntities}" /> during initialization of
        /// <see cref="ClientProxy" />.
        /// </summary>
        public Func<BindableGraph<IViewPeriod>, IBindableGraph<IViewPeriod>> WrapBindableGraphOfViewPeriod { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="BindableGraph{PersonEntities}" /> during initialization of
        /// <see cref="ClientProxy" />.
        /// </summary>
        public Func<BindableGraph<IViewPerson>, IBindableGraph<IViewPerson>> WrapBindableGraphOfViewPerson { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="BindableGraphSeries{AttributeEntities}" /> during initialization of
        /// <see cref="ClientProxy" />.
        /// </summary>
        public Func<BindableGraphSeries<IViewEnumerationValue>, IBindableGraphSeries<IViewEnumerationValue>> WrapBindableGraphSeriesOfViewEnumerationValue { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="BindableGraphSeries{InterestEntities}" /> during initialization of
        /// <see cref="ClientProxy" />.
        /// </summary>
        public Func<BindableGraphSeries<IViewInterest>, IBindableGraphSeries<IViewInterest>> WrapBindableGraphSeriesOfViewInterest { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="BindableGraphSeries{ItemEntities}" /> during initialization of
        /// <see cref="ClientProxy" />.
        /// </summary>
        public Func<BindableGraphSeries<IViewItem>, IBindableGraphSeries<IViewItem>> WrapBindableGraphSeriesOfViewItem { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="BindableGraphSeries{PeriodEntities}" /> during initialization of
        /// <see cref="ClientProxy" />.
        /// </summary>
        public Func<BindableGraphSeries<IViewPeriod>, IBindableGraphSeries<IViewPeriod>> WrapBindableGraphSeriesOfViewPeriod { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="BindableGraphSeries{PersonEntities}" /> during initialization of
        /// <see cref="ClientProxy" />.
        /// </summary>
        public Func<BindableGraphSeries<IViewPerson>, IBindableGraphSeries<IViewPerson>> WrapBindableGraphSeriesOfViewPerson { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="BindableGuidEntity" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<BindableGuidEntity, IBindableGuidEntity> WrapBindableGuidEntity { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="BindableInt32Entity" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<BindableInt32Entity, IBindableInt32Entity> WrapBindableInt32Entity { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="BindableInt64Entity" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<BindableInt64Entity, IBindableInt64Entity> WrapBindableInt64Entity { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="BindableReferenceEntity" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<BindableReferenceEntity, IBindableReferenceEntity> WrapBindableReferenceEntity { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="ClientProxy" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<ClientProxy, IClientProxy> WrapClientProxy { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="EditableAttribute" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<EditableAttribute, IEditableAttribute> WrapEditableAttribute { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="EditableAttributeValue" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<EditableAttributeValue, IEditableAttributeValue> WrapEditableAttributeValue { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="EditableAttributeValueFilter" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<EditableAttributeValueFilter, IEditableAttributeValueFilter> WrapEditableAttributeValueFilter { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="EditableEnumerationValue" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<EditableEnumerationValue, IEditableEnumerationValue> WrapEditableEnumerationValue { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="EditableEntityMatch{AttributeEntities}" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<EditableEntityMatch<IViewAttribute>, IEditableEntityMatch<IViewAttribute>> WrapEditableEntityMatchOfViewAttribute { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="EditableEntityMatch{ItemEntities}" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<EditableEntityMatch<IViewItem>, IEditableEntityMatch<IViewItem>> WrapEditableEntityMatchOfViewItem { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="EditableFilter{AttributeEntities}" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<EditableFilter<IViewAttribute>, IEditableFilter<IViewAttribute>> WrapEditableFilterOfViewAttribute { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="EditableFilter{AttributeEntities}" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<EditableFilter<IViewEnumerationValue>, IEditableFilter<IViewEnumerationValue>> WrapEditableFilterOfViewEnumerationValue { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="EditableFilter{InterestEntities}" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<EditableFilter<IViewInterest>, IEditableFilter<IViewInterest>> WrapEditableFilterOfViewInterest { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="EditableFilter{ItemEntities}" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<EditableFilter<IViewItem>, IEditableFilter<IViewItem>> WrapEditableFilterOfViewItem { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="EditableFilter{PeriodEntities}" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<EditableFilter<IViewPeriod>, IEditableFilter<IViewPeriod>> WrapEditableFilterOfViewPeriod { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="EditableFilter{PersonEntities}" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<EditableFilter<IViewPerson>, IEditableFilter<IViewPerson>> WrapEditableFilterOfViewPerson { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="EditableInterests" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<EditableInterests, IEditableInterests> WrapEditableInterests { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="EditableItems" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<EditableItems, IEditableItems> WrapEditableItems { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="EditableNewPersonIntegrator" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<EditableNewPersonIntegrator, IEditableNewPersonIntegrator> WrapEditableNewPersonIntegrator { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="EditablePeriod" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<EditablePeriod, IEditablePeriod> WrapEditablePeriod { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="EditablePerson" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<EditablePerson, IEditablePerson> WrapEditablePerson { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="EditablePersonSecurity" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<EditablePersonSecurity, IEditablePersonSecurity> WrapEditablePersonSecurity { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="EditablePredicateDefinition{AttributeEntities}" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<EditablePredicateDefinition<IViewAttribute>, IEditablePredicateDefinition<IViewAttribute>> WrapEditablePredicateDefinitionOfViewAttribute { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="EditablePredicateDefinition{AttributeEntities}" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<EditablePredicateDefinition<IViewEnumerationValue>, IEditablePredicateDefinition<IViewEnumerationValue>> WrapEditablePredicateDefinitionOfViewEnumerationValue { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="EditablePredicateDefinition{InterestEntities}" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<EditablePredicateDefinition<IViewInterest>, IEditablePredicateDefinition<IViewInterest>> WrapEditablePredicateDefinitionOfViewInterest { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="EditablePredicateDefinition{ItemEntities}" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<EditablePredicateDefinition<IViewItem>, IEditablePredicateDefinition<IViewItem>> WrapEditablePredicateDefinitionOfViewItem { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="EditablePredicateDefinition{PeriodEntities}" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<EditablePredicateDefinition<IViewPeriod>, IEditablePredicateDefinition<IViewPeriod>> WrapEditablePredicateDefinitionOfViewPeriod { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="EditablePredicateDefinition{PersonEntities}" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<EditablePredicateDefinition<IViewPerson>, IEditablePredicateDefinition<IViewPerson>> WrapEditablePredicateDefinitionOfViewPerson { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="EditableQuickEntrySpecificationResolution{AttributeEntities}" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<EditableQuickEntrySpecificationResolution<IViewAttribute>, IEditableQuickEntrySpecificationResolution<IViewAttribute>> WrapEditableQuickEntrySpecificationResolutionOfViewAttribute { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="EditableQuickEntrySpecificationResolution{AttributeEntities}" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<EditableQuickEntrySpecificationResolution<IViewEnumerationValue>, IEditableQuickEntrySpecificationResolution<IViewEnumerationValue>> WrapEditableQuickEntrySpecificationResolutionOfViewEnumerationValue { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="EditableQuickEntrySpecificationResolution{InterestEntities}" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<EditableQuickEntrySpecificationResolution<IViewInterest>, IEditableQuickEntrySpecificationResolution<IViewInterest>> WrapEditableQuickEntrySpecificationResolutionOfViewInterest { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="EditableQuickEntrySpecificationResolution{ItemEntities}" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<EditableQuickEntrySpecificationResolution<IViewItem>, IEditableQuickEntrySpecificationResolution<IViewItem>> WrapEditableQuickEntrySpecificationResolutionOfViewItem { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="EditableQuickEntrySpecificationResolution{PeriodEntities}" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<EditableQuickEntrySpecificationResolution<IViewPeriod>, IEditableQuickEntrySpecificationResolution<IViewPeriod>> WrapEditableQuickEntrySpecificationResolutionOfViewPeriod { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="EditableQuickEntrySpecificationResolution{PersonEntities}" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<EditableQuickEntrySpecificationResolution<IViewPerson>, IEditableQuickEntrySpecificationResolution<IViewPerson>> WrapEditableQuickEntrySpecificationResolutionOfViewPerson { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="EditableTeamSecurity" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<EditableTeamSecurity, IEditableTeamSecurity> WrapEditableTeamSecurity { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="EditableTimeframe" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<EditableTimeframe, IEditableTimeframe> WrapEditableTimeframe { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="EditableView{AttributeEntities}" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<EditableView<IViewAttribute>, IEditableView<IViewAttribute>> WrapEditableViewOfViewAttribute { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="EditableView{AttributeEntities}" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<EditableView<IViewEnumerationValue>, IEditableView<IViewEnumerationValue>> WrapEditableViewOfViewEnumerationValue { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="EditableView{InterestEntities}" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<EditableView<IViewInterest>, IEditableView<IViewInterest>> WrapEditableViewOfViewInterest { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="EditableView{ItemEntities}" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<EditableView<IViewItem>, IEditableView<IViewItem>> WrapEditableViewOfViewItem { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="EditableView{PeriodEntities}" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<EditableView<IViewPeriod>, IEditableView<IViewPeriod>> WrapEditableViewOfViewPeriod { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="EditableView{PersonEntities}" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<EditableView<IViewPerson>, IEditableView<IViewPerson>> WrapEditableViewOfViewPerson { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="GorgoConverter" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<GorgoConverter, IGorgoConverter> WrapGorgoConverter { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="LightBindableGraphDataPoint" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<LightBindableGraphDataPoint, ILightBindableGraphDataPoint> WrapLightBindableGraphDataPoint { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="LightBindableGraph{AttributeEntities}" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<LightBindableGraph<IViewEnumerationValue>, ILightBindableGraph<IViewEnumerationValue>> WrapLightBindableGraphOfViewEnumerationValue { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="LightBindableGraph{InterestEntities}" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<LightBindableGraph<IViewInterest>, ILightBindableGraph<IViewInterest>> WrapLightBindableGraphOfViewInterest { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="LightBindableGraph{ItemEntities}" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<LightBindableGraph<IViewItem>, ILightBindableGraph<IViewItem>> WrapLightBindableGraphOfViewItem { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="LightBindableGraph{PeriodEntities}" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<LightBindableGraph<IViewPeriod>, ILightBindableGraph<IViewPeriod>> WrapLightBindableGraphOfViewPeriod { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="LightBindableGraph{PersonEntities}" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<LightBindableGraph<IViewPerson>, ILightBindableGraph<IViewPerson>> WrapLightBindableGraphOfViewPerson { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="LightBindableGraphSeries" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<LightBindableGraphSeries, ILightBindableGraphSeries> WrapLightBindableGraphSeries { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="PairedClientsManager" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<PairedClientsManager, IPairedClientsManager> WrapPairedClientsManager { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="QuickViewOperation" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<QuickViewOperation, IQuickViewOperation> WrapQuickViewOperation { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="ViewAttribute" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<ViewAttribute, IViewAttribute> WrapViewAttribute { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="ViewColumn" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<ViewColumn, IViewColumn> WrapViewColumn { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="ViewEnumerationValue" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<ViewEnumerationValue, IViewEnumerationValue> WrapViewEnumerationValue { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="ViewInterest" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<ViewInterest, IViewInterest> WrapViewInterest { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="ViewItem" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<ViewItem, IViewItem> WrapViewItem { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="View{AttributeEntities}" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<View<IViewAttribute>, IView<IViewAttribute>> WrapViewOfViewAttribute { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="View{AttributeEntities}" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<View<IViewEnumerationValue>, IView<IViewEnumerationValue>> WrapViewOfViewEnumerationValue { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="View{InterestEntities}" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<View<IViewInterest>, IView<IViewInterest>> WrapViewOfViewInterest { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="View{ItemEntities}" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<View<IViewItem>, IView<IViewItem>> WrapViewOfViewItem { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="View{PeriodEntities}" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<View<IViewPeriod>, IView<IViewPeriod>> WrapViewOfViewPeriod { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="View{PersonEntities}" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<View<IViewPerson>, IView<IViewPerson>> WrapViewOfViewPerson { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="ViewPeriod" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<ViewPeriod, IViewPeriod> WrapViewPeriod { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to decorate <see cref="ViewPerson" /> during initialization of <see cref="ClientProxy" />.
        /// </summary>
        public Func<ViewPerson, IViewPerson> WrapViewPerson { get; set; }
    }
}
