/*
 * Creates typed views over the proxy's entity collections, deletes entities by sending a change
 * set, removes a named database settings entry, and disconnects the proxy. Each view is built
 * inside LockEntityAccessAsync and then added to its per-type list and to _AllViews. Deletion
 * refuses to delete the signed-in person, then passes the ids to
 * ChangeApplicationListener.ApplyChangesAsync. DisconnectAsync stops threads, detaches event
 * handlers and disconnects the listener if it is connected. It can also return a background task
 * that disposes monitors, live values and entity wrappers.
 */
using Nito.AsyncEx;
using Allevik.Client;
using Allevik.Client.Localization;
using Allevik.Client.Views;
using Allevik.Client.Views.Entities;
using Allevik.Entities;
using Allevik.Transport;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Attribute = Allevik.Entities.Attribute;
namespace Allevik.Client
{
	public sealed partial class ClientProxy : IClientProxy, IWrapped<ClientProxy>, INotifyPropertyChanged
	{
		/// <summary>
		/// The view is created and registered under the entity lock, so a change set being applied
		/// meets no half-made view; both lists gain the view together under ViewLock.
		/// </summary>
		public Task<IView<IViewInterest>> CreateInterestViewAsync(ViewBaseSettings baseSettings, PredicateDefinition<IViewInterest> predicateDefinition = null) => LockEntityAccessAsync(() => CreateInterestViewCoreAsync(baseSettings, predicateDefinition));
		/// <summary>
		/// The item, period and person variants follow the same pattern as the interest variant,
		/// each over its own entity collection.
		/// </summary>
		public Task<IView<IViewItem>> CreateItemViewAsync(ViewBaseSettings baseSettings, PredicateDefinition<IViewItem> predicateDefinition = null) => LockEntityAccessAsync(() => CreateItemViewCoreAsync(baseSettings, predicateDefinition));
		public Task<IView<IViewPeriod>> CreatePeriodViewAsync(ViewBaseSettings baseSettings, PredicateDefinition<IViewPeriod> predicateDefinition = null) => LockEntityAccessAsync(() => CreatePeriodViewCoreAsync(baseSettings, predicateDefinition));
		public Task<IView<IViewPerson>> CreatePersonViewAsync(ViewBaseSettings baseSettings, PredicateDefinition<IViewPerson> predicateDefinition = null) => LockEntityAccessAsync(() => CreatePersonViewCoreAsync(baseSettings, predicateDefinition));

		/// <summary>
		/// View.CreateAsync receives the matching entity collection plus AttributesById.
		/// ConfigureAwait(false) lets the continuation resume on any thread, and ViewLock keeps the
		/// list additions from interleaving with other access to those lists.
		/// </summary>
		private async Task<IView<IViewInterest>> CreateInterestViewCoreAsync(ViewBaseSettings baseSettings, PredicateDefinition<IViewInterest> predicateDefinition)
		{
			IView<IViewInterest> view = await View<IViewInterest>.CreateAsync(this, baseSettings, predicateDefinition, Interests, AttributesById).ConfigureAwait(continueOnCapturedContext: false);
			lock (ViewLock)
			{
				_InterestViews.Add(view);
				_AllViews.Add(view);
				return view;
			}
		}

		private async Task<IView<IViewItem>> CreateItemViewCoreAsync(ViewBaseSettings baseSettings, PredicateDefinition<IViewItem> predicateDefinition)
		{
			IView<IViewItem> view = await View<IViewItem>.CreateAsync(this, baseSettings, predicateDefinition, Items, AttributesById).ConfigureAwait(continueOnCapturedContext: false);
			lock (ViewLock)
			{
				_ItemViews.Add(view);
				_AllViews.Add(view);
				return view;
			}
		}

