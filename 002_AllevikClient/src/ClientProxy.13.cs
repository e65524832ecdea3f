using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Allevik.Client.Localization;
using Allevik.Entities;
using Allevik.Transport;

namespace Allevik.Client
{
	public sealed partial class ClientProxy : IClientProxy
	{
		async Task<IReadOnlyList<Guid>> IClientProxy.DuplicatePeriodsAsync(Guid[] periodIds)
		{
			Frame frame = await ((Transactor)ChangeApplicationListener).SnapshotAsync().ConfigureAwait(false);
			ChangeSet changeSet = new ChangeSet(
				null,
				null,
				null,
				null,
				null,
				null,
				periodIds.ToDictionary(periodId => Guid.NewGuid(), periodId =>
				{
					// Throws if an id is absent from the snapshot.
					Period period = frame.Periods[periodId];
					return new ItemPersonCorrelation<Entities.Period>(period.ItemId, period.PersonId,
						new Entities.Period(period.StartInstant, period.EndInstant));
				}),
				null,
				null,
				null,
				null,
				null,
				null,
				null,
				null,
				null);
			await ShowChangeSetProgressAsync(changeSet, Text.DuplicatingPeriods)
				.ConfigureAwait(false);
			return changeSet.CreateOrUpdatePeriods.Keys.ToImmutableArray();
		}

		/// <summary>
		/// Yields Guid.Empty when no period of this person matches item and both instants, nulls
		/// compared as equal.
		/// </summary>
		async Task<Guid> IClientProxy.GetPeriodIdAsync(Guid personId, Guid itemId, IndexedFrame indexedFrame, DateTime? startInstant, DateTime? endInstant)
		{
			if (indexedFrame == null)
			{
				indexedFrame = await ((Transactor)ChangeApplicationListener).IndexedSnapshotAsync().ConfigureAwait(false);
			}
			return indexedFrame.PeriodIdsByPersonId[personId]
				.FirstOrDefault(periodId =>
				{
					Period _period = indexedFrame.Periods[periodId];
					return _period.ItemId == itemId && _period.StartInstant == startInstant && _period.EndInstant == endInstant;
				}
			);
		}

		/// <summary>
		/// Returns null without taking the entity lock when the user mode is Multiple and the team
		/// registrar lacks timing control, so callers must handle a null change set.
		/// </summary>
		async Task<ChangeSet> IClientProxy.CreateChangeSetAsync(DateTime? wentAway)
		{
			ChangeSet changeSet = null;

			if (UserMode != UserMode.Multiple
				|| (await ((Transactor)ChangeApplicationListener).GetRegistrarAsync<TeamAgentTransactor>().ConfigureAwait(false)).HasTimingControl)
			{
				await LockEntityAccessAsync(
					async delegate
					{
						changeSet = ((IClientProxy)this).CreateChangeSet(wentAway);
					});
			}

			return changeSet;
		}

		/// <summary>
		/// Outside Multiple mode the change set is returned unchanged.
		/// </summary>
		async Task<ChangeSet> IClientProxy.ApplyTeamFilterAndSecurityAsync(ChangeSet changeSet)
		{
			if (UserMode == UserMode.Multiple)
			{
				TeamAgentTransactor registrar = await ((Transactor)ChangeApplicationListener).GetRegistrarAsync<TeamAgentTransactor>().ConfigureAwait(false);

				changeSet = await Security.GuaranteeVisibilityOfCreatedItemsAsync(changeSet, registrar, registrar);
			}
			return changeSet;
		}

		async Task<string> IClientProxy.GetDatabaseSettingAsync(string name)
		{
			using (await DatabaseSettingsAccess.LockAsync().ConfigureAwait(false))
			{
				return DatabaseSettings.TryGetValue(name, out var value) ? value : null;
			}
		}

		async Task<IEnumerable<KeyValuePair<string, string>>> IClientProxy.GetDatabaseSettingsAsync()
		{
			using (await DatabaseSettingsAccess.LockAsync().ConfigureAwait(false))
			{
				// The list is copied while the lock is held, so readers never enumerate the
				// dictionary after release.
				return DatabaseSettings.ToList();
			}
		}
	}
}
