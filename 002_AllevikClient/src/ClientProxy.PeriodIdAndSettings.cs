/*
 * Looks up the period id matching a person, an item and exact start and end instants in an indexed
 * frame, and reads database settings while holding an async lock.
 */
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
		internal async Task<Guid> GetPeriodIdAsync(Guid personId, Guid itemId, IndexedFrame indexedFrame, DateTime? startInstant, DateTime? endInstant)
		{
			if (indexedFrame == null)
			{
				// Without a frame from the caller, a current snapshot is taken.
				indexedFrame = await ChangeApplicationListener.IndexedSnapshotAsync().ConfigureAwait(false);
			}
			// Returns Guid.Empty when none of the person's periods matches both the item and the
			// bounds.
			return indexedFrame.PeriodIdsByPersonId[personId]
				.FirstOrDefault(periodId =>
				{
					ItemPersonCorrelation<Period> _period = indexedFrame.Periods[periodId];
					return _period.ItemId == itemId && _period.CorrelatedEntity.Start == startInstant && _period.CorrelatedEntity.End == endInstant;
				}
			);
		}

		async Task<string> IClientProxy.GetDatabaseSettingAsync(string name)
		{
			using (await DatabaseSettingsAccess.LockAsync().ConfigureAwait(false))
			{
				// A missing name yields null.
				return DatabaseSettings.TryGetValue(name, out var value) ? value : null;
			}
		}

		async Task<IEnumerable<KeyValuePair<string, string>>> IClientProxy.GetDatabaseSettingsAsync()
		{
			using (await DatabaseSettingsAccess.LockAsync().ConfigureAwait(false))
			{
				// Copies the settings inside the lock, so callers enumerate the copy after the
				// lock is released.
				return DatabaseSettings.ToList();
			}
		}
	}
}
