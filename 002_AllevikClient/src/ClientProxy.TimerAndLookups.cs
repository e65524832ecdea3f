using Nito.AsyncEx;
using Nito.AsyncEx.Synchronous;
using Allevik.Client.Management;
using Allevik.Client.Views;
using Allevik.Client.Views.Entities;
using Allevik.Entities;
using Allevik.Transport;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Attribute = Allevik.Entities.Attribute;
using static Allevik.Extensions;

#pragma warning disable 1591

namespace Allevik.Client
{
	/// <summary>
	/// A Allevik client proxy.
	/// </summary>
	public sealed partial class ClientProxy : IClientProxy, IWrapped<ClientProxy>, INotifyPropertyChanged
	{
		/// <summary>
		/// Gets the enumerated and text attribute values for an item, caching them for later lookups.
		/// </summary>
		private static (Dictionary<Guid, Guid> enumeratedAttributeValue, Dictionary<Guid, string> textAttributeValues) GetTextAttributeValuesForItem(Guid itemId, IndexedFrame currentFrame, Dictionary<Guid, Dictionary<Guid, Guid>> allItemEnumeratedAttributeValues, Dictionary<Guid, Dictionary<Guid, string>> allItemTextAttributeValues)
		{
			Dictionary<Guid, string> result;
			// The two caches are filled together for each item, so a hit in the enumerated cache
			// implies the text cache has the same key; if they ever diverge, the indexer below
			// throws.
			if (allItemEnumeratedAttributeValues.TryGetValue(itemId, out var enumeratedAttributeValues))
				result = allItemTextAttributeValues[itemId];
			else
			{
				enumeratedAttributeValues = new Dictionary<Guid, Guid>();
				result = new Dictionary<Guid, string>();

				// Throws if the frame has no attribute-value keys for this item, and every
				// attribute and enumeration value referenced must exist in the frame.
				foreach (var attributeKey in currentFrame.AttributeValueKeysByObjectId[itemId])
				{
					var attribute = currentFrame.Attributes[attributeKey.AttributeId];

					if (attribute.IsEnumeration)
					{
						var enumerationValueId = (Guid)currentFrame.AttributeValues[attributeKey];
						// An enumerated attribute is recorded in both results: its value ID here,
						// and the enumeration value's display name in the text result.
						enumeratedAttributeValues.Add(attributeKey.AttributeId, enumerationValueId);
						result.Add(attributeKey.AttributeId, currentFrame.EnumerationValues[enumerationValueId].CorrelatedEntity.Name);
					}
					else
						result.Add(attributeKey.AttributeId, (string)currentFrame.AttributeValues[attributeKey]);
				}

				// Both caches are added only after the whole loop succeeds, so a lookup failure
				// above leaves neither cache holding a partial entry for the item.
				allItemEnumeratedAttributeValues.Add(itemId, enumeratedAttributeValues);
				allItemTextAttributeValues.Add(itemId, result);
			}

			// The returned dictionaries are the cached instances themselves; callers that modify
			// them change the cache.
			return (enumeratedAttributeValues, result);
		}

		/// <summary>
		/// Called from the real time timer.
		/// </summary>
		private async void RealTimeTimerCallback(object state)
		{
			// Checked only at entry: a shutdown that begins during the update still lets the code
			// below try to re-arm the timer, which is why disposal is tolerated there.
			if (IsShuttingDown)
				return;

			try
			{
				// This is an async void callback, so an exception escaping here would be raised on
				// no awaiting caller; it is routed to the background exception event instead.
				await UpdateTemporalPropertiesAsync(true).ConfigureAwait(false);
			}
			catch (Exception e)
			{
				OnUnhandledBackgroundOperationException(new BackgroundExceptionEventArgs(e));
			}

			try
			{
				// The timer is re-armed as one-shot only after the update has finished, so
				// callbacks never overlap; a slow update simply delays the next tick instead of
				// queueing more. A timer already disposed by shutdown is ignored.
				RealTimeTimer?.Change(_RealTimeTimerFrequency, Timeout.InfiniteTimeSpan);
			}
			catch (ObjectDisposedException)
			{
			}
		}

