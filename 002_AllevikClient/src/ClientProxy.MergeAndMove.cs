/*
 * Moves Periods to an item and, when merging, folds each person's touching or overlapping Periods
 * into one. The result is a ChangeSet of updates, deletions and a Timing restart, applied through
 * ChangeApplicationListener. Both public entry points end in the private MergePeriodsAsync, which
 * reads one indexed snapshot, groups the requested Periods by person, walks them in start order
 * and builds up changes per person before a single apply call. The timer callback drains
 * PendingChanges one change set at a time under the entity access lock and then reschedules
 * itself.
 */
using Allevik.Client.Localization;
using Allevik.Entities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;


namespace Allevik.Client
{
	/// <summary>
	/// Class that acts as a proxy to the Transactor instance, to which it provides
	/// a frontend to business data interaction.
	///
	/// All access to business data from client applications should be made through
	/// this class.
	/// </summary>
	public sealed partial class ClientProxy : IClientProxy, IWrapped<ClientProxy>, INotifyPropertyChanged
	{
		/// <summary>
		/// Asynchronously moves the given Periods to the given item and applies the resulting changes.
		/// When timing changes are merged automatically, Periods of the same person that touch or overlap
		/// are consolidated, their notes are combined, and each person's current Timing is moved
		/// to the consolidated Period.
		/// </summary>
		public Task MovePeriodsToItemAsync(IEnumerable<Guid> periodIds, Guid itemId) => MergePeriodsAsync(itemId, periodIds, AutomaticallyMergeTimingChanges);

		/// <summary>
		/// Consolidates the given Periods of each item as above, whatever AutomaticallyMergeTimingChanges is.
		/// </summary>
		public async Task MergePeriodsAsync(params Guid[] periodIds)
		{
			var snapshot = await ChangeApplicationListener.SnapshotAsync().ConfigureAwait(false);
			// Ids missing from the snapshot are dropped, and the rest are grouped by their item.
			// Each item's Periods are then merged in their own call, one after another, and each
			// call takes a fresh indexed snapshot.
			foreach (var periodsOfItem in periodIds.Where(snapshot.Periods.ContainsKey).GroupBy(id => snapshot.Periods[id].ItemId))
				await MergePeriodsAsync(periodsOfItem.Key, periodsOfItem, true).ConfigureAwait(false);
		}

