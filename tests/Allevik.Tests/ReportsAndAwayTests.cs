/*
 * Drives the client proxy's reporting and presence features against a Core seeded with one person
 * and two items, Alpha and Beta. Time slices are written straight into the Core as periods.
 * Graphs, the gap detector, exports, away-and-return prompts, reminders and clock changes are then
 * checked through the proxy. Many effects arrive on the proxy's background passes, so tests poll
 * with Until or wait a fixed delay. Core is an instance field set by StartAsync and read
 * afterwards by PeriodsAsync and the assertions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Allevik.Client;
using Allevik.Client.Management;
using Allevik.Client.Reports;
using Allevik.Client.Views;
using Allevik.Client.Views.Entities;
using Allevik.Entities;
using Xunit;

namespace Allevik.Tests
{
	public class ReportsAndAwayTests
	{
		/// <summary>
		/// A fixed UTC start for the slices. The excluded-day test expects its date to fall on a
		/// Wednesday.
		/// </summary>
		private static readonly DateTime T0 = new DateTime(2024, 5, 1, 9, 0, 0, DateTimeKind.Utc);
		/// <summary>
		/// The ids are fresh for each test instance.
		/// </summary>
		private readonly Guid Ann = Guid.NewGuid(), A = Guid.NewGuid(), B = Guid.NewGuid();
		private Transactor Core;

		private async Task<IClientProxy> StartAsync(ChangeSet data = null, Action<ClientProxyConfiguration> configure = null)
		{
			// Each call replaces Core, so a test that starts twice, like the loop further down,
			// reads only the latest Core.
			Core = await new Core().StartFlowStackAsync();
			// The caller's data is merged with the base set of one person and two items. Merge
			// receives null when no data is passed, and passing Alpha's id again renames that
			// item.
			await Core.ApplyChangesAsync(ChangeSet.Merge(new ChangeSet(
				createOrUpdatePeople: new Dictionary<Guid, Person> { [Ann] = new Person("Ann") },
				createOrUpdateItems: new Dictionary<Guid, Item> { [A] = new Item("Alpha"), [B] = new Item("Beta") }), data));
			var config = new ClientProxyConfiguration(null) { PersonId = Ann, UserMode = UserMode.Single };
			// The configure hook runs after the defaults are set, so it can override them.
			configure?.Invoke(config);
			return await ClientProxy.CreateAsync(Core, config);
		}

		/// <summary>
		/// Each tuple becomes a period for the single person, keyed by the tuple's id. The Period
		/// constructor takes the end first, then the start.
		/// </summary>
		private ChangeSet Slices(params (Guid id, Guid item, DateTime start, DateTime end)[] slices) => new ChangeSet(createOrUpdatePeriods: slices.ToDictionary(s => s.id, s => new ItemPersonCorrelation<Period>(s.item, Ann, new Period(s.end, s.start, null))));

		/// <summary>
		/// Ordered by start so that tests can index periods chronologically.
		/// </summary>
		private async Task<List<ItemPersonCorrelation<Period>>> PeriodsAsync() => (await Core.SnapshotAsync()).Periods.Values.OrderBy(p => p.CorrelatedEntity.Start).ToList();

		[Fact]
		public async Task AGraphShowsTheHoursPerItem()
		{
			// Alpha gets 1 h plus 0.5 h = 1.5 h and Beta gets 2 h, for 3.5 h in total.
			var proxy = await StartAsync(Slices((Guid.NewGuid(), A, T0, T0.AddHours(1)), (Guid.NewGuid(), B, T0.AddHours(1), T0.AddHours(3)), (Guid.NewGuid(), A, T0.AddHours(4), T0.AddHours(4.5))));
			var graph = LightBindableGraph<IViewPeriod>.Create(await proxy.CreatePeriodViewAsync(new ViewBaseSettings { Name = "Slices" }));

			await graph.RenderAsync();

			Assert.Equal(new[] { "Alpha", "Beta" }, graph.CategoryHeaders);
			Assert.Equal(new object[] { TimeSpan.FromHours(1.5), TimeSpan.FromHours(2) }, graph.TotalSeries.DataPoints.Select(p => p.TypedValue));
			Assert.Equal(TimeSpan.FromHours(3.5), graph.TotalSeries.TypedTotalValue);
			// The CSV prints durations as h:mm:ss without a leading zero, so 1.5 h shows as
			// 1:30:00.
			Assert.Equal("Alpha,Beta,Total\r\n1:30:00,2:00:00,3:30:00", graph.GenerateCsv());
		}

		[Fact]
		public async Task TheGapBetweenTwoPeriodsIsFoundAndAssignedToAnItem()
		{
			// Two Alpha slices with an hour between them.
			var proxy = await StartAsync(Slices((Guid.NewGuid(), A, T0, T0.AddHours(1)), (Guid.NewGuid(), A, T0.AddHours(2), T0.AddHours(3))));
			var detector = BindableGapDetector.Create(proxy);
			// The included window starts at T0's local time of day and lasts three hours, covering
			// both slices and the gap.
			var from = T0.ToLocalTime().TimeOfDay;
			detector.IncludeTimesOfDay = new[] { (from, from.Add(TimeSpan.FromHours(3))) };

			var gap = await GapsAsync(detector);
			Assert.Equal((T0.AddHours(1), T0.AddHours(2)), (gap.Start, gap.End));

			// Assigning the gap to Beta adds a third period that fills exactly the 1 h to 2 h
			// span.
			await new[] { gap }.AssignToItemAsync(detector, B);
			var periods = await PeriodsAsync();
			Assert.Equal(3, periods.Count);
			Assert.Equal((B, T0.AddHours(1), T0.AddHours(2)), (periods[1].ItemId, periods[1].CorrelatedEntity.Start, periods[1].CorrelatedEntity.End));
		}

		private static async Task<IBindableGap> GapsAsync(IBindableGapDetector detector)
		{
			// Polls up to 100 times at 20 ms, about two seconds, until the detector is ready and
			// has a gap. Exactly one gap must then start on T0's date.
			for (var i = 0; i < 100 && (!detector.IsReady || detector.Gaps.Count == 0); i++)
				await Task.Delay(20);
			return Assert.Single(detector.Gaps, g => g.Start.Date == T0.Date);
		}

		[Theory]
		[InlineData("assign")]
		[InlineData("discard")]
		[InlineData("same")]
		public async Task AwayAndReturnOffersEachAction(string action)
		{
			// Idle detection is off, so only the explicit SetUserIdleAsync call marks the user
			// away.
			var proxy = await StartAsync(configure: c => c.AwayOnIdle = false);
			var started = await proxy.StartTimingAsync(A, DateTime.UtcNow.AddMinutes(-30));
			// Cut to whole seconds so that the time can equal the prompt's TimeLeft exactly.
			var left = DateTime.UtcNow.AddMinutes(-20).ApplyGranularity(TemporalGranularity.Second);
			await proxy.SetUserIdleAsync(left);
			await proxy.ProcessPendingChangesAsync();
			// The timing state follows on the proxy's next temporal pass.
			await Until(() => proxy.TimingPeriod == null);
			await proxy.SetUserActiveAsync();
			var prompt = proxy.CurrentActionableReturnFromAway;
			Assert.Equal((started, left), (prompt.PeriodLastTimed.Id, prompt.TimeLeft));

			// Each action name maps to one prompt method.
			await (action == "assign" ? prompt.AssignToItemIdAsync(B) : action == "discard" ? prompt.DiscardAsync() : prompt.SaveAsSameItemTimedAsync());
			await proxy.ProcessPendingChangesAsync();
			Assert.Null(proxy.CurrentActionableReturnFromAway);
			Assert.True(prompt.IsDisposed);
			// In all three cases timing resumes on Alpha.
			await Until(() => proxy.TimingItem?.Id == A);
			// Picks periods spanning from the leave time through the return time: Beta for assign,
			// Alpha for same, and none for discard.
			var away = (await PeriodsAsync()).Where(p => p.CorrelatedEntity.Start <= left && p.CorrelatedEntity.End >= prompt.TimeReturned).Select(p => p.ItemId);
			Assert.Equal(action == "assign" ? new[] { B } : action == "same" ? new[] { A } : new Guid[0], away);
		}

		[Fact]
		public async Task AViewIsExportedInEachFormat()
		{
			// The replaced name holds a comma, quotes, braces and an accented letter, so each
			// format's escaping shows up.
			var proxy = await StartAsync(new ChangeSet(createOrUpdateItems: new Dictionary<Guid, Item> { [A] = new Item("Café, \"big\" {x}") }));
			var view = await proxy.CreateItemViewAsync(new ViewBaseSettings { Name = "Items" });
			var formats = view.GenerateAllFormats(true, new[] { A });

			Assert.Equal("Name,Total Time Slice Duration\r\n\"Café, \"\"big\"\" {x}\",00:00:00", formats["Csv"]);
			Assert.Equal("Name\tTotal Time Slice Duration\r\nCafé, \"big\" {x}\t00:00:00", formats["Tsv"]);
			Assert.Equal("<table><thead><tr><th>Name</th><th>Total Time Slice Duration</th></tr></thead><tbody><tr><td>Caf&#233;, &quot;big&quot; {x}</td><td>00:00:00</td></tr></tbody></table>", formats["Html"]);
			// Line endings are normalized before the RTF is compared.
			Assert.Equal("{\\rtf1\\ansi\\deff0{\\fonttbl{\\f0 Calibri;}}\n\\trowd\\cellx2000\\cellx4000\n\\pard\\intbl Name\\cell\n\\pard\\intbl Total Time Slice Duration\\cell\n\\row\n"
				+ "\\trowd\\cellx2000\\cellx4000\n\\pard\\intbl Caf\\u233?, \"big\" \\{x\\}\\cell\n\\pard\\intbl 00:00:00\\cell\n\\row\n}", formats["Rtf"].Replace("\r\n", "\n"));
		}

		[Fact]
		public async Task DelineatedSeriesCarryTheirOwnRowsAndTheTotalComesLast()
		{
			// Alpha works 1 h on T0's day and Beta 2 h a day later, so each series has one
			// non-zero date.
			var proxy = await StartAsync(Slices((Guid.NewGuid(), A, T0, T0.AddHours(1)), (Guid.NewGuid(), B, T0.AddDays(1), T0.AddDays(1).AddHours(2))));
			var graph = LightBindableGraph<IViewPeriod>.Create(await proxy.CreatePeriodViewAsync(new ViewBaseSettings { Name = "Slices" }));
			// Series are split by item name and categories by date. AddConfiguration saves these
			// choices under a name.
			graph.SeriesDelineationChoice = graph.DelineationChoices.Single(c => c.Name == "Work Item Name");
			graph.CategoryDelineationChoice = graph.DelineationChoices.Single(c => c.Name == "Date");
			graph.DelineateSeries = true;
			graph.AddConfiguration("By item", "Bar", true);

			await graph.RenderAsync();

			Assert.Equal(new[] { "Alpha", "Beta" }, graph.Series.Select(s => s.Name));
			// SeriesWithTotal adds the Total series to the two item series.
			Assert.Equal(3, graph.SeriesWithTotal.Count);
			var csv = graph.GenerateCsv().Split("\r\n");
			// The header row is skipped. Each row is a series, then one column per date, then that
			// series' total.
			Assert.Equal(new[] { "Alpha,1:00:00,0:00:00,1:00:00", "Beta,0:00:00,2:00:00,2:00:00", "Total,1:00:00,2:00:00,3:00:00" }, csv.Skip(1));
			var saved = Assert.Single(graph.Configurations);
			// The saved configuration stores the property name ItemName, not the display name.
			Assert.Equal(("By item", "ItemName", true), (saved.Name, saved.SeriesDelineationPropertyName, saved.MultipleSeries));
			// Deleting by name ignores case.
			graph.DeleteConfiguration("BY ITEM");
			Assert.Empty(graph.Configurations);
		}

		[Fact]
		public async Task TheLiveGraphRendersByItselfAndFollowsChanges()
		{
			var proxy = await StartAsync(Slices((Guid.NewGuid(), A, T0, T0.AddHours(1))));
			// BindableGraph renders without a RenderAsync call, and its totals are compared in
			// ticks.
			var graph = BindableGraph<IViewPeriod>.Create(await proxy.CreatePeriodViewAsync(new ViewBaseSettings { Name = "Slices" }));
			await Until(() => graph.TotalSeries?.TotalValue == TimeSpan.FromHours(1).Ticks);

			// A Beta slice written straight into the Core reaches the graph once the proxy
			// processes pending changes.
			await Core.ApplyChangesAsync(Slices((Guid.NewGuid(), B, T0.AddHours(1), T0.AddHours(3))));
			await proxy.ProcessPendingChangesAsync();
			await Until(() => graph.TotalSeries?.TotalValue == TimeSpan.FromHours(3).Ticks);
			Assert.Equal(new[] { "Alpha", "Beta" }, graph.CategoryHeaders);
		}

		private static async Task Until(Func<bool> condition)
		{
			// Polls up to 150 times at 20 ms, about three seconds, then asserts once more so that
			// a timeout fails the test.
			for (var i = 0; i < 150 && !condition(); i++)
				await Task.Delay(20);
			Assert.True(condition());
		}

		[Fact]
		public async Task AGapOnAnExcludedDayIsNotFoundAndAGapBetweenSlicesOfTheItemJoinsThem()
		{
			Guid first = Guid.NewGuid(), second = Guid.NewGuid();
			// Two Alpha slices with a one-hour gap. Their ids are kept to check which one survives
			// the join.
			var proxy = await StartAsync(Slices((first, A, T0, T0.AddHours(1)), (second, A, T0.AddHours(2), T0.AddHours(3))));
			var detector = BindableGapDetector.Create(proxy);
			var from = T0.ToLocalTime().TimeOfDay;
			detector.IncludeTimesOfDay = new[] { (from, from.Add(TimeSpan.FromHours(3))) };
			var gap = await GapsAsync(detector);

			// Excluding Wednesday, T0's weekday, removes the gap on T0's date.
			detector.IncludeWednesday = false;
			await Until(() => detector.IsReady && detector.Gaps.All(g => g.Start.Date != T0.Date));
			Assert.DoesNotContain(DayOfWeek.Wednesday, detector.IncludeDaysOfWeek);

			// The gap was taken before the exclusion. Assigning it to the item of both neighbours
			// merges all three into one period that keeps the first slice's id and spans T0 to T0
			// + 3 h.
			await new[] { gap }.AssignToItemAsync(detector, A);
			var joined = Assert.Single(await PeriodsAsync());
			Assert.Equal((first, T0, T0.AddHours(3)), ((await Core.SnapshotAsync()).Periods.Keys.Single(), joined.CorrelatedEntity.Start, joined.CorrelatedEntity.End));
		}

		[Fact]
		public async Task IdlenessPastTheDurationSetsAwayAndActivityReturns()
		{
			var idle = TimeSpan.Zero;
			// Idle time is read from a local the test changes, and away is due once idleness
			// passes 5 minutes.
			var proxy = await StartAsync(configure: c => { c.GetUserIdleTime = () => idle; c.AwayOnIdleDuration = TimeSpan.FromMinutes(5); });
			idle = TimeSpan.FromMinutes(6);
			await Until(() => proxy.UserIsAway);
			// The proxy's flag changes first, and the person's WentAway in the Core follows.
			await Until(() => Core.SnapshotAsync().Result.People[Ann].WentAway != null);

			// More idleness while already away must not change the state. The 1.5 s wait gives the
			// proxy's passes time to act.
			idle = TimeSpan.FromMinutes(7);
			await Task.Delay(1500);
			Assert.True(proxy.UserIsAway);
			// Idle time back at zero counts as activity and produces a return prompt.
			idle = TimeSpan.Zero;
			await Until(() => proxy.CurrentActionableReturnFromAway != null);
			Assert.False(proxy.UserIsAway);
			await Until(() => Core.SnapshotAsync().Result.People[Ann].WentAway == null);
		}

		[Fact]
		public async Task WithTheDefaultIdleTimeAManualAwayStaysUntilTheUserIsActive()
		{
			// No idle source is configured, so the default one is used, and a manual away must
			// last through 2.5 s of passes.
			var proxy = await StartAsync();
			await proxy.SetUserIdleAsync();
			await proxy.ProcessPendingChangesAsync();
			await Task.Delay(2500);
			Assert.True(proxy.UserIsAway);
			Assert.NotNull((await Core.SnapshotAsync()).People[Ann].WentAway);
		}

		[Fact]
		public async Task ReturningWhenNotTimingOffersTheTimeOnlyWhenConfigured()
		{
			// Runs the same scenario with and without ResolveAwayWhenLeftNotTiming, each time on a
			// fresh Core.
			foreach (var resolve in new[] { true, false })
			{
				var proxy = await StartAsync(configure: c => { c.AwayOnIdle = false; c.ResolveAwayWhenLeftNotTiming = resolve; });
				await proxy.SetUserIdleAsync(DateTime.UtcNow.AddMinutes(-10));
				await proxy.SetUserActiveAsync();
				Assert.Equal(resolve, proxy.CurrentActionableReturnFromAway != null);
				// Nothing was being timed, so any prompt has no PeriodLastTimed.
				Assert.Null(proxy.CurrentActionableReturnFromAway?.PeriodLastTimed);
			}
		}

		[Fact]
		public async Task RemindersCountOnlyTodayAndTheDomainAndFireOnce()
		{
			var now = DateTime.UtcNow.ApplyGranularity(TemporalGranularity.Second);
			int breaks = 0, workaholic = 0;
			// A 10-hour slice on T0's day, well before today, which must trigger neither reminder.
			var old = Slices((Guid.NewGuid(), A, T0, T0.AddHours(10)));
			// Thresholds of one minute within a one-hour domain mean the slice added below is
			// enough to fire both reminders.
			var proxy = await StartAsync(old, c => { c.AwayOnIdle = false; c.BreakTimeThreshold = TimeSpan.FromMinutes(1); c.WorkaholicDeterrentDomain = TimeSpan.FromHours(1); c.WorkaholicDeterrentThreshold = TimeSpan.FromMinutes(1); });
			proxy.BreakTimeTriggered += (s, e) => breaks++;
			proxy.WorkaholicDeterrentTriggered += (s, e) => workaholic++;
			await Task.Delay(1500);
			Assert.Equal((0, 0), (breaks, workaholic));

			// A Beta slice from 90 to 5 seconds ago, 85 seconds of work, which is over both
			// 1-minute thresholds.
			await Core.ApplyChangesAsync(Slices((Guid.NewGuid(), B, now.AddSeconds(-90), now.AddSeconds(-5))));
			await proxy.ProcessPendingChangesAsync();
			await Until(() => breaks == 1 && workaholic == 1);
			// Waiting longer checks that each reminder fired only once.
			await Task.Delay(1500);
			Assert.Equal((1, 1), (breaks, workaholic));
		}

		[Fact]
		public async Task AClockChangeMovesTheRunningPeriod()
		{
			var proxy = await StartAsync(configure: c => c.AwayOnIdle = false);
			var start = DateTime.UtcNow.AddMinutes(-10).ApplyGranularity(TemporalGranularity.Second);
			var period = await proxy.StartTimingAsync(A, start);
			await proxy.ProcessPendingChangesAsync();

			// Moving the clock five minutes shifts the running period's start by the same amount.
			await proxy.ClockChangedAsync(TimeSpan.FromMinutes(5));
			Assert.Equal(start.AddMinutes(5), (await Core.SnapshotAsync()).Periods[period].CorrelatedEntity.Start);
		}
	}
}