		/// <summary>
		/// Called when something has shut down and we should clean up.
		/// </summary>
		private void ShutdownHandler()
		{
			// Stop updating cached times
			TimingBasisPeriodsDuration?.Dispose();
			TimingBasisPeriodsDuration = null;
			TimingBasisPeriods?.Dispose();
			TimingBasisPeriods = null;

			// Dispose all monitored collections
			AllUnmonitoredViews?.Dispose();
			AllUnmonitoredViews = null;
			AllTriggeredMonitoredViews?.Dispose();
			AllTriggeredMonitoredViews = null;
			AllUntriggeredMonitoredViews?.Dispose();
			AllUntriggeredMonitoredViews = null;

			// These views were owned by the collections disposed above, so they are only
			// dereferenced here.
			DefaultItemView = null;
			DefaultAttributeView = null;
			AllItems = null;

			// Stop monitoring all wrap entities and dispose live views to release (not quite garbage collect) all entities
			AttributesMonitor?.Dispose();
			AttributesMonitor = null;
			EnumerationValuesMonitor?.Dispose();
			EnumerationValuesMonitor = null;
			InterestsMonitor?.Dispose();
			InterestsMonitor = null;
			ItemsMonitor?.Dispose();
			ItemsMonitor = null;
			PeriodsMonitor?.Dispose();
			PeriodsMonitor = null;
			PeopleMonitor?.Dispose();
			PeopleMonitor = null;

			// Unclean dispose everything (including managed live lists)
			if (People != null)
				foreach (var entry in People)
					entry.WrapTarget.ClearPropertyChangedEventHandlers();

			if (Attributes != null)
				foreach (var entry in Attributes)
					entry.WrapTarget.ClearPropertyChangedEventHandlers();

			if (EnumerationValues != null)
				foreach (var entry in EnumerationValues)
					entry.WrapTarget.ClearPropertyChangedEventHandlers();

			if (Items != null)
				foreach (var entry in Items)
					entry.WrapTarget.ClearPropertyChangedEventHandlers();

			if (Interests != null)
				foreach (var entry in Interests)
					entry.WrapTarget.ClearPropertyChangedEventHandlers();

			if (Periods != null)
				foreach (var entry in Periods)
					entry.WrapTarget.ClearPropertyChangedEventHandlers();

			// Disposal runs roughly in reverse of dependency order: periods and interests
			// reference items and people, so they go first. Attributes are only cleared of
			// handlers, not disposed.
			if (Periods != null)
				foreach (var entry in Periods)
					entry.Dispose();

			if (Interests != null)
				foreach (var entry in Interests)
					entry.Dispose();

			if (Items != null)
				foreach (var entry in Items)
					entry.Dispose();

			if (EnumerationValues != null)
				foreach (var entry in EnumerationValues)
					entry.Dispose();

			if (People != null)
				foreach (var entry in People)
					entry.Dispose();
		}

		/// <summary>
		/// Returns true if an enumeration value with the specified ID exists.
		/// </summary>
		private bool EnumerationValuesComparer(Guid id)
		{
			return EnumerationValuesById.ContainsKey(id);
		}

		/// <summary>
		/// Returns the enumeration value with the specified ID.
		/// </summary>
		private IViewEnumerationValue EnumerationValuesContributor(Guid id)
		{
			return EnumerationValuesById[id];
		}

		/// <summary>
		/// Returns true if an enumeration value with the specified ID exists.
		/// </summary>
		private bool EnumerationValuesIdComparer(Guid id)
		{
			return EnumerationValuesById.ContainsKey(id);
		}

		/// <summary>
		/// Returns the enumeration value with the specified ID.
		/// </summary>
		private IViewEnumerationValue EnumerationValuesIdContributor(Guid id)
		{
			return EnumerationValuesById[id];
		}