		private async Task MergePeriodsAsync(
			Guid itemId,
			IEnumerable<Guid> periodIds,
			bool merge
		)
		{
			ChangeSet changeset = null;
			var snapshot = await ChangeApplicationListener.IndexedSnapshotAsync().ConfigureAwait(false);
			if (merge)
			{
				// Requested Periods keyed by PersonId, each entry pairing the Period id with its
				// snapshot value; ids not found in the snapshot are skipped without error.
				Dictionary<Guid, List<(Guid, ItemPersonCorrelation<Period>)>> periodsBySender = new Dictionary<Guid, List<(
						Guid,
						ItemPersonCorrelation<Period>
						)>>();
				foreach (Guid periodId in periodIds)
				{
					if (snapshot.Periods.TryGetValue(
						periodId,
						out ItemPersonCorrelation<Period> period
						))
					{
						if (!periodsBySender.TryGetValue(
							period.PersonId,
							out List<(
								Guid,
								ItemPersonCorrelation<Period>
							)> periods
							))
						{
							periods = new List<(
								Guid,
								ItemPersonCorrelation<Period>
								)>();
							periodsBySender.Add(
								period.PersonId,
								periods
							);
						}

						periods.Add(
							(
								periodId,
								period
							)
						);
					}
				}

				foreach (KeyValuePair<Guid, List<(
					Guid,
					ItemPersonCorrelation<Period>
					)>> kvp in periodsBySender)
				{
					Dictionary<Guid, ItemPersonCorrelation<Period>> sendersTimingPeriods;
					if (snapshot.PeriodIdsByPersonId.TryGetValue(
						kvp.Key,
						out List<Guid> timingPeriodIds
						))
					{
						// Every Period the person has, used to find neighbours whose End or Start
						// exactly equals a moving Period's Start or End. An entry is removed once
						// it becomes a merge target, so it is not matched again.
						sendersTimingPeriods = timingPeriodIds.ToDictionary(
							id => id,
							id => snapshot.Periods[id]
						);
					}
					else
					{
						sendersTimingPeriods = new Dictionary<Guid, ItemPersonCorrelation<Period>>();
					}

					if (!snapshot.TimingByPersonId.TryGetValue(
						kvp.Key,
						out Guid currentSenderTimingId
						))
					{
						// Falls back to Guid.Empty when the person has no current Timing.
						currentSenderTimingId = default(Guid);
					}

					// Merge targets keyed by the id they keep, holding clones whose End and Notes
					// get extended. The FirstOrDefault checks below treat a default(Guid) key as
					// "not found".
					Dictionary<Guid, ItemPersonCorrelation<Period>> changedTimingPeriods = new Dictionary<Guid, ItemPersonCorrelation<Period>>();
					List<Guid> timingPeriodIdsToRemove = new List<Guid>();
					// Stays Guid.Empty unless the Period the current Timing is on gets absorbed;
					// it then names the surviving Period that Timing restarts on.
					Guid newTimingIdForSender = default(Guid);

					// Start order matters, because a Period can only fall inside a target built
					// from an earlier one. Example: existing A 9:00–10:00, moving B 10:00–11:00
					// and C 10:30–12:00. B has no containing target, but A ends where B starts, so
					// a clone of A becomes the target with End 11:00 and B is deleted. C starts
					// inside 9:00–11:00, so C is deleted and A's End grows to 12:00.
					foreach ((Guid Id, ItemPersonCorrelation<Period> Period) movingPeriod in kvp.Value.OrderBy(p => p.Item2.CorrelatedEntity.Start))
					{
						Guid movingPeriodId = movingPeriod.Id;
						// A period already absorbed as another's postfix is not merged a second time.
						if (timingPeriodIdsToRemove.Contains(movingPeriodId))
						{
							continue;
						}
						ItemPersonCorrelation<Period> movingTiming = movingPeriod.Period;
						// Looks for a target whose half-open range, Start inclusive and End
						// exclusive, holds this Period's Start.
						KeyValuePair<Guid, ItemPersonCorrelation<Period>> containingPair = changedTimingPeriods.FirstOrDefault(
							timingPair => timingPair.Value.CorrelatedEntity.Start <= movingTiming.CorrelatedEntity.Start &&
											timingPair.Value.CorrelatedEntity.End > movingTiming.CorrelatedEntity.Start
						);
						if (containingPair.Key != default(Guid))
						{
							// This Period is absorbed into the target. Its notes are appended
							// after a blank line, or copied if the target has none, and the Period
							// is queued for deletion.
							if (!string.IsNullOrWhiteSpace(movingTiming.CorrelatedEntity.Notes))
							{
								if (string.IsNullOrWhiteSpace(containingPair.Value.CorrelatedEntity.Notes))
								{
									containingPair.Value.CorrelatedEntity.Notes = movingTiming.CorrelatedEntity.Notes;
								}
								else
								{
									containingPair.Value.CorrelatedEntity.Notes += Environment.NewLine + Environment.NewLine + movingTiming.CorrelatedEntity.Notes;
								}
							}

							timingPeriodIdsToRemove.Add(movingPeriodId);
							if (movingPeriodId == currentSenderTimingId)
							{
								newTimingIdForSender = containingPair.Key;
							}

							// If another of the person's Periods begins exactly at the target's
							// End, it is joined too. Otherwise the target only grows when this
							// Period runs past it.
							KeyValuePair<Guid, ItemPersonCorrelation<Period>> postfixablePair = sendersTimingPeriods.FirstOrDefault(
								timingPair => timingPair.Value.CorrelatedEntity.Start == containingPair.Value.CorrelatedEntity.End
							);
							if (postfixablePair.Key != default(Guid))
							{
								containingPair.Value.CorrelatedEntity.End = postfixablePair.Value.CorrelatedEntity.End;
								if (!string.IsNullOrWhiteSpace(postfixablePair.Value.CorrelatedEntity.Notes))
								{
									if (string.IsNullOrWhiteSpace(containingPair.Value.CorrelatedEntity.Notes))
									{
										containingPair.Value.CorrelatedEntity.Notes = postfixablePair.Value.CorrelatedEntity.Notes;
									}
									else
									{
										containingPair.Value.CorrelatedEntity.Notes += Environment.NewLine + Environment.NewLine + postfixablePair.Value.CorrelatedEntity.Notes;
									}
								}

								timingPeriodIdsToRemove.Add(postfixablePair.Key);
								if (postfixablePair.Key == currentSenderTimingId)
								{
									newTimingIdForSender = containingPair.Key;
								}
							}
							else if (movingTiming.CorrelatedEntity.End > containingPair.Value.CorrelatedEntity.End)
							{
								containingPair.Value.CorrelatedEntity.End = movingTiming.CorrelatedEntity.End;
							}
						}
						else
						{
							// Nothing holds this Start, so look for a Period of the same person
							// that ends exactly where this one starts.
							KeyValuePair<Guid, ItemPersonCorrelation<Period>> prefixablePair = sendersTimingPeriods.FirstOrDefault(
								timingPair => timingPair.Value.CorrelatedEntity.End == movingTiming.CorrelatedEntity.Start
							);
							if (prefixablePair.Key != default(Guid))
							{
								// Note that, because the user may not be synchronized to any merge data previously received
								// for this timing data, we should NOT alter the id of the timing period in question
								ItemPersonCorrelation<Period> cloned = prefixablePair.Value.Clone();
								// The earlier Period becomes the target under its own id and
								// leaves the neighbour lookup. The moving Period is folded into it
								// and deleted.
								changedTimingPeriods.Add(
									prefixablePair.Key,
									cloned
								);
								sendersTimingPeriods.Remove(prefixablePair.Key);
								if (!string.IsNullOrWhiteSpace(movingTiming.CorrelatedEntity.Notes))
								{
									if (string.IsNullOrWhiteSpace(cloned.CorrelatedEntity.Notes))
									{
										cloned.CorrelatedEntity.Notes = movingTiming.CorrelatedEntity.Notes;
									}
									else
									{
										cloned.CorrelatedEntity.Notes += Environment.NewLine + Environment.NewLine + movingTiming.CorrelatedEntity.Notes;
									}
								}

								timingPeriodIdsToRemove.Add(movingPeriodId);
								if (movingPeriodId == currentSenderTimingId)
								{
									newTimingIdForSender = prefixablePair.Key;
								}

								// A Period starting where the moving one ends is joined as well,
								// and the target takes that Period's End. Otherwise the target
								// ends where the moving Period ends.
								KeyValuePair<Guid, ItemPersonCorrelation<Period>> postfixablePair = sendersTimingPeriods.FirstOrDefault(
									timingPair => timingPair.Value.CorrelatedEntity.Start == movingTiming.CorrelatedEntity.End
								);
								if (postfixablePair.Key != default(Guid))
								{
									cloned.CorrelatedEntity.End = postfixablePair.Value.CorrelatedEntity.End;
									if (!string.IsNullOrWhiteSpace(postfixablePair.Value.CorrelatedEntity.Notes))
									{
										if (string.IsNullOrWhiteSpace(cloned.CorrelatedEntity.Notes))
										{
											cloned.CorrelatedEntity.Notes = postfixablePair.Value.CorrelatedEntity.Notes;
										}
										else
										{
											cloned.CorrelatedEntity.Notes += Environment.NewLine + Environment.NewLine + postfixablePair.Value.CorrelatedEntity.Notes;
										}
									}

									timingPeriodIdsToRemove.Add(postfixablePair.Key);
									if (postfixablePair.Key == currentSenderTimingId)
									{
										newTimingIdForSender = prefixablePair.Key;
									}
								}
								else
								{
									cloned.CorrelatedEntity.End = movingTiming.CorrelatedEntity.End;
								}
							}
							else
							{
								// With no neighbour before it, the moving Period itself becomes a
								// target, reassigned to itemId and kept under its own id.
								ItemPersonCorrelation<Period> newChangedTimingPeriod = movingPeriod.Period.Clone();
								newChangedTimingPeriod.ItemId = itemId;
								changedTimingPeriods.Add(
									movingPeriodId,
									newChangedTimingPeriod
								);
								sendersTimingPeriods.Remove(movingPeriodId);

								// Joins a Period that starts exactly at the new target's End, in
								// the same way as the branches above.
								KeyValuePair<Guid, ItemPersonCorrelation<Period>> postfixablePair = sendersTimingPeriods.FirstOrDefault(
									timingPair => timingPair.Value.CorrelatedEntity.Start == newChangedTimingPeriod.CorrelatedEntity.End
								);
								if (postfixablePair.Key != default(Guid))
								{
									newChangedTimingPeriod.CorrelatedEntity.End = postfixablePair.Value.CorrelatedEntity.End;
									if (!string.IsNullOrWhiteSpace(postfixablePair.Value.CorrelatedEntity.Notes))
									{
										if (string.IsNullOrWhiteSpace(newChangedTimingPeriod.CorrelatedEntity.Notes))
										{
											newChangedTimingPeriod.CorrelatedEntity.Notes = postfixablePair.Value.CorrelatedEntity.Notes;
										}
										else
										{
											newChangedTimingPeriod.CorrelatedEntity.Notes += Environment.NewLine + Environment.NewLine + postfixablePair.Value.CorrelatedEntity.Notes;
										}
									}

									timingPeriodIdsToRemove.Add(postfixablePair.Key);
									if (postfixablePair.Key == currentSenderTimingId)
									{
										newTimingIdForSender = movingPeriodId;
									}
								}
							}
						}
					}

					// Each person's updates, deletions and Timing restart are merged into the one
					// ChangeSet shared across all persons.
					if (changedTimingPeriods.Count > 0)
					{
						changeset = ChangeSet.Merge(
							changeset,
							new ChangeSet(
								createOrUpdatePeriods: changedTimingPeriods
							)
						);
					}

					if (timingPeriodIdsToRemove.Count > 0)
					{
						changeset = ChangeSet.Merge(
							changeset,
							new ChangeSet(
								deletePeriods: timingPeriodIdsToRemove
							)
						);
					}

					// Asks for Timing to start on the surviving Period when the person's current
					// Timing was on a Period that is being deleted.
					if (newTimingIdForSender != default(Guid))
					{
						changeset = ChangeSet.Merge(
							changeset,
							new ChangeSet(
								periodsStartTiming: new[] { newTimingIdForSender }
							)
						);
					}
				}
			}
			else
			{
				// Without merging, each found Period is cloned with its ItemId set to itemId and
				// written back under its own id. No deletions or Timing changes are made.
				Dictionary<Guid, ItemPersonCorrelation<Period>> periodsToSplit = new Dictionary<Guid, ItemPersonCorrelation<Period>>();
				foreach (Guid periodId in periodIds)
				{
					if (snapshot.Periods.TryGetValue(
						periodId,
						out ItemPersonCorrelation<Period> period
						))
					{
						ItemPersonCorrelation<Period> cloned = period.Clone();
						cloned.ItemId = itemId;
						periodsToSplit.Add(
							periodId,
							cloned
						);
					}
				}

				if (periodsToSplit.Count > 0)
				{
					changeset = new ChangeSet(
						createOrUpdatePeriods: periodsToSplit
					);
				}
			}

			// changeset being null happens if it would be empty; let's avoid needless work
			if (changeset?.IsEmpty == false)
			{
				await ChangeApplicationListener.ApplyChangesAsync(
					changeset,
					false
				).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Takes the next pending change set, if any, and applies it under the entity access lock;
		/// reschedules the pending changes processor afterwards.
		/// </summary>
		private async void ProcessPendingChanges(object state)
		{
			// This runs as a timer callback. Being async void, it has no caller to receive an
			// escaping exception, so failures go to OnUnhandledBackgroundOperationException
			// instead.
			try
			{
				try
				{
					// Returning here skips rescheduling, so processing stops once shutdown begins;
					// the outer finally still signals.
					if (IsShuttingDown)
					{
						return;
					}

					if (PendingChanges.IsEmpty)
					{
						try
						{
							// With nothing pending, check again in 100 ms, using Timeout.Infinite
							// as the period so the callback is scheduled once.
							// ObjectDisposedException is ignored in case the processor has already
							// been disposed.
							PendingChangesProcessor?.Change(100, Timeout.Infinite);
						}
						catch (ObjectDisposedException)
						{
						}
					}
					else
					{
						try
						{
							// IsReceiving marks the span in which one change set is applied under
							// the entity access lock. The finally clears it even if the apply
							// throws.
							IsReceiving = true;
							await LockEntityAccessAsync(ApplyNextPendingChangeSetAsync);
						}
						finally
						{
							IsReceiving = false;
							try
							{
								// After a change set the next pass is due at once, so a backlog is
								// drained one set per pass.
								PendingChangesProcessor?.Change(0, Timeout.Infinite);
							}
							catch (ObjectDisposedException)
							{
							}
						}
					}
				}
				catch (Exception e)
				{
					OnUnhandledBackgroundOperationException(new BackgroundExceptionEventArgs(e));
				}
			}
			finally
			{
				// Set followed by Reset signals that this pass has ended and leaves the event
				// unset for the next one. It runs on every exit path, including the shutdown
				// return.
				PendingChangesProcessingClear.Set();
				PendingChangesProcessingClear.Reset();
			}
		}
	}
}
