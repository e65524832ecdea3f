/*
 * Tunes views, refreshes time-based state with idle detection, and sends change sets either
 * through an active team session or straight to the local listener. TuneViewsAsync shrinks a
 * recent-period window until the number of periods it covers fits a bound.
 * UpdateTemporalPropertiesAsync temporalizes under the entity lock, then compares idle times to
 * mark the user away or returned. ApplyChangeSetAsync and WaitForTeamChangesRoundtripAsync use the
 * team path only while a team session is active.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Allevik.Client.Localization;
using Allevik.Client.Views;
using Allevik.Client.Views.Entities;
using Allevik.Entities;
using Allevik.Transport;

namespace Allevik.Client {

	#region ClientProxy
	public sealed partial class ClientProxy : IClientProxy, IWrapped<ClientProxy>, INotifyPropertyChanged {

		public async Task<IEnumerable<string>> TuneViewsAsync() {
			var timeSlicesSelfTuned = new List<string>();
			// With no configured maximum, int.MaxValue stands for an unlimited window, and every
			// period is counted.
			var initialMaxCalendarDaysSinceEnd = GetMaxCalendarDaysSinceEnd() ?? int.MaxValue;
			var maxCalendarDaysSinceEnd = initialMaxCalendarDaysSinceEnd;
			var calendarDaysSinceEndTargetsCount = (maxCalendarDaysSinceEnd == int.MaxValue) ? Periods.Count : Periods.Count(period => period.Start.ToLocalTime().Date >= (DateTime.Now.Date.AddDays(-maxCalendarDaysSinceEnd)));
			while (calendarDaysSinceEndTargetsCount > ViewTunerMaxBoundPeriods) {
				// Steps down to the largest target key below the current window. With keys 7, 30
				// and 90 and a window of 90 still over the bound, it tries 30, then 7. When no
				// smaller key exists, FirstOrDefault yields 0, which ends the loop with the last
				// window kept.
				var reducedMaxCalendarDaysSinceEnd = (from k in ViewTunerMaxCalendarDaysSinceEndTargets.Keys where k < maxCalendarDaysSinceEnd orderby k descending select k).FirstOrDefault();
				if (reducedMaxCalendarDaysSinceEnd == 0) break;
				maxCalendarDaysSinceEnd = reducedMaxCalendarDaysSinceEnd;
				calendarDaysSinceEndTargetsCount = Periods.Count(period => period.Start.ToLocalTime().Date >= (DateTime.Now.Date.AddDays(-maxCalendarDaysSinceEnd)));
			}

			// The throttle is set and a change announced only when the loop narrowed the window.
			// The label lookup cannot miss, because a changed window always comes from the
			// dictionary's keys.
			if (maxCalendarDaysSinceEnd != initialMaxCalendarDaysSinceEnd) {
				PeriodQuickViewThrottle = maxCalendarDaysSinceEnd;

				NotifyChangeSetApplied();
				timeSlicesSelfTuned.Add(string.Format(Text.TunedTimeSliceCount, ViewTunerMaxCalendarDaysSinceEndTargets[maxCalendarDaysSinceEnd]));
			}
			return timeSlicesSelfTuned;
		}

		private async Task UpdateTemporalPropertiesAsync(bool considerAwayDetection) {
			await LockEntityAccessAsync(async () => {
				await TemporalizeAsync().ConfigureAwait(false);
				// Cleared while the lock is held: cleared later, it could take the frame of a
				// pass that has taken the lock meanwhile.
				ProcessingFrame = default; // Note: This clears the reference to the queried items within the frame so garbage collection can reclaim it.
				ProcessingEnumerationValueViewItemLookUp = default;
			});

			if (_AwayOnIdle && considerAwayDetection) {
				var userIdleTime = GetUserIdleTime();
				var hasInvokedWhenUserReturns = false;
				// A shorter idle time than on the last pass means input happened in between.
				var userIdleTimeShrank = userIdleTime < LastUserIdleTime;
				if (userIdleTimeShrank && UserMode == UserMode.Multiple && _CanTakeTimingControl) {
					var teamAgentTransactor = await ChangeApplicationListener.GetRegistrarAsync<TeamAgentTransactor>(null, true).ConfigureAwait(false);
					// Timing control is taken only if the transactor does not already hold it, and
					// only then is the user treated as returned.
					if (hasInvokedWhenUserReturns = !teamAgentTransactor.HasTimingControl) {
						await teamAgentTransactor.TakeTimingControlAsync().ConfigureAwait(false);
					}
				}
				// Stored after the comparison so the next pass measures against this one.
				LastUserIdleTime = userIdleTime;

				if (hasInvokedWhenUserReturns) {
					_UserIsAway = false;
					OnPropertyChanged(nameof(UserIsAway));
					await SetUserActiveAsync().ConfigureAwait(false);
				} else {
					// A zero or negative duration never marks the user away. An away user is marked
					// returned only by activity, so an idle time that stays zero keeps them away.
					await SetUserIsAwayAsync((AwayOnIdleDuration > TimeSpan.Zero) && (userIdleTime >= AwayOnIdleDuration), !userIdleTimeShrank).ConfigureAwait(false);
				}
			}
		}

		public async Task ApplyChangeSetAsync(ChangeSet changeSet) {
			var teamAgentTransactor = await ChangeApplicationListener.GetRegistrarAsync<TeamAgentTransactor>(null, false).ConfigureAwait(false);
			// A missing transactor or an inactive session falls through to local application.
			if (teamAgentTransactor?.IsSessionActive ?? false) {
				BusyStatus = Text.WaitingForGrindstoneTeam;
				try {
					await teamAgentTransactor.SendChangeApplicationAsync(changeSet).ConfigureAwait(false);
					// The call returns only after the team roundtrip and the local processing of
					// pending changes have both finished.
					await teamAgentTransactor.WaitForChangesRoundtripAsync().ConfigureAwait(false);
					await WaitForPendingChangesProcessedAsync().ConfigureAwait(false);
				} finally {
					BusyStatus = null;
				}
			} else {
				await ChangeApplicationListener.ApplyChangesAsync(changeSet, false).ConfigureAwait(false);
			}
		}

		public async Task WaitForTeamChangesRoundtripAsync() {
			// The property is read once, so the null check and the call below use the same
			// listener.
			var changeApplicationListener = ChangeApplicationListener;
			if (changeApplicationListener != null) {
				var teamAgentTransactor = await changeApplicationListener.GetRegistrarAsync<TeamAgentTransactor>(null, false).ConfigureAwait(false);
				if (teamAgentTransactor != null && teamAgentTransactor.IsSessionActive) {
					await teamAgentTransactor.WaitForChangesRoundtripAsync().ConfigureAwait(false);
				}
			}
		}
	}
	#endregion
}
