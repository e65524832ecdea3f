/*
 * Refreshes the caller's permission state and writes interest-completion changes and item
 * deletions for ClientProxy. Each completion method takes a snapshot from
 * ChangeApplicationListener and edits the Complete field of the snapshot's interests. It then
 * collects those interests by id and applies them as one ChangeSet, skipping the apply when
 * nothing was collected. The permission refresh sets IsAdmin and ManagedPersonIds, then has every
 * view recheck quick-entry availability.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Allevik.Client.Views;
using Allevik.Client.Views.Entities;
using Allevik.Entities;
using Allevik.Transport;

namespace Allevik.Client
{
	public sealed partial class ClientProxy
		: IClientProxy, IWrapped<ClientProxy>, INotifyPropertyChanged
	{
		#region Load
		/// <summary>
		/// Admins manage every person in the team snapshot. Others manage their extrapolated
		/// supervisees, and a null or empty supervisee list leaves ManagedPersonIds null rather
		/// than empty.
		/// </summary>
		private async Task RefreshPermissionPropertiesAsync()
		{
			var transactor = await ChangeApplicationListener.GetRegistrarAsync<TeamAgentTransactor>().ConfigureAwait(false);

			IsAdmin = transactor.IsAdmin;
			if (IsAdmin)
			{
				var snapshot = await transactor.SnapshotAsync().ConfigureAwait(false);
				ManagedPersonIds = snapshot.People.Select(kv => kv.Key).ToArray();
			}
			else
			{
				var supervisees = transactor.ExtrapolatedSuperviseeIds;
				if (supervisees?.Any() == true)
				{
					ManagedPersonIds = transactor.ExtrapolatedSuperviseeIds;
				}
				else
				{
					ManagedPersonIds = null;
				}
			}

			// AllViews is iterated under ViewLock, after both permission fields are set, so each
			// view sees the new values.
			lock (ViewLock)
			{
				foreach (var view in AllViews)
				{
					view.WrapBaseTarget.UpdateQuickEntryAvailabilityAsync();
				}
			}
		}
		#endregion

		#region Transactions

		#region Complete
		public async Task SetInterestsCompleteAtLatestPeriodEndAsync(params Guid[] interestIds)
		{
			var snapshot = await ChangeApplicationListener.SnapshotAsync().ConfigureAwait(false);
			var interests = new Dictionary<Guid, ItemPersonCorrelation<Interest>>();
			foreach (var interestId in interestIds)
			{
				// Both InterestsById and snapshot.Interests are indexed directly, so an id missing
				// from either throws.
				var viewInterest = InterestsById[interestId];
				var interest = snapshot.Interests[interestId];
				var dateCompleted = viewInterest.LatestPeriodEnd;
				// Interests whose view has no LatestPeriodEnd are left out. For example, three ids
				// with one null end yield a change set of two.
				if (dateCompleted != null)
				{
					interest.CorrelatedEntity.Complete = viewInterest.LatestPeriodEnd;
					interests.Add(interestId, interest);
				}
			}

			if (interests.Any())
			{
				await ChangeApplicationListener.ApplyChangesAsync(new ChangeSet(createOrUpdateInterests: interests), false).ConfigureAwait(false);
			}
		}

		public async Task SetInterestsCompleteAtNowAsync(params Guid[] interestIds)
		{
			// Truncated to whole seconds, and shared by every interest in the call.
			var now = DateTime.UtcNow.ApplyGranularity(TemporalGranularity.Second);

			var snapshot = await ChangeApplicationListener.SnapshotAsync().ConfigureAwait(false);
			var interests = new Dictionary<Guid, ItemPersonCorrelation<Interest>>();
			foreach (var interestId in interestIds)
			{
				var interest = snapshot.Interests[interestId];
				interest.CorrelatedEntity.Complete = now;
				// Dictionary.Add throws if interestIds repeats an id, before any change is
				// applied.
				interests.Add(interestId, interest);
			}

			if (interests.Any())
			{
				await ChangeApplicationListener.ApplyChangesAsync(new ChangeSet(createOrUpdateInterests: interests), false).ConfigureAwait(false);
			}
		}

		public async Task SetInterestsIncompleteAsync(params Guid[] interestIds)
		{
			var snapshot = await ChangeApplicationListener.SnapshotAsync().ConfigureAwait(false);
			var interests = new Dictionary<Guid, ItemPersonCorrelation<Interest>>();
			foreach (var interestId in interestIds)
			{
				var interest = snapshot.Interests[interestId];
				// A null Complete marks the interest as not complete.
				interest.CorrelatedEntity.Complete = null;
				interests.Add(interestId, interest);
			}

			if (interests.Any())
			{
				await ChangeApplicationListener.ApplyChangesAsync(new ChangeSet(createOrUpdateInterests: interests), false).ConfigureAwait(false);
			}
		}
		#endregion

		#region Item/Interest Delete
		public async Task DeleteItemsAsync(Guid[] itemIds)
		{
			var snapshot = await ChangeApplicationListener.SnapshotAsync().ConfigureAwait(false);
			// The ids go straight into the change set, with the same false flag the completion
			// methods pass.
			await ChangeApplicationListener.ApplyChangesAsync(new ChangeSet(deleteItems: itemIds), false).ConfigureAwait(false);
		}
		#endregion
		#endregion
	}
}