		private async Task<IView<IViewPeriod>> CreatePeriodViewCoreAsync(ViewBaseSettings baseSettings, PredicateDefinition<IViewPeriod> predicateDefinition)
		{
			IView<IViewPeriod> view = await View<IViewPeriod>.CreateAsync(this, baseSettings, predicateDefinition, Periods, AttributesById).ConfigureAwait(continueOnCapturedContext: false);
			lock (ViewLock)
			{
				_PeriodViews.Add(view);
				_AllViews.Add(view);
				return view;
			}
		}

		private async Task<IView<IViewPerson>> CreatePersonViewCoreAsync(ViewBaseSettings baseSettings, PredicateDefinition<IViewPerson> predicateDefinition)
		{
			IView<IViewPerson> view = await View<IViewPerson>.CreateAsync(this, baseSettings, predicateDefinition, People, AttributesById).ConfigureAwait(continueOnCapturedContext: false);
			lock (ViewLock)
			{
				_PersonViews.Add(view);
				_AllViews.Add(view);
				return view;
			}
		}

		/// <summary>
		/// The result of DatabaseSettings.Remove is returned while the async lock from
		/// DatabaseSettingsAccess is held. The lock is released by the using block even if Remove
		/// throws.
		/// </summary>
		private async Task<bool> RemoveDatabaseSettingsCriteriaCoreAsync(string name)
		{
			using (await DatabaseSettingsAccess.LockAsync().ConfigureAwait(continueOnCapturedContext: false))
			{
				return DatabaseSettings.Remove(name);
			}
		}

		/// <summary>
		/// A null array means no ids of that kind are deleted. personIds is passed before
		/// periodIds, which matches RemoveCoreAsync's own parameter order.
		/// </summary>
		public Task DeleteEntitiesAsync(Guid[] attributeIds = null, Guid[] enumerationValueIds = null, Guid[] interestIds = null, Guid[] itemIds = null, Guid[] periodIds = null, Guid[] personIds = null) =>
			RemoveCoreAsync(attributeIds, enumerationValueIds, interestIds, itemIds, personIds, periodIds, this);

		private static async Task RemoveCoreAsync(Guid[] attributeIds, Guid[] enumerationValueIds, Guid[] interestIds, Guid[] itemIds, Guid[] personIds, Guid[] periodIds, ClientProxy clientProxy)
		{
			// The check runs before anything is sent, so the whole deletion is rejected. For
			// example, personIds = { PersonId, X } throws, and X is not deleted either.
			if (personIds != null && personIds.Contains(clientProxy.PersonId))
			{
				throw new FunctionalException(Text.CannotDeleteYourselfMessage, Text.CannotDeleteYourselfCaption);
			}
			// Only the id-array slots of the ChangeSet are filled and every other slot is null.
			// The listener applies the set, and the proxy's own views pick up the result through
			// the applied-changes event.
			await clientProxy.ChangeApplicationListener.ApplyChangesAsync(new ChangeSet(null, null, null, null, null, null, null, attributeIds, null, enumerationValueIds, interestIds, itemIds, personIds, periodIds, null, null), false).ConfigureAwait(continueOnCapturedContext: false);
		}

