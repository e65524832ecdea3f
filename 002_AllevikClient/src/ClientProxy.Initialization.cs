/*
 * Prepares a newly created client proxy from a configuration and a transactor, and the order of
 * its steps matters. It first copies the settings and the Wrap* factories from the configuration,
 * then builds the observable entity, view and graph-configuration collections, each bound to
 * Owner. If asked to, it stamps the person as away at the background save time and ends that
 * person's open timed period in one change set. Only after every collection exists does it run
 * LoadAndRunAsync under the entity-access lock, then builds the default attribute and item views,
 * refreshes temporal properties and finally turns on entity property change events.
 */
using Newtonsoft.Json;

using Nito.AsyncEx;

using Allevik.Client.Reports;
using Allevik.Client.Views;
using Allevik.Client.Views.Entities;
using Allevik.Entities;
using Allevik.Transport;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

#pragma warning disable CS1998

namespace Allevik.Client
{
	public sealed partial class ClientProxy : IClientProxy, IWrapped<ClientProxy>, INotifyPropertyChanged
	{
		/// <summary>
		/// Preconditions that follow from the body: config.GetUserIdleTime must be non-null because
		/// it is invoked during setup, and config.TimingDisplayMode must match one of the defined
		/// display modes, or First throws.
		/// </summary>
		private async Task InitializeAsync(Transactor transactor, ClientProxyConfiguration config)
		{
			// Every assignment below goes through this alias, so all state lands on this instance.
			var clientProxy = this;
			// DatabaseId is never read from the configuration; each call generates a fresh Guid.
			clientProxy.DatabaseId = Guid.NewGuid();
			// A null settings dictionary becomes an empty one, so DatabaseSettings is non-null
			// once this method has run.
			if(config.DatabaseSettings == null)
			{
				clientProxy.DatabaseSettings = new Dictionary<string, string>();
			}
			else
			{
				// The entries are copied into a new dictionary, so later changes to the
				// configuration's dictionary do not reach the proxy, and changes on the proxy do
				// not reach the configuration.
				clientProxy.DatabaseSettings = new Dictionary<string, string>(config.DatabaseSettings);
			}
			// The settings and Wrap* members down to the idle-time call are copied as given, with
			// no validation or defaulting, so a null Wrap* factory in the configuration stays null
			// on the proxy.
			clientProxy._AutomaticallyMergeTimingChanges = config.AutomaticallyMergeTimingChanges;
			clientProxy._AwayOnIdle = config.AwayOnIdle;
			clientProxy._BreakTimeThreshold = config.BreakTimeThreshold;
			clientProxy.GetUserIdleTime = config.GetUserIdleTime;
			clientProxy.Owner = config.Owner;
			clientProxy.minimumTimedPeriodDuration = config.MinimumTimedPeriodDuration;
			clientProxy._PeriodQuickViewThrottle = config.PeriodQuickViewThrottle;
			clientProxy._WorkaholicDeterrentDomain = config.WorkaholicDeterrentDomain;
			clientProxy._WorkaholicDeterrentThreshold = config.WorkaholicDeterrentThreshold;
			clientProxy.WrapActionableReturnFromAway = config.WrapActionableReturnFromAway;
			clientProxy.WrapApiAccessGrantsManager = config.WrapApiAccessGrantsManager;
			clientProxy.WrapBindableFilterOperation = config.WrapBindableFilterOperation;
			clientProxy.WrapBindableFilterProperty = config.WrapBindableFilterProperty;
			clientProxy.WrapBindableGap = config.WrapBindableGap;
			clientProxy.WrapBindableGapDetector = config.WrapBindableGapDetector;
			clientProxy.WrapBindableGraphConfiguration = config.WrapBindableGraphConfiguration;
			clientProxy.WrapBindableGraphDataPointOfViewEnumerationValue = config.WrapBindableGraphDataPointOfViewEnumerationValue;
			clientProxy.WrapBindableGraphDataPointOfViewInterest = config.WrapBindableGraphDataPointOfViewInterest;
			clientProxy.WrapBindableGraphDataPointOfViewItem = config.WrapBindableGraphDataPointOfViewItem;
			clientProxy.WrapBindableGraphDataPointOfViewPeriod = config.WrapBindableGraphDataPointOfViewPeriod;
			clientProxy.WrapBindableGraphDataPointOfViewPerson = config.WrapBindableGraphDataPointOfViewPerson;
			clientProxy.WrapBindableGraphOfViewEnumerationValue = config.WrapBindableGraphOfViewEnumerationValue;
			clientProxy.WrapBindableGraphOfViewInterest = config.WrapBindableGraphOfViewInterest;
			clientProxy.WrapBindableGraphOfViewItem = config.WrapBindableGraphOfViewItem;
			clientProxy.WrapBindableGraphOfViewPeriod = config.WrapBindableGraphOfViewPeriod;
			clientProxy.WrapBindableGraphOfViewPerson = config.WrapBindableGraphOfViewPerson;
			clientProxy.WrapBindableGraphSeriesOfViewEnumerationValue = config.WrapBindableGraphSeriesOfViewEnumerationValue;
			clientProxy.WrapBindableGraphSeriesOfViewInterest = config.WrapBindableGraphSeriesOfViewInterest;
			clientProxy.WrapBindableGraphSeriesOfViewItem = config.WrapBindableGraphSeriesOfViewItem;
			clientProxy.WrapBindableGraphSeriesOfViewPeriod = config.WrapBindableGraphSeriesOfViewPeriod;
			clientProxy.WrapBindableGraphSeriesOfViewPerson = config.WrapBindableGraphSeriesOfViewPerson;
			clientProxy.WrapBindableGuidEntity = config.WrapBindableGuidEntity;
			clientProxy.WrapBindableInt32Entity = config.WrapBindableInt32Entity;
			clientProxy.WrapBindableInt64Entity = config.WrapBindableInt64Entity;
			clientProxy.WrapBindableReferenceEntity = config.WrapBindableReferenceEntity;
			clientProxy.WrapEditableAttribute = config.WrapEditableAttribute;
			clientProxy.WrapEditableAttributeValue = config.WrapEditableAttributeValue;
			clientProxy.WrapEditableAttributeValueFilter = config.WrapEditableAttributeValueFilter;
			clientProxy.WrapEditableEnumerationValue = config.WrapEditableEnumerationValue;
			clientProxy.WrapEditableEntityMatchOfViewAttribute = config.WrapEditableEntityMatchOfViewAttribute;
			clientProxy.WrapEditableEntityMatchOfViewItem = config.WrapEditableEntityMatchOfViewItem;
			clientProxy.WrapEditableEnumerationValue = config.WrapEditableEnumerationValue;
			clientProxy.WrapEditableFilterOfViewAttribute = config.WrapEditableFilterOfViewAttribute;
			clientProxy.WrapEditableFilterOfViewEnumerationValue = config.WrapEditableFilterOfViewEnumerationValue;
			clientProxy.WrapEditableFilterOfViewInterest = config.WrapEditableFilterOfViewInterest;
			clientProxy.WrapEditableFilterOfViewItem = config.WrapEditableFilterOfViewItem;
			clientProxy.WrapEditableFilterOfViewPeriod = config.WrapEditableFilterOfViewPeriod;
			clientProxy.WrapEditableFilterOfViewPerson = config.WrapEditableFilterOfViewPerson;
			clientProxy.WrapEditableInterests = config.WrapEditableInterests;
			clientProxy.WrapEditableItems = config.WrapEditableItems;
			clientProxy.WrapEditableNewPersonIntegrator = config.WrapEditableNewPersonIntegrator;
			clientProxy.WrapEditablePeriod = config.WrapEditablePeriod;
			clientProxy.WrapEditablePerson = config.WrapEditablePerson;
			clientProxy.WrapEditablePersonSecurity = config.WrapEditablePersonSecurity;
			clientProxy.WrapEditablePredicateDefinitionOfViewAttribute = config.WrapEditablePredicateDefinitionOfViewAttribute;
			clientProxy.WrapEditablePredicateDefinitionOfViewEnumerationValue = config.WrapEditablePredicateDefinitionOfViewEnumerationValue;
			clientProxy.WrapEditablePredicateDefinitionOfViewInterest = config.WrapEditablePredicateDefinitionOfViewInterest;
			clientProxy.WrapEditablePredicateDefinitionOfViewItem = config.WrapEditablePredicateDefinitionOfViewItem;
			clientProxy.WrapEditablePredicateDefinitionOfViewPeriod = config.WrapEditablePredicateDefinitionOfViewPeriod;
			clientProxy.WrapEditablePredicateDefinitionOfViewPerson = config.WrapEditablePredicateDefinitionOfViewPerson;
			clientProxy.WrapEditableQuickEntrySpecificationResolutionOfViewAttribute = config.WrapEditableQuickEntrySpecificationResolutionOfViewAttribute;
			clientProxy.WrapEditableQuickEntrySpecificationResolutionOfViewEnumerationValue = config.WrapEditableQuickEntrySpecificationResolutionOfViewEnumerationValue;
			clientProxy.WrapEditableQuickEntrySpecificationResolutionOfViewInterest = config.WrapEditableQuickEntrySpecificationResolutionOfViewInterest;
			clientProxy.WrapEditableQuickEntrySpecificationResolutionOfViewItem = config.WrapEditableQuickEntrySpecificationResolutionOfViewItem;
			clientProxy.WrapEditableQuickEntrySpecificationResolutionOfViewPeriod = config.WrapEditableQuickEntrySpecificationResolutionOfViewPeriod;
			clientProxy.WrapEditableQuickEntrySpecificationResolutionOfViewPerson = config.WrapEditableQuickEntrySpecificationResolutionOfViewPerson;
			clientProxy.WrapEditableTeamSecurity = config.WrapEditableTeamSecurity;
			clientProxy.WrapEditableTimeframe = config.WrapEditableTimeframe;
			clientProxy.WrapEditableViewOfViewAttribute = config.WrapEditableViewOfViewAttribute;
			clientProxy.WrapEditableViewOfViewEnumerationValue = config.WrapEditableViewOfViewEnumerationValue;
			clientProxy.WrapEditableViewOfViewInterest = config.WrapEditableViewOfViewInterest;
			clientProxy.WrapEditableViewOfViewItem = config.WrapEditableViewOfViewItem;
			clientProxy.WrapEditableViewOfViewPeriod = config.WrapEditableViewOfViewPeriod;
			clientProxy.WrapEditableViewOfViewPerson = config.WrapEditableViewOfViewPerson;
			clientProxy.WrapGorgoConverter = config.WrapGorgoConverter;
			clientProxy.WrapLightBindableGraphDataPoint = config.WrapLightBindableGraphDataPoint;
			clientProxy.WrapLightBindableGraphOfViewEnumerationValue = config.WrapLightBindableGraphOfViewEnumerationValue;
			clientProxy.WrapLightBindableGraphOfViewInterest = config.WrapLightBindableGraphOfViewInterest;
			clientProxy.WrapLightBindableGraphOfViewItem = config.WrapLightBindableGraphOfViewItem;
			clientProxy.WrapLightBindableGraphOfViewPeriod = config.WrapLightBindableGraphOfViewPeriod;
			clientProxy.WrapLightBindableGraphOfViewPerson = config.WrapLightBindableGraphOfViewPerson;
			clientProxy.WrapLightBindableGraphSeries = config.WrapLightBindableGraphSeries;
			clientProxy.WrapPairedClientsManager = config.WrapPairedClientsManager;
			clientProxy.WrapQuickViewOperation = config.WrapQuickViewOperation;
			clientProxy.WrapViewAttribute = config.WrapViewAttribute;
			clientProxy.WrapViewColumn = config.WrapViewColumn;
			clientProxy.WrapViewEnumerationValue = config.WrapViewEnumerationValue;
			clientProxy.WrapViewInterest = config.WrapViewInterest;
			clientProxy.WrapViewItem = config.WrapViewItem;
			clientProxy.WrapViewOfViewAttribute = config.WrapViewOfViewAttribute;
			clientProxy.WrapViewOfViewEnumerationValue = config.WrapViewOfViewEnumerationValue;
			clientProxy.WrapViewOfViewInterest = config.WrapViewOfViewInterest;
			clientProxy.WrapViewOfViewItem = config.WrapViewOfViewItem;
			clientProxy.WrapViewOfViewPeriod = config.WrapViewOfViewPeriod;
			clientProxy.WrapViewOfViewPerson = config.WrapViewOfViewPerson;
			clientProxy.WrapViewPeriod = config.WrapViewPeriod;
			clientProxy.WrapViewPerson = config.WrapViewPerson;
			// This must come after GetUserIdleTime is copied above, because it calls that delegate
			// to record the starting idle time.
			clientProxy.LastUserIdleTime = clientProxy.GetUserIdleTime();
			// The six entity collections are all created with Owner, and each one must exist
			// before its monitor is created a few lines below.
			clientProxy.Attributes = new SynchronizedObservableCollection<IViewAttribute>(clientProxy.Owner);
			clientProxy.EnumerationValues = new SynchronizedObservableCollection<IViewEnumerationValue>(clientProxy.Owner);
			clientProxy.Interests = new SynchronizedObservableCollection<IViewInterest>(clientProxy.Owner);
			clientProxy.Items = new SynchronizedObservableCollection<IViewItem>(clientProxy.Owner);
			clientProxy.Periods = new SynchronizedObservableCollection<IViewPeriod>(clientProxy.Owner);
			clientProxy.People = new SynchronizedObservableCollection<IViewPerson>(clientProxy.Owner);
			// Each monitor is attached to the collection instance just created, so replacing one
			// of these collections later would leave its monitor watching the old instance.
			clientProxy.AttributesMonitor = LiveCollectionMonitor<IViewAttribute>.Monitor(clientProxy.Attributes);
			clientProxy.EnumerationValuesMonitor = LiveCollectionMonitor<IViewEnumerationValue>.Monitor(clientProxy.EnumerationValues);
			clientProxy.InterestsMonitor = LiveCollectionMonitor<IViewInterest>.Monitor(clientProxy.Interests);
			clientProxy.ItemsMonitor = LiveCollectionMonitor<IViewItem>.Monitor(clientProxy.Items);
			clientProxy.PeriodsMonitor = LiveCollectionMonitor<IViewPeriod>.Monitor(clientProxy.Periods);
			clientProxy.PeopleMonitor = LiveCollectionMonitor<IViewPerson>.Monitor(clientProxy.People);
			// The writable view collections stay private; the public AllViews and per-type view
			// properties below are ReadOnlyObservableCollection wrappers that reflect their
			// changes without exposing Add or Remove.
			clientProxy._AllViews = new SynchronizedObservableCollection<IViewBase>(clientProxy.Owner);
			clientProxy._AttributeViews = new SynchronizedObservableCollection<IView<IViewAttribute>>(clientProxy.Owner);
			clientProxy._EnumerationValueViews = new SynchronizedObservableCollection<IView<IViewEnumerationValue>>(clientProxy.Owner);
			clientProxy._InterestViews = new SynchronizedObservableCollection<IView<IViewInterest>>(clientProxy.Owner);
			clientProxy._ItemViews = new SynchronizedObservableCollection<IView<IViewItem>>(clientProxy.Owner);
			clientProxy._PeriodViews = new SynchronizedObservableCollection<IView<IViewPeriod>>(clientProxy.Owner);
			clientProxy._PersonViews = new SynchronizedObservableCollection<IView<IViewPerson>>(clientProxy.Owner);
			// _AllItems wraps Items rather than copying it, so items added to Items appear in it.
			clientProxy._AllItems = new ReadOnlyObservableCollection<IViewItem>(clientProxy.Items);
			clientProxy.AllViews = new ReadOnlyObservableCollection<IViewBase>(clientProxy._AllViews);
			clientProxy.AttributeViews = new ReadOnlyObservableCollection<IView<IViewAttribute>>(clientProxy._AttributeViews);
			clientProxy.EnumerationValueViews = new ReadOnlyObservableCollection<IView<IViewEnumerationValue>>(clientProxy._EnumerationValueViews);
			clientProxy.InterestViews = new ReadOnlyObservableCollection<IView<IViewInterest>>(clientProxy._InterestViews);
			clientProxy.ItemViews = new ReadOnlyObservableCollection<IView<IViewItem>>(clientProxy._ItemViews);
			clientProxy.PeriodViews = new ReadOnlyObservableCollection<IView<IViewPeriod>>(clientProxy._PeriodViews);
			clientProxy.PersonViews = new ReadOnlyObservableCollection<IView<IViewPerson>>(clientProxy._PersonViews);
			// These three live filters split _AllViews by Monitor and VisibleEntityCount, and the
			// string arguments name the properties each predicate reads. For a non-negative count,
			// each view matches exactly one filter: a monitored view with a count of 3 is
			// triggered, the same view at 0 is untriggered, and an unmonitored view is unmonitored
			// whatever its count.
			clientProxy.AllUnmonitoredViews = clientProxy._AllViews.LiveWhere(clientProxy.Owner, v => !v.Monitor, "Monitor");
			clientProxy.AllTriggeredMonitoredViews = clientProxy._AllViews.LiveWhere(clientProxy.Owner, v => v.Monitor && v.VisibleEntityCount > 0, "Monitor", "VisibleEntityCount");
			clientProxy.AllUntriggeredMonitoredViews = clientProxy._AllViews.LiveWhere(clientProxy.Owner, v => v.Monitor && v.VisibleEntityCount == 0, "Monitor", "VisibleEntityCount");
			// The graph-configuration collections start empty, and none is created for attributes.
			clientProxy.EnumerationValueBindableGraphConfigurations = new SynchronizedObservableCollection<IBindableGraphConfiguration>(clientProxy.Owner);
			clientProxy.InterestBindableGraphConfigurations = new SynchronizedObservableCollection<IBindableGraphConfiguration>(clientProxy.Owner);
			clientProxy.ItemBindableGraphConfigurations = new SynchronizedObservableCollection<IBindableGraphConfiguration>(clientProxy.Owner);
			clientProxy.PeriodBindableGraphConfigurations = new SynchronizedObservableCollection<IBindableGraphConfiguration>(clientProxy.Owner);
			clientProxy.PersonBindableGraphConfigurations = new SynchronizedObservableCollection<IBindableGraphConfiguration>(clientProxy.Owner);
			// PersonId and UserMode are set here because the recovery block below reads both.
			clientProxy.PersonId = config.PersonId;
			clientProxy.UserMode = config.UserMode;
			// A timing period left open by a background save is recovered only when all three
			// hold: the user mode is Single, a background save time is present, and the config
			// asks for recovery. Otherwise the stored state is left untouched.
			if(clientProxy.UserMode == UserMode.Single && config.BackgroundSaved != null && config.RecoverAwayStateFromBackgroundSave)
			{
				// The recovery changes are computed against a snapshot, and every later read of
				// people or periods in this block uses that same frame.
				var currentFrame = await transactor.SnapshotAsync().ConfigureAwait(false);
				// The person is cloned before WentAway is set, so the snapshot's own object is not
				// changed. The indexer assumes PersonId is present in the frame.
				var me = currentFrame.People[clientProxy.PersonId].Clone();
				// The away time is the background save time reduced to second granularity.
				me.WentAway = config.BackgroundSaved.ApplyGranularity(TemporalGranularity.Second);
				// The change set starts with only the person update, and a period update is merged
				// in below only if one is found.
				var changeSet = new ChangeSet(createOrUpdatePeople: new Dictionary<Guid, Person> {{clientProxy.PersonId, me}});
				// FirstOrDefault returns the first timed period key owned by this person, or an
				// empty Guid when there is none.
				var unfinalizedPeriodsTiming = currentFrame.PeriodsTiming.FirstOrDefault(pk =>
					{
						// Empty-Guid keys are rejected before the Periods lookup, which also keeps
						// them apart from the not-found result.
						if(pk == default(Guid))
						{
							return false;
						}
						var period = currentFrame.Periods[pk];
						// A timed period counts as unfinished when it belongs to this proxy's
						// person. The first match wins.
						return period.PersonId == clientProxy.PersonId;
					});
				// When no period owned by this person is being timed, only the person's WentAway
				// change is applied.
				if(unfinalizedPeriodsTiming != default(Guid))
				{
					// The period is cloned, and its End is set to the same second-granular save
					// time as WentAway, so the away moment and the period end line up.
					var unfinalizedPeriodTiming = currentFrame.Periods[unfinalizedPeriodsTiming].Clone();
					unfinalizedPeriodTiming.CorrelatedEntity.End = config.BackgroundSaved.Value.ApplyGranularity(TemporalGranularity.Second);
					// The ended period and its key in periodsStopTiming go into the same change
					// set as the person update, so all of them are applied together.
					changeSet = ChangeSet.Merge(changeSet, new ChangeSet(createOrUpdatePeriods: new Dictionary<Guid, ItemPersonCorrelation<Period>> {{unfinalizedPeriodsTiming, unfinalizedPeriodTiming}}, periodsStopTiming: new[] {unfinalizedPeriodsTiming}));
				}
				// The whole change set, with the person and, if found, the stopped period, is
				// applied in a single call.
				await transactor.ApplyChangesAsync(changeSet, false);
			}
			// These four settings are copied only after the recovery step has finished.
			clientProxy._AwayOnIdleDuration = config.AwayOnIdleDuration;
			clientProxy._ResolveAwayWhenLeftNotTiming = config.ResolveAwayWhenLeftNotTiming;
			clientProxy._RealTimeTimerFrequency = config.RealTimeTimerFrequency;
			clientProxy._RealTimeDifferenceGranularityHorizon = config.RealTimeDifferenceGranularityHorizon;
			// The available display modes are found by reflection over the public static fields of
			// TimingDisplayMode, and each value is turned into a bindable entry. The list is
			// ordered by Name, not by numeric value, so a mode with value 0 need not come first.
			clientProxy._AvailableTimingDisplayModes = new SynchronizedObservableCollection<IBindableInt32Entity>(clientProxy.Owner, typeof(Client.TimingDisplayMode).GetRuntimeFields().Where(f => f.IsPublic && f.IsStatic).Select(f => (Client.TimingDisplayMode) f.GetValue(null)).Select(m => clientProxy.CreateBindableInt32(m)).OrderBy(b => b.Name));
			// The selected mode is the matching instance from the list above, not a new object. A
			// configured mode whose integer value has no entry makes First throw
			// InvalidOperationException.
			clientProxy._TimingDisplayMode = clientProxy._AvailableTimingDisplayModes.First(m => m.Id == (int)config.TimingDisplayMode);
			// The configured rounding is not stored directly; it passes through
			// AdjustTimingDisplayRounding first.
			clientProxy._TimingDisplayRounding = AdjustTimingDisplayRounding(config.TimingDisplayRounding);
			// Loading runs inside LockEntityAccessAsync, and only after every collection above
			// exists.
			await clientProxy.LockEntityAccessAsync(() => clientProxy.LoadAndRunAsync(transactor)).ConfigureAwait(false);
			// The default attribute view is built over the live Attributes collection, sorted
			// ascending by its first column.
			clientProxy.DefaultAttributeView = await View<IViewAttribute>.CreateAsync(clientProxy, new ViewBaseSettings {Name = "Default Property View"}, null, clientProxy.Attributes).ConfigureAwait(false);
			clientProxy.DefaultAttributeView.SortColumnIndex = 0;
			clientProxy.DefaultAttributeView.SortDescending = false;
			// The default item view also receives AttributesById, which the attribute view does
			// not.
			clientProxy.DefaultItemView = await View<IViewItem>.CreateAsync(clientProxy, new ViewBaseSettings {Name = "Default Work Item View"}, null, clientProxy.Items, clientProxy.AttributesById).ConfigureAwait(false);
			// The column bound to MyLatestPeriodEnd is found by reference to the property; First
			// throws if the view has no such column.
			var myLatestPeriodEndProperty = typeof(IViewItem).GetDeepRuntimeProperty("MyLatestPeriodEnd");
			var myLatestPeriodEndColumn = clientProxy.DefaultItemView.ViewColumns.First(c => c.Property == myLatestPeriodEndProperty);
			// The move is made on the internal column list. For example, if the column sits at
			// index 5, it ends at index 1, and the columns that were at 1 through 4 shift to 2
			// through 5.
			clientProxy.DefaultItemView.WrapBaseTarget.InternalViewColumns.Move(clientProxy.DefaultItemView.ViewColumns.IndexOf(myLatestPeriodEndColumn), 1);
			// Only indices 0 and 1 stay visible, that is, the first column and the
			// MyLatestPeriodEnd column just moved next to it.
			for(var c = 0; c < clientProxy.DefaultItemView.ViewColumns.Count; c++)
			{
				clientProxy.DefaultItemView.ViewColumns[c].IsVisible = c <= 1;
			}
			// Sorting by index 1 in descending order puts the item with the most recent
			// MyLatestPeriodEnd at the top.
			clientProxy.DefaultItemView.SortColumnIndex = 1;
			clientProxy.DefaultItemView.SortDescending = true;
			// LastTemporalUpdate is set to the current UTC time at second granularity before the
			// temporal refresh that follows.
			clientProxy.LastTemporalUpdate = DateTime.UtcNow.ApplyGranularity(TemporalGranularity.Second);
			await clientProxy.UpdateTemporalPropertiesAsync(false).ConfigureAwait(false);
			// Entity property change events are turned on only as the last step, after loading,
			// the default views and the temporal refresh are done.
			clientProxy.AreEntityPropertyChangeEventsEnabled = true;
		}
	}
}
#pragma warning restore CS1998
