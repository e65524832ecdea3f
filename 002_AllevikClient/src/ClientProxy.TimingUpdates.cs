/*
 * Refreshes the time-dependent state of the client's view objects. TemporalizeAsync recomputes due
 * and completion offsets for interests and end offsets for periods, stretches running periods to
 * the current second, then calls UpdateTimingAsync. Offsets within the granularity horizon stay
 * exact, and their objects are kept in sets so later passes on the same local date revisit only
 * those. On a new local date, or when a set is null, every interest and period is recomputed and
 * the sets are rebuilt. UpdateTimingAsync rebuilds live duration sums when the timing selection or
 * day changes, sets TimingDisplay, and raises break-time and overwork events once per threshold
 * crossing.
 */
using Allevik;
using Allevik.Client;
using Allevik.Client.Views.Entities;
using Allevik.Entities;
using Allevik.Transport;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Timer = System.Threading.Timer;
using Nito.AsyncEx;

namespace Allevik.Client
{
	public sealed partial class ClientProxy 
		: IClientProxy, IWrapped<ClientProxy>, INotifyPropertyChanged
	{		
		private async Task TemporalizeAsync()
		{
			// Raw start time, kept only to measure how long this pass takes; the horizon
			// adjustment at the end uses it.
			DateTime Start = DateTime.UtcNow;
			// One second-granular UTC instant shared by every offset in the pass, so all views are
			// computed against the same moment.
			DateTime now = DateTime.UtcNow.ApplyGranularity(TemporalGranularity.Second);
			IndexedFrame indexedFrame = await ChangeApplicationListener.IndexedSnapshotAsync().ConfigureAwait(false);
			ProcessingFrame = indexedFrame;
			ProcessingEnumerationValueViewItemLookUp = new Dictionary<Guid, IEnumerable<IViewItem>>();
			ProcessingTime = now;

			DateTime nowDate = now.Date; DateTime localNow = now.ToLocalTime();
			// Compares local calendar dates, so the full recomputation happens at local midnight
			// rather than UTC midnight.
			bool isFirstUpdateOfTodayDate = (localNow.Date != LastTemporalUpdate.ToLocalTime().Date);
			bool resetGranularInterests = RealTimeDifferenceGranularInterests == null || isFirstUpdateOfTodayDate;
			if (resetGranularInterests)
				RealTimeDifferenceGranularInterests = new HashSet<IViewInterest>();
			// A reset pass walks every interest; otherwise only the tracked set is walked. The
			// ToList copy lets the loop remove entries from the set while iterating.
			foreach(IViewInterest interest in (!resetGranularInterests ? (IEnumerable<IViewInterest>)RealTimeDifferenceGranularInterests.ToList() : Interests))
			{
				bool wasInterestRealTimeDifferenceGranular = false;
				// Due
				if(interest.Due == null)
				{	
					if(interest.IsOverdue)
						interest.WrapTarget.IsOverdue = false;
					if(interest.TimeUntilDue != null) {
						interest.WrapTarget.TimeUntilDue = null;
						interest.WrapTarget.RecalculateDueCalendarProperties(localNow);
					}
				} else {
					// An incomplete interest is overdue once its due time is before now; a
					// completed one is overdue if it was due before it was completed.
					interest.WrapTarget.IsOverdue = interest.Due < (interest.Complete ?? now);
					TimeSpan timeUntilDue = interest.Due.Value - now;
					// Beyond the horizon the offset becomes a whole-day difference of UTC dates.
					// With a two-day horizon, a due time 5 days 3 hours ahead yields the date
					// difference, 5 or 6 days, while a due time 4 hours ahead stays exact and
					// marks the interest granular.
					if(Math.Abs(timeUntilDue.Ticks) > Math.Abs(_RealTimeDifferenceGranularityHorizon.Ticks))
					{
						timeUntilDue = interest.Due.Value.Date - nowDate;
					} else {
						wasInterestRealTimeDifferenceGranular = true;
					}
					interest.WrapTarget.TimeUntilDue = timeUntilDue;
					interest.WrapTarget.RecalculateDueCalendarProperties(localNow);
				}
				// Complete
				if(interest.Complete == null)
				{	
					if(interest.WrapTarget.TimeSinceComplete != null) {
						interest.WrapTarget.TimeSinceComplete = null;
						interest.WrapTarget.RecalculateCompleteCalendarProperties(localNow);
					}
				} else {
					TimeSpan timeSinceComplete = now - interest.Complete.Value;
					if(Math.Abs(timeSinceComplete.Ticks) > Math.Abs(_RealTimeDifferenceGranularityHorizon.Ticks))
					{
						timeSinceComplete = nowDate - interest.Complete.Value.Date;
					} else {
						wasInterestRealTimeDifferenceGranular = true;
					}
					interest.WrapTarget.TimeSinceComplete = timeSinceComplete;
					interest.WrapTarget.RecalculateCompleteCalendarProperties(localNow);
				}
				// Only reset passes add to the set; later passes only prune entries whose offsets
				// have moved beyond the horizon. Interests that move inside the horizon are picked
				// up at the next reset.
				if(wasInterestRealTimeDifferenceGranular && resetGranularInterests)
				{
					RealTimeDifferenceGranularInterests.Add(interest);
				} else if (!wasInterestRealTimeDifferenceGranular && !resetGranularInterests) {
					RealTimeDifferenceGranularInterests.Remove(interest);
				}
			}
			// Running periods are stretched to the current second before their end offsets are
			// computed below. Ids with no matching period are skipped.
			foreach(IViewPeriod period in TimedPeriodIds.Select(id => { PeriodsById.TryGetValue(id, out IViewPeriod p); return p; }).Where(p => p != null))
				period.WrapTarget.End = now;
				
			bool resetGranularPeriods = RealTimeDifferenceGranularPeriods == null || isFirstUpdateOfTodayDate;
			if(resetGranularPeriods)
				RealTimeDifferenceGranularPeriods = new HashSet<IViewPeriod>();
			foreach(IViewPeriod period in (!resetGranularPeriods ? (IEnumerable<IViewPeriod>)RealTimeDifferenceGranularPeriods.ToList() : Periods))
			{
				bool wasPeriodRealTimeDifferenceGranular = false;
				// Same horizon rule as for interests: an exact offset near the end, a whole-day
				// date difference further away.
				TimeSpan timeSinceEnd = now - period.End;
				if(Math.Abs(timeSinceEnd.Ticks) > Math.Abs(_RealTimeDifferenceGranularityHorizon.Ticks))
				{
					timeSinceEnd = nowDate - period.End.Date;
				} else {
					wasPeriodRealTimeDifferenceGranular = true;
				}
				period.WrapTarget.TimeSinceEnd = timeSinceEnd;
				period.WrapTarget.RecalculateCalendarProperties(localNow);
				// Maintains the period set the same way as the interest set: add on reset, prune
				// otherwise.
				if(wasPeriodRealTimeDifferenceGranular && resetGranularPeriods)
				{
					RealTimeDifferenceGranularPeriods.Add(period);
				} else if(!wasPeriodRealTimeDifferenceGranular && !resetGranularPeriods) {
					RealTimeDifferenceGranularPeriods.Remove(period);
				}
			}

			NotifyChangeSetApplied();

			await UpdateTimingAsync().ConfigureAwait(false);
			LastTemporalUpdate = now;

			// A pass taking 10 ms or more shrinks the horizon by one day while it exceeds a day.
			// For example, a three-day horizon and a 15 ms pass give two days, so fewer objects
			// stay on the exact path.
			if(DateTime.UtcNow - Start >= TimeSpan.FromSeconds(10*0.001) && _RealTimeDifferenceGranularityHorizon > TimeSpan.FromDays(1))
				RealTimeDifferenceGranularityHorizon -= TimeSpan.FromDays(1);
		}
	
		private async Task UpdateTimingAsync()
		{
			// Local midnight expressed in UTC; it serves as the basis date for the "today" filters
			// and for detecting a new day.
			DateTime today = DateTime.Now.Date.ToUniversalTime();
			// Picks the first running period that belongs to this person. Guid.Empty means nothing
			// is being timed.
			Guid timingPeriodId = TimedPeriodIds.Select(tpi => { PeriodsById.TryGetValue(tpi, out IViewPeriod p); return p; })
				.Where(p => p != null && p.PersonId == PersonId)
				.Select(p => p.Id).FirstOrDefault();
			IViewPeriod timingPeriod = null; if(timingPeriodId != Guid.Empty) timingPeriod = PeriodsById[timingPeriodId];

			// Rebuild when the display mode changed, when the timed period appeared, vanished or
			// changed, when the basis date is no longer today, or when the timed period now points
			// at a different item.
			if((int)TimingBasisDisplayMode != TimingDisplayMode.Id 
				|| (TimingPeriod == null && timingPeriodId != Guid.Empty
					|| TimingPeriod != null && TimingPeriod.Id != timingPeriodId
					|| (TimingBasisDate ?? today) != today
					|| timingPeriod != null && timingPeriod.WrapTarget.AssociatedItem.Id != (TimingItem?.Id ?? Guid.Empty)))
			{
				// The live collections are disposed before being replaced, so the old filter and
				// sum are released rather than left alongside the new ones.
				if(TimingBasisPeriodsDuration != null)
				{
					TimingBasisPeriodsDuration.Dispose();
					TimingBasisPeriodsDuration = null;
				}
				if(TimingBasisPeriods != null)
				{
					TimingBasisPeriods.Dispose();
					TimingBasisPeriods = null;
				}
				if(TimingBasisDate != null)
				{
					TimingBasisDate = null;
				}
				
				if(timingPeriodId == Guid.Empty)
				{
					TimingPeriod = null;
					TimingItem = null;
					TimingDisplay = null;
				}

				if((int)TimingBasisDisplayMode != TimingDisplayMode.Id)
				{
					TimingBasisDisplayMode = (Allevik.Client.TimingDisplayMode)TimingDisplayMode.Id;
				}
				
				if(timingPeriodId != Guid.Empty) 
				{
					TimingPeriod = PeriodsById[timingPeriodId];
					TimingItem = TimingPeriod.WrapTarget.AssociatedItem;
					TimingBasisDate = today;
					DateTime tomorrow = today.AddDays(1);
					Guid timingPeriodItemId = TimingPeriod.ItemId;
					switch(TimingBasisDisplayMode)
					{
						case Allevik.Client.TimingDisplayMode.AllItemsToday:
							// The predicate reads the TimingBasisDate property each time it runs,
							// and the listed property names accompany the filter.
							TimingBasisPeriods = Periods.LiveWhere(p => {
								return p.PersonId == PersonId && p.Start >= TimingBasisDate && p.End <= tomorrow;
							}, nameof(IViewPeriod.PersonId), nameof(IViewPeriod.Start), nameof(IViewPeriod.End));
							break;
						case Allevik.Client.TimingDisplayMode.CurrentItemTotal:
							TimingBasisPeriods = Periods.LiveWhere(p => p.ItemId == timingPeriodItemId, nameof(IViewPeriod.ItemId), nameof(IViewPeriod.PersonId));
							break;
						case Allevik.Client.TimingDisplayMode.CurrentItemToday:
							TimingBasisPeriods = Periods.LiveWhere(p => {
								return p.ItemId == timingPeriodItemId && p.PersonId == PersonId && p.Start >= TimingBasisDate && p.End <= tomorrow;
							}, nameof(IViewPeriod.ItemId), nameof(IViewPeriod.PersonId), nameof(IViewPeriod.Start), nameof(IViewPeriod.End));
							break;
					}
					if(TimingBasisPeriods != null)
					{
						if(TimingBasisDisplayMode == Allevik.Client.TimingDisplayMode.AllItemsToday || TimingBasisDisplayMode == Allevik.Client.TimingDisplayMode.CurrentItemToday)
						{
							// Durations are summed as ticks, so the display below turns the total
							// back into a TimeSpan.
							TimingBasisPeriodsDuration = TimingBasisPeriods.LiveSum(p => p.Duration.Ticks, nameof(IViewPeriod.Duration));
						} else {
							TimingBasisPeriodsDuration = TimingBasisPeriods.LiveSum(p => p.Duration.Ticks, nameof(IViewPeriod.Duration));
						}
					}
				}
			}

			// Null is only assigned when TimingDisplay is not already null, so an empty display is
			// left as it is.
			switch(TimingBasisDisplayMode)
			{
				case Allevik.Client.TimingDisplayMode.CurrentItemToday:
				case Allevik.Client.TimingDisplayMode.CurrentItemTotal:
				case Allevik.Client.TimingDisplayMode.AllItemsToday:
					if(TimingBasisPeriodsDuration != null)
						TimingDisplay = new TimeSpan(TimingBasisPeriodsDuration.Value);
					else if (TimingDisplay != null)
						TimingDisplay = null;
					break;
				case Allevik.Client.TimingDisplayMode.CurrentItemEstimateRemaining:
					if(TimingPeriod != null)
						TimingDisplay = TimingPeriod.EstimateRemaining;
					else if (TimingDisplay != null)
						TimingDisplay = null;
					break;
				case Allevik.Client.TimingDisplayMode.CurrentPeriod:
					if(TimingPeriod != null)
						TimingDisplay = TimingPeriod.Duration;
					else if (TimingDisplay != null)
						TimingDisplay = null;
					break;
				default:
					if(TimingDisplay != null)
						TimingDisplay = null;
					break;
			}

			// Without a real-time timer, the break-time and overwork checks below are skipped
			// entirely.
			if(RealTimeTimer == null) return;

			if(_BreakTimeThreshold != null)
			{
				IndexedFrame frame = await ChangeApplicationListener.IndexedSnapshotAsync().ConfigureAwait(false);
				
				DateTime now = DateTime.UtcNow.ApplyGranularity(TemporalGranularity.Second);
				// Totals today's clipped period time from local midnight to now. With a two-hour
				// threshold and 2 h 5 min logged, the flag is set and the event fires.
				long todayDuration = DurationBetween(frame, now.ToLocalTime().Date.ToUniversalTime(), now);

				// The flag limits the event to one firing per crossing. It clears only when the
				// total drops back to the threshold or below, which allows a later re-trigger.
				if(todayDuration > _BreakTimeThreshold.Value.Ticks && !IsBreakTimeTriggered)
				{
					IsBreakTimeTriggered = true;

					TeamAgentTransactor registrar = await ChangeApplicationListener.GetRegistrarAsync<TeamAgentTransactor>(null, false).ConfigureAwait(false);
					// The event is raised when no registrar is returned or when it reports timing
					// control; otherwise the flag is still set but the event is not raised.
					if(registrar?.HasTimingControl ?? true)
						BreakTimeTriggered?.Invoke(this, new EventArgs());
					
				} else if (todayDuration <= _BreakTimeThreshold.Value.Ticks && IsBreakTimeTriggered) {

					IsBreakTimeTriggered = false;

				}
			} else {

				// With no threshold configured, any earlier trigger is cleared.
				if(IsBreakTimeTriggered) IsBreakTimeTriggered = false;

			}

			if(_WorkaholicDeterrentDomain != null && _WorkaholicDeterrentThreshold != null)
			{
				IndexedFrame frame = await ChangeApplicationListener.IndexedSnapshotAsync().ConfigureAwait(false);

				DateTime now = DateTime.UtcNow.ApplyGranularity(TemporalGranularity.Second);
				// A sliding window ending now. For example, a seven-day domain counts clipped
				// period time from seven days before the current second.
				DateTime domainStart = now - _WorkaholicDeterrentDomain.Value;
				long durationInDomain = DurationBetween(frame, domainStart, now);

				if(durationInDomain > _WorkaholicDeterrentThreshold.Value.Ticks && !IsWorkaholicDeterrentTriggered)
				{
					IsWorkaholicDeterrentTriggered = true;

					TeamAgentTransactor registrar = await ChangeApplicationListener.GetRegistrarAsync<TeamAgentTransactor>(null, false).ConfigureAwait(false);
					if(registrar?.HasTimingControl ?? true)
						WorkaholicDeterrentTriggered?.Invoke(this, new EventArgs());
					
				} else if (durationInDomain <= _WorkaholicDeterrentThreshold.Value.Ticks && IsWorkaholicDeterrentTriggered) {
					// Clearing below the threshold re-arms the deterrent for the next crossing.
					IsWorkaholicDeterrentTriggered = false;
				}
			}
		}

		/// <summary>
		/// The ticks of the person's periods that fall between from and to.
		/// </summary>
		private long DurationBetween(IndexedFrame frame, DateTime from, DateTime to) =>
			frame.PeriodIdsByPersonId[PersonId].Select(id => PeriodsById.TryGetValue(id, out IViewPeriod p) ? p : null).Where(p => p != null)
				.Sum(p => Math.Max(0, ((p.End < to ? p.End : to) - (p.Start > from ? p.Start : from)).Ticks));
	}
}