		/// <summary>
		/// The outer task completes once the disconnect steps are done. The inner task is the
		/// cleanup work, or null when cleanUp is false, so callers must check for null before
		/// awaiting it.
		/// </summary>
		public async Task<Task> DisconnectAsync(bool cleanUp = true)
		{
			ShutdownThreads();
			// The registrar is fetched while the listener may still be connected, so its handler
			// can be detached afterwards. When no registrar is returned, that detach step is
			// skipped.
			TeamAgentTransactor teamAgentTransactor = await ChangeApplicationListener.GetRegistrarAsync<TeamAgentTransactor>().ConfigureAwait(continueOnCapturedContext: false);
			// The handler is removed before disconnecting, so changes applied during or after the
			// disconnect no longer reach this proxy.
			ChangeApplicationListener.ChangesAppliedAsync -= ChangeApplicationListener_ChangesAppliedAsync;
			// Disconnecting is skipped when the listener is already disconnected.
			if (ChangeApplicationListener.IsConnected)
			{
				await ChangeApplicationListener.DisconnectAsync(DisconnectReason.Intentional).ConfigureAwait(continueOnCapturedContext: false);
			}
			if (teamAgentTransactor != null)
			{
				teamAgentTransactor.PropertyChanged -= TeamAgentTransactor_PropertyChanged;
			}
			// Task.Run starts the cleanup on the thread pool right away. DisconnectAsync returns
			// without waiting for it to finish.
			return (!cleanUp) ? null : Task.Run(delegate
			{
				// The property is read into a local once, then disposed and set to null. A second
				// cleanup run therefore finds null and skips it.
				LiveAggregateValue<long> timingBasisPeriodsDuration = TimingBasisPeriodsDuration;
				if (timingBasisPeriodsDuration != null)
				{
					timingBasisPeriodsDuration.Dispose();
					TimingBasisPeriodsDuration = null;
				}
				LiveEnumerable<IViewPeriod> timingBasisPeriods = TimingBasisPeriods;
				if (timingBasisPeriods != null)
				{
					timingBasisPeriods.Dispose();
					TimingBasisPeriods = null;
				}
				// The monitored and unmonitored view sets are disposed, whereas DefaultItemView,
				// DefaultAttributeView and AllItems are only set to null.
				AllUnmonitoredViews?.Dispose();
				AllUnmonitoredViews = null;
				AllTriggeredMonitoredViews?.Dispose();
				AllTriggeredMonitoredViews = null;
				AllUntriggeredMonitoredViews?.Dispose();
				AllUntriggeredMonitoredViews = null;
				DefaultItemView = null;
				DefaultAttributeView = null;
				AllItems = null;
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
				// The first pass clears PropertyChanged handlers on the wrapped target of every
				// entity in all six collections. Any collection that is null is skipped.
				if (People != null)
				{
					foreach (IViewPerson person in People)
					{
						person.WrapTarget.ClearPropertyChangedEventHandlers();
					}
				}
				if (Attributes != null)
				{
					foreach (IViewAttribute attribute in Attributes)
					{
						attribute.WrapTarget.ClearPropertyChangedEventHandlers();
					}
				}
				if (EnumerationValues != null)
				{
					foreach (IViewEnumerationValue enumerationValue in EnumerationValues)
					{
						enumerationValue.WrapTarget.ClearPropertyChangedEventHandlers();
					}
				}
				if (Items != null)
				{
					foreach (IViewItem item in Items)
					{
						item.WrapTarget.ClearPropertyChangedEventHandlers();
					}
				}
				if (Interests != null)
				{
					foreach (IViewInterest interest in Interests)
					{
						interest.WrapTarget.ClearPropertyChangedEventHandlers();
					}
				}
				if (Periods != null)
				{
					foreach (IViewPeriod period in Periods)
					{
						period.WrapTarget.ClearPropertyChangedEventHandlers();
					}
				}
				// Disposal starts only after every handler-clearing loop has finished. It covers
				// the wrappers of periods, interests, items, enumeration values and people, in
				// that order.
				if (Periods != null)
				{
					foreach (IViewPeriod period2 in Periods)
					{
						period2.Dispose();
					}
				}
				if (Interests != null)
				{
					foreach (IViewInterest interest2 in Interests)
					{
						interest2.Dispose();
					}
				}
				if (Items != null)
				{
					foreach (IViewItem item2 in Items)
					{
						item2.Dispose();
					}
				}
				if (EnumerationValues != null)
				{
					foreach (IViewEnumerationValue enumerationValue2 in EnumerationValues)
					{
						enumerationValue2.Dispose();
					}
				}
				if (People != null)
				{
					foreach (IViewPerson person2 in People)
					{
						person2.Dispose();
					}
				}
			});
		}
	}
}
