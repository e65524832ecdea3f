/*
 * Exercises the client proxy against a live Core. Each test starts a fresh Core, seeds it with the
 * person Ann plus any test data, and builds a proxy that acts as Ann with no synchronization
 * context. Tests then drive the proxy through timing, editors, merges, views, settings and the
 * away state. They check results in two places: Core's snapshot, read directly, and the proxy's
 * own properties and views, which the tests read only after calling ProcessPendingChangesAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Allevik.Client;
using Allevik.Client.Management;
using Allevik.Client.Views;
using Allevik.Client.Views.Entities;
using Allevik.Entities;
using Xunit;

namespace Allevik.Tests
{
	/// <summary>
	/// xUnit builds a new instance for every test, so Ann and Core never carry over from one test
	/// to the next.
	/// </summary>
	public class ClientProxyTests
	{
		/// <summary>
		/// A fixed UTC anchor on a whole second. Every slice the Slice helper builds is offset from
		/// it by whole hours, so those slices stay UTC and free of fractional seconds.
		/// </summary>
		private static readonly DateTime T0 = new DateTime(2024, 5, 1, 9, 0, 0, DateTimeKind.Utc);
		/// <summary>
		/// The person the proxy acts as in every test. It is a new Guid for each test instance.
		/// </summary>
		private readonly Guid Ann = Guid.NewGuid();
		/// <summary>
		/// Set by StartAsync. SnapshotAsync and direct ApplyChangesAsync calls use it, so
		/// StartAsync must run first.
		/// </summary>
		private Transactor Core;

		// As FlatFile and the app create it: a started Core holding the person, then the proxy
		// (no away on idle, so the real-time timer leaves the away state to the tests).
		private async Task<IClientProxy> StartAsync(ChangeSet data = null)
		{
			// The Transactor returned here is the one the test later applies changes to and
			// snapshots from.
			Core = await new Core().StartFlowStackAsync();
			// Ann and the caller's data go to Core in a single merged change set, so slices or
			// assignments in the data can already name her.
			await Core.ApplyChangesAsync(ChangeSet.Merge(new ChangeSet(createOrUpdatePeople: new Dictionary<Guid, Person> { [Ann] = new Person("Ann") }), data));
			// Passing null gives the proxy no synchronization context, unlike ClientUseTests,
			// which hands it the owner thread's context.
			return await ClientProxy.CreateAsync(Core, new ClientProxyConfiguration(null) { PersonId = Ann, UserMode = UserMode.Single, AwayOnIdle = false });
		}

		/// <summary>
		/// Creates or renames items keyed by id. A repeated id among the tuples makes ToDictionary
		/// throw.
		/// </summary>
		private static ChangeSet Items(params (Guid id, string name)[] items) => new ChangeSet(createOrUpdateItems: items.ToDictionary(i => i.id, i => new Item(i.name)));

		/// <summary>
		/// Period takes the end first and the start second. For example, Slice(x, a, 0, 1) is Ann's
		/// slice on item a from T0 to T0+1h, and equal hours give a zero-length slice.
		/// </summary>
		private ChangeSet Slice(Guid id, Guid item, int startHour, int endHour, string notes = null) => new ChangeSet(createOrUpdatePeriods: new Dictionary<Guid, ItemPersonCorrelation<Period>> { [id] = new ItemPersonCorrelation<Period>(item, Ann, new Period(T0.AddHours(endHour), T0.AddHours(startHour), notes)) });

		/// <summary>
		/// Reads Core's state directly, so it does not wait for the proxy to process pending
		/// changes.
		/// </summary>
		private Task<Frame> SnapshotAsync() => Core.SnapshotAsync();

		[Fact]
		public async Task TimingStartsFollowsChangesStopsAndCreatesItemsByName()
		{
			Guid a = Guid.NewGuid(), b = Guid.NewGuid();
			var proxy = await StartAsync(Items((a, "A"), (b, "B")));

			// Started five minutes ago, so stopping ends the slice rather than deleting it.
			var period = await proxy.StartTimingAsync(a, DateTime.UtcNow.AddMinutes(-5));
			// Pending changes are processed before the proxy's timing properties are asserted.
			await proxy.ProcessPendingChangesAsync();
			Assert.Equal(period, proxy.TimingPeriod.Id);
			Assert.Equal(a, proxy.TimingItem.Id);
			Assert.NotNull(proxy.TimingDisplay);
			// Starting again on the item already being timed returns the existing period id
			// instead of creating another.
			Assert.Equal(period, await proxy.StartTimingAsync(a));

			// ChangeTimingAsync reports true and keeps the same period id, which Core then records
			// against item b.
			Assert.True(await proxy.ChangeTimingAsync(b));
			await proxy.ProcessPendingChangesAsync();
			Assert.Equal(b, proxy.TimingItem.Id);
			Assert.Equal(b, (await SnapshotAsync()).Periods[period].ItemId);

			await proxy.StopTimingAsync();
			await proxy.ProcessPendingChangesAsync();
			// After stopping, Core times no period and both of the proxy's timing properties read
			// null.
			Assert.Empty((await SnapshotAsync()).PeriodsTiming);
			Assert.Null(proxy.TimingPeriod);
			Assert.Null(proxy.TimingItem);

			// No item is named "New work", so starting by name creates one with that name and
			// times it.
			await proxy.StartTimingAsync("New work");
			await proxy.ProcessPendingChangesAsync();
			Assert.Equal("New work", proxy.TimingItem.Name);
			Assert.Equal("New work", (await SnapshotAsync()).Items[proxy.TimingItem.Id].Name);
		}

		[Fact]
		public async Task EditorsAndEntityOperationsReachCoreAndTheViews()
		{
			var proxy = await StartAsync();
			// Each editable is created from the proxy, set through its properties, and reaches
			// Core only when CommitChangesAsync runs.
			var items = await EditableItems.CreateAsync(proxy);
			items.Name = "Report";
			await items.CommitChangesAsync();
			// Single holds because StartAsync seeded no items here, so the committed item is the
			// only one.
			var report = (await SnapshotAsync()).Items.Single().Key;
			var person = await EditablePerson.CreateAsync(proxy);
			person.Name = "Bob";
			await person.CommitChangesAsync();
			var attribute = await EditableAttribute.CreateAsync(proxy);
			attribute.Name = "Priority";
			attribute.IsEnumeration = true;
			await attribute.CommitChangesAsync();
			await proxy.ProcessPendingChangesAsync();
			// The attribute's id is read from Core so the enumeration value below can be tied to
			// it.
			var priority = (await SnapshotAsync()).Attributes.Single().Key;
			var value = await EditableEnumerationValue.CreateAsync(proxy);
			// The owning attribute is picked from the editor's own list of enumerated attributes,
			// matched by the id read from Core.
			value.Attribute = value.EnumeratedAttributes.Single(e => e.Id == priority);
			value.Name = "High";
			await value.CommitChangesAsync();
			var period = await EditablePeriod.CreateAsync(proxy, null, report, Ann);
			period.Start = T0;
			period.End = T0.AddHours(1);
			await period.CommitChangesAsync();
			await proxy.ProcessPendingChangesAsync();

			var frame = await SnapshotAsync();
			Assert.Contains(frame.People.Values, p => p.Name == "Bob");
			Assert.Equal("High", frame.EnumerationValues.Values.Single().CorrelatedEntity.Name);
			Assert.Equal(T0.AddHours(1), frame.Periods.Values.Single(p => p.ItemId == report).CorrelatedEntity.End);
			// The default item view lists the new item once pending changes have been processed.
			Assert.Contains(proxy.DefaultItemView.VisibleEntities, i => i.Name == "Report");

			// One source id yields one copy with a new id, and the copy keeps the original's name.
			var copy = (await proxy.DuplicateItemsAsync(new[] { report })).Single();
			// Completion is recorded on the interest for Report: after this call that interest has
			// Complete set.
			await proxy.SetItemsCompleteAtNowAsync(report);
			await proxy.ProcessPendingChangesAsync();
			Assert.Equal("Report", (await SnapshotAsync()).Items[copy].Name);
			Assert.NotNull((await SnapshotAsync()).Interests.Values.Single(i => i.ItemId == report).CorrelatedEntity.Complete);
			// Incomplete clears Complete again. The check reads Core's snapshot, so no processing
			// step comes before it.
			await proxy.SetItemsIncompleteAsync(report);
			Assert.Null((await SnapshotAsync()).Interests.Values.Single(i => i.ItemId == report).CorrelatedEntity.Complete);

			// The deleted copy disappears from Core and, after processing, from the default item
			// view.
			await proxy.DeleteEntitiesAsync(itemIds: new[] { copy });
			await proxy.ProcessPendingChangesAsync();
			Assert.DoesNotContain(copy, (await SnapshotAsync()).Items.Keys);
			Assert.DoesNotContain(proxy.DefaultItemView.VisibleEntities, i => i.Id == copy);
		}

		[Fact]
		public async Task MergeJoinsBackToBackSlicesAndMoveRetargetsThem()
		{
			Guid a = Guid.NewGuid(), b = Guid.NewGuid(), first = Guid.NewGuid(), second = Guid.NewGuid();
			// Item a holds two back-to-back slices: first from 0 to 1h with notes x, and second
			// from 1 to 2h with notes y.
			var proxy = await StartAsync(ChangeSet.Merge(Items((a, "A"), (b, "B")), Slice(first, a, 0, 1, "x"), Slice(second, a, 1, 2, "y")));

			// Merging keeps the first id and stretches it to the second's end, T0+2h. The notes
			// are joined with one blank line between them.
			await proxy.MergePeriodsAsync(first, second);
			var frame = await SnapshotAsync();
			Assert.Equal(first, Assert.Single(frame.Periods.Keys));
			Assert.Equal(T0.AddHours(2), frame.Periods[first].CorrelatedEntity.End);
			Assert.Equal("x" + Environment.NewLine + Environment.NewLine + "y", frame.Periods[first].CorrelatedEntity.Notes);

			// The period view is created before the move, so it must take in the retargeted slice
			// through pending-change processing.
			var slices = await proxy.CreatePeriodViewAsync(new ViewBaseSettings { Name = "Slices" });
			await proxy.MovePeriodsToItemAsync(new[] { first }, b);
			await proxy.ProcessPendingChangesAsync();
			Assert.Equal(b, (await SnapshotAsync()).Periods[first].ItemId);
			Assert.Equal(b, Assert.Single(slices.VisibleEntities).ItemId);
		}

		[Fact]
		public async Task MergeJoinsTheSlicesBeforeAndAfterAndKeepsTheEndOfASliceThatHoldsAnother()
		{
			Guid a = Guid.NewGuid(), before = Guid.NewGuid(), merged = Guid.NewGuid(), after = Guid.NewGuid(), outer = Guid.NewGuid(), inner = Guid.NewGuid();
			// The slices before (0 to 1h), merged (1 to 2h) and after (2 to 3h) touch end to end.
			// Outer (5 to 8h) fully contains inner (6 to 7h).
			var proxy = await StartAsync(ChangeSet.Merge(Items((a, "A")), Slice(before, a, 0, 1, "x"), Slice(merged, a, 1, 2, "y"), Slice(after, a, 2, 3, "z"), Slice(outer, a, 5, 8), Slice(inner, a, 6, 7)));

			// Merging one id alone joins it with the slices that touch it on both sides. Before
			// absorbs merged and after, so it spans 0 to 3h with notes x, y and z.
			await proxy.MergePeriodsAsync(merged);
			// Inner lies inside outer, so the merge keeps outer's end of T0+8h rather than inner's
			// T0+7h.
			await proxy.MergePeriodsAsync(outer, inner);
			var frame = await SnapshotAsync();
			// Only before and outer remain. Both sides are sorted so dictionary order cannot
			// affect the comparison.
			Assert.Equal(new[] { before, outer }.OrderBy(id => id), frame.Periods.Keys.OrderBy(id => id));
			Assert.Equal(T0.AddHours(3), frame.Periods[before].CorrelatedEntity.End);
			Assert.Equal(string.Join(Environment.NewLine + Environment.NewLine, "x", "y", "z"), frame.Periods[before].CorrelatedEntity.Notes);
			Assert.Equal(T0.AddHours(8), frame.Periods[outer].CorrelatedEntity.End);
		}

		[Fact]
		public async Task ItemViewShowsMatchingItemsFollowsChangesAndIsMovedAndDeleted()
		{
			Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid();
			var proxy = await StartAsync(Items((a, "Report"), (b, "Meeting")));
			// The filter is Name StartsWith "Rep", so at first only a (Report) matches and b
			// (Meeting) does not.
			var reports = await proxy.CreateItemViewAsync(new ViewBaseSettings { Name = "Reports" }, new PredicateDefinition<IViewItem>(new[] { new Filter<IViewItem>(nameof(IViewItem.Name), FilterOperation.StartsWith, "Rep") }));
			var all = await proxy.CreateItemViewAsync(new ViewBaseSettings { Name = "All" });
			Assert.Equal(new[] { a }, reports.VisibleEntities.Select(i => i.Id));

			// Applied straight to Core: c is created as Report 2 and b is renamed Report 3. After
			// processing, the filtered view holds a, b and c.
			await Core.ApplyChangesAsync(Items((c, "Report 2"), (b, "Report 3")));
			await proxy.ProcessPendingChangesAsync();
			Assert.Equal(new[] { a, b, c }.OrderBy(id => id), reports.VisibleEntities.Select(i => i.Id).OrderBy(id => id));

			// Quick entry on the unfiltered view creates an item. The filtered view shows it too
			// because its name starts with "Rep".
			await all.QuickEntryAsync("Report 4");
			await proxy.ProcessPendingChangesAsync();
			Assert.Contains(reports.VisibleEntities, i => i.Name == "Report 4");

			// Views are listed in creation order, reports then all. MoveView(0, 1) puts all first,
			// and the default view is not in AllViews.
			proxy.MoveView(0, 1);
			Assert.Equal(new IViewBase[] { all, reports }, proxy.AllViews);
			// Deleting removes the view from both AllViews and ItemViews.
			proxy.DeleteItemView(reports);
			Assert.Equal(new IViewBase[] { all }, proxy.AllViews);
			Assert.Equal(new[] { all }, proxy.ItemViews);

			// Two filters on one property leave quick entry no single value: resolving drops both.
			var twice = await proxy.CreateItemViewAsync(new ViewBaseSettings { Name = "Twice" }, new PredicateDefinition<IViewItem>(new[] { new Filter<IViewItem>(nameof(IViewItem.Name), FilterOperation.StartsWith, "Rep"), new Filter<IViewItem>(nameof(IViewItem.Name), FilterOperation.EndsWith, "2") }));
			await twice.ResolveQuickEntryAmbiguousFilterAsync();
			Assert.Empty(twice.PredicateDefinition.Filters);
		}

		[Fact]
		public async Task AnotherPersonsTimeframeIsCommittedWithoutTouchingTheUsersSlices()
		{
			Guid a = Guid.NewGuid(), bob = Guid.NewGuid(), annSlice = Guid.NewGuid(), bobSlice = Guid.NewGuid();
			// Ann's slice runs from T0-1h to T0. Bob owns a slice on the same item from T0 to
			// T0+1h.
			var proxy = await StartAsync(ChangeSet.Merge(Items((a, "A")), Slice(annSlice, a, -1, 0), new ChangeSet(
				createOrUpdatePeople: new Dictionary<Guid, Person> { [bob] = new Person("Bob") },
				createOrUpdatePeriods: new Dictionary<Guid, ItemPersonCorrelation<Period>> { [bobSlice] = new ItemPersonCorrelation<Period>(a, bob, new Period(T0.AddHours(1), T0)) })));

			// The timeframe editor is opened on Bob's slice and committed unchanged. Ann's slice
			// must keep its end at T0, and Bob's slice must stay his.
			var timeframe = await EditableTimeframe.CreateAsync(proxy, bobSlice);
			await timeframe.CommitChangesAsync();

			var frame = await SnapshotAsync();
			Assert.Equal(T0, frame.Periods[annSlice].CorrelatedEntity.End);
			Assert.Equal(bob, frame.Periods[bobSlice].PersonId);
		}

		[Fact]
		public async Task DatabaseSettingsAreSetReadBackAndDeleted()
		{
			var proxy = await StartAsync();

			// The synchronous and asynchronous setters share one store: theme is written as dark
			// and then overwritten with light.
			proxy.SetDatabaseSetting("theme", "dark");
			await proxy.SetDatabaseSettingAsync("theme", "light");
			await proxy.SetDatabaseSettingAsync("week", "monday");

			Assert.Equal("light", proxy.GetDatabaseSetting("theme"));
			Assert.Equal("monday", await proxy.GetDatabaseSettingAsync("week"));
			// Two keys exist, theme and week, since the second write to theme replaced the first.
			Assert.Equal(2, proxy.GetDatabaseSettings().Count());
			// Delete returns true when the key existed and false on a repeat, and a missing key
			// then reads as null.
			Assert.True(await proxy.DeleteDatabaseSettingAsync("week"));
			Assert.False(proxy.DeleteDatabaseSetting("week"));
			Assert.Null(proxy.GetDatabaseSetting("week"));
			Assert.Single(await proxy.GetDatabaseSettingsAsync());
		}

		[Fact]
		public async Task GoingIdleEndsTheTimedSliceAndComingBackOffersTheTimeAway()
		{
			Guid a = Guid.NewGuid(), slice = Guid.NewGuid();
			// A zero-length slice at T0 is started in the same change set, so Ann is already being
			// timed when the proxy is created.
			var proxy = await StartAsync(ChangeSet.Merge(Items((a, "A")), Slice(slice, a, 0, 0), new ChangeSet(periodsStartTiming: new[] { slice })));
			await proxy.ProcessPendingChangesAsync();

			// Going idle at T0+1h sets Ann's WentAway, ends the timed slice at that same moment,
			// and stops its timing.
			await proxy.SetUserIdleAsync(T0.AddHours(1));
			var frame = await SnapshotAsync();
			Assert.Equal(T0.AddHours(1), frame.People[Ann].WentAway);
			Assert.Equal(T0.AddHours(1), frame.Periods[slice].CorrelatedEntity.End);
			Assert.Empty(frame.PeriodsTiming);

			await proxy.ProcessPendingChangesAsync();
			// Coming back clears WentAway. CurrentActionableReturnFromAway then carries T0+1h as
			// TimeLeft and the stopped slice as PeriodLastTimed.
			await proxy.SetUserActiveAsync();
			Assert.Null((await SnapshotAsync()).People[Ann].WentAway);
			Assert.Equal(T0.AddHours(1), proxy.CurrentActionableReturnFromAway.TimeLeft);
			Assert.Equal(slice, proxy.CurrentActionableReturnFromAway.PeriodLastTimed.Id);
		}

		[Fact]
		public async Task TogglingAnAttributeTurnsItsTextsIntoEnumerationValues()
		{
			Guid a = Guid.NewGuid(), b = Guid.NewGuid(), colour = Guid.NewGuid();
			// Colour is built without the enumeration flag, and both items hold the text "red" for
			// it.
			var proxy = await StartAsync(ChangeSet.Merge(Items((a, "A"), (b, "B")), new ChangeSet(
				createOrUpdateAttributes: new Dictionary<Guid, Entities.Attribute> { [colour] = new Entities.Attribute("Colour", null) },
				createOrUpdateAttributeValues: new Dictionary<AttributeObjectCompositeKey, object> { [new AttributeObjectCompositeKey(colour, a)] = "red", [new AttributeObjectCompositeKey(colour, b)] = "red" })));

			// Toggling makes Colour an enumeration and turns the two equal texts into one value,
			// "red". Every attribute value then holds that value's id.
			await proxy.ToggleAttributeEnumerationAsync(colour);

			var frame = await SnapshotAsync();
			var attribute = Assert.Single(frame.Attributes);
			Assert.True(attribute.Value.IsEnumeration);
			Assert.Equal("Colour", attribute.Value.Name);
			var red = Assert.Single(frame.EnumerationValues);
			Assert.Equal("red", red.Value.CorrelatedEntity.Name);
			Assert.All(frame.AttributeValues.Values, v => Assert.Equal(red.Key, v));
		}

		[Fact]
		public async Task DeletingYourselfIsRefusedAndDeletesNothing()
		{
			var a = Guid.NewGuid();
			var proxy = await StartAsync(Items((a, "A")));

			// The delete names both an item and Ann, the proxy's own person. The whole call
			// throws, and item a is still in Core.
			await Assert.ThrowsAsync<FunctionalException>(() => proxy.DeleteEntitiesAsync(itemIds: new[] { a }, personIds: new[] { Ann }));
			Assert.Contains(a, (await SnapshotAsync()).Items.Keys);
		}

		[Fact]
		public async Task TheProxyStartsItsProcessorAndTimerOnceAndGuardsItsSettings()
		{
			var proxy = await StartAsync();

			// The proxy returned by CreateAsync refuses a second start of its pending-changes
			// processor and of its real-time timer.
			Assert.ThrowsAny<Exception>(() => proxy.StartPendingChangesProcessor());
			await Assert.ThrowsAsync<InvalidOperationException>(() => proxy.StartRealTimeTimerAsync());
			// A timer frequency of 500 ms is out of range and throws.
			Assert.Throws<ArgumentOutOfRangeException>(() => proxy.RealTimeTimerFrequency = TimeSpan.FromMilliseconds(500));
			// Rounding values are adjusted rather than rejected: 10 ms reads back as 1 s, and 90 s
			// reads back as 1 min.
			proxy.TimingDisplayRounding = TimeSpan.FromMilliseconds(10);
			Assert.Equal(TimeSpan.FromSeconds(1), proxy.TimingDisplayRounding);
			proxy.TimingDisplayRounding = TimeSpan.FromSeconds(90);
			Assert.Equal(TimeSpan.FromMinutes(1), proxy.TimingDisplayRounding);

			// DisconnectAsync yields a task that itself returns a task. Both are awaited before
			// IsShuttingDown is read.
			await await proxy.DisconnectAsync();
			Assert.True(proxy.IsShuttingDown);
		}
	}
}