		/// <summary>
		/// Adds a column for the specified attribute to the specified view, using the settings of the filter property attribute.
		/// </summary>
		private void FilterPropertyAttributeToViewColumn(IViewBase view, Attribute attribute, object[] indexers, ViewPropertyAttribute filterPropertyAttribute, PropertyInfo property)
		{
			// Columns are added under the view's column lock so concurrent readers never enumerate
			// the column list while it changes.
			lock (view.ViewColumnsLock)
				view.WrapBaseTarget.InternalViewColumns.Add(WrapViewColumn(ViewColumn.Create(attribute.Name, property, filterPropertyAttribute, indexers)));
		}

		/// <summary>
		/// Returns the period with the specified id.
		/// </summary>
		private IViewPeriod GetPeriodSynchronous(Guid id)
		{
			PeriodsById.TryGetValue(id, out var period);
			return period;
		}

		/// <summary>
		/// Processes all pending changes.
		/// </summary>
		private void ProcessAllPendingChanges()
		{
			// Passing null selects no particular subset, so all pending changes are processed.
			ProcessPendingChanges(null);
		}

		/// <summary>
		/// Rebuild the hashes in the change application listener asynchronously.
		/// </summary>
		public async Task RebuildHashesAsync()
		{
			await ChangeApplicationListener.RebuildHashesAsync().ConfigureAwait(false);
			AttributesById = new Dictionary<Guid, IViewAttribute>(AttributesById);
			// Copying each lookup table into a new dictionary replaces the reference instead of
			// mutating the old instance, so code holding the previous dictionary keeps a stable
			// snapshot. The copy runs only after the listener's hash rebuild has completed.
			EnumerationValuesById = new Dictionary<Guid, IViewEnumerationValue>(EnumerationValuesById);
			InterestsById = new Dictionary<Guid, IViewInterest>(InterestsById);
			ItemsById = new Dictionary<Guid, IViewItem>(ItemsById);
			PeriodsById = new Dictionary<Guid, IViewPeriod>(PeriodsById);
			PeopleById = new Dictionary<Guid, IViewPerson>(PeopleById);
			InterestsByItemPerson = new Dictionary<(Guid itemId, Guid personId), IViewInterest>(InterestsByItemPerson);
			// This copy is shallow: the inner per-period dictionaries are the same instances as
			// before, so changes to them are seen through both the old and new tables.
			PeriodsByItemPerson = new Dictionary<(Guid itemId, Guid personId), Dictionary<Guid, IViewPeriod>>(PeriodsByItemPerson);
		}

		private IViewPeriod FindPeriod(Guid id)
		{
			PeriodsById.TryGetValue(id, out var period);
			return period;
		}

		/// <summary>
		/// Returns the period with the specified locally generated ID, or null if there is none.
		/// </summary>
		private IViewPeriod GetPeriodByTemporaryId(Guid tpi)
		{
			// The locally generated ID shares the same lookup table as server IDs, so either kind
			// resolves here.
			PeriodsById.TryGetValue(tpi, out var period);
			return period;
		}

		/// <summary>
		/// Return true if the specified IViewPeriod is a period by the current user for an item. We don't know it is on an item
		/// during the first phase so this filter predicate is necessary.
		/// </summary>
		private bool IsMyPeriodFilter(IViewPeriod p)
		{
			// A null period is rejected here instead of throwing, since the filter can see entries
			// not yet attached to an item.
			return p != null && p.PersonId == PersonId;
		}

		/// <summary>
		/// Returns a period by id from the local cache, or null if it is not there.
		/// </summary>
		private IViewPeriod GetLocalPeriod(Guid id)
		{
			if (PeriodsById.TryGetValue(id, out var period))
				return period;

			return null;
		}

		/// <summary>
		/// Returns a period synchronously, or null if it is not loaded.
		/// </summary>
		private IViewPeriod GetPeriodIfLoaded(Guid id)
		{
			if (PeriodsById.TryGetValue(id, out var period))
				return period;

			return null;
		}
	}
}
