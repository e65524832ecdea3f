/*
 * Drives the client proxy the way the desktop program does: the proxy is created and used on one
 * owner thread. OnOwnerAsync posts each test body to that thread, and BoundedAsync puts the same
 * time limit on awaited results. StartAsync seeds Core with Ann and the test data, then creates
 * the proxy with the owner thread's context plus any settings the test changes. Tests cover quick
 * views between entity kinds, views re-filtered and deleted while another thread applies changes,
 * idle detection during a change pass, person and attribute edits, and timing by name or by
 * switching items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Allevik.Client;
using Allevik.Client.Localization;
using Allevik.Client.Management;
using Allevik.Client.Views;
using Allevik.Client.Views.Entities;
using Allevik.Entities;
using Nito.AsyncEx;
using Xunit;

namespace Allevik.Tests
{
	/// <summary>
	/// The client library as the desktop program drives it: the proxy is created and used on an
	/// owner thread with a single-thread synchronization context, as App.SynchronizationContext is
	/// in the program. Every job runs bounded in time, so a deadlock fails instead of hanging.
	/// </summary>
	public class ClientUseTests : IDisposable
	{
		/// <summary>
		/// The limit for each owner-thread job and each awaited result. It also cancels the
		/// background editing loop.
		/// </summary>
		private static readonly TimeSpan Bound = TimeSpan.FromSeconds(30);
		private readonly Guid Ann = Guid.NewGuid();
		/// <summary>
		/// The thread owns a single-threaded context, and StartAsync passes that context to the
		/// proxy's configuration.
		/// </summary>
		private readonly AsyncContextThread Ui = new AsyncContextThread();
		private Transactor Core;
		/// <summary>
		/// Set by StartAsync. Dispose uses ?. because a test can fail before the proxy exists.
		/// </summary>
		private IClientProxy Proxy;

		public void Dispose()
		{
			// The proxy's threads are shut down before the owner thread is left to end.
			Proxy?.ShutdownThreads();
			// Not joined: a thread left blocked by a deadlock must not hang the run.
			Ui.JoinAsync();
		}

		private async Task OnOwnerAsync(Func<Task> job)
		{
			// Queues the job onto the owner thread and returns a task that completes when the job
			// does.
			var run = Ui.Factory.Run(job);
			// Whichever finishes first wins. If the delay does, the assertion fails with a message
			// instead of the test hanging.
			Assert.True(await Task.WhenAny(run, Task.Delay(Bound)) == run, "The owner thread did not finish in time.");
			// Awaiting the finished job rethrows anything it threw, so assertion failures inside
			// the body surface.
			await run;
		}

		private static async Task<T> BoundedAsync<T>(Task<T> task)
		{
			// If the delay wins, the task produced no result within Bound and the assertion fails.
			Assert.True(await Task.WhenAny(task, Task.Delay(Bound)) == task, "No result in time.");
			return await task;
		}

		// As the program does: a started Core holding the person, then the proxy owned by the UI context.
		private async Task StartAsync(ChangeSet data, Action<ClientProxyConfiguration> configure = null)
		{
			Core = await new Core().StartFlowStackAsync();
			await Core.ApplyChangesAsync(ChangeSet.Merge(new ChangeSet(createOrUpdatePeople: new Dictionary<Guid, Person> { [Ann] = new Person("Ann") }), data));
			// AwayOnIdle is off by default. Configure runs before CreateAsync, so a test can
			// change any setting in time for creation.
			var config = new ClientProxyConfiguration(Ui.Context.SynchronizationContext) { PersonId = Ann, UserMode = UserMode.Single, AwayOnIdle = false };
			configure?.Invoke(config);
			Proxy = await ClientProxy.CreateAsync(Core, config);
		}

		private static ChangeSet Items(params (Guid id, string name)[] items) => new ChangeSet(createOrUpdateItems: items.ToDictionary(i => i.id, i => new Item(i.name)));

		/// <summary>
		/// Period takes the end first, so start and end are passed in swapped order. The slice gets
		/// no notes.
		/// </summary>
		private static ChangeSet Slice(Guid id, Guid item, Guid person, DateTime start, DateTime end) => new ChangeSet(createOrUpdatePeriods: new Dictionary<Guid, ItemPersonCorrelation<Period>> { [id] = new ItemPersonCorrelation<Period>(item, person, new Period(end, start, null)) });

		/// <summary>
		/// Creates an Interest between an item and a person, which the tests use as an assignment.
		/// </summary>
		private static ChangeSet Assignment(Guid id, Guid item, Guid person) => new ChangeSet(createOrUpdateInterests: new Dictionary<Guid, ItemPersonCorrelation<Interest>> { [id] = new ItemPersonCorrelation<Interest>(item, person, new Interest()) });

		// As View.QuickViewClick does: the operation on the selection, then a view committed from its settings.
		private async Task<Guid[]> QuickViewAsync<TSource, TTarget>(IView<TSource> view, string operation, params Guid[] selection) where TSource : class, IViewEntityBase where TTarget : class, IViewEntityBase
		{
			// Exactly one operation may have this name and TTarget as its target type. Single
			// throws if none or several match.
			var quickViewOperation = view.QuickViewOperations.Single(o => o.Name == operation && o.ViewEntityType == typeof(TTarget));
			// The operation's method is static and receives the selected visible entities. What it
			// returns is cast to the settings for the target view.
			var settings = (QuickViewSettings<TTarget>)quickViewOperation.MethodInfo.Invoke(null, new object[] { view.VisibleEntities.Where(e => selection.Contains(e.Id)) });
			// A new view editor is filled from those settings, and committing it returns the quick
			// view itself.
			var editable = await EditableView<TTarget>.CreateAsync(Proxy, null, settings);
			var quickViewed = (IView<TTarget>)await editable.CommitChangesAsync();
			// Ids are sorted so they compare directly with the Ids helper.
			return quickViewed.VisibleEntities.Select(e => e.Id).OrderBy(id => id).ToArray();
		}

		/// <summary>
		/// Sorts ids so expected and actual arrays match whatever order they were built in.
		/// </summary>
		private static Guid[] Ids(params Guid[] ids) => ids.OrderBy(id => id).ToArray();

		[Fact]
		public Task EachQuickViewShowsTheRelatedEntitiesAndTheThrottledTimeSlicesOnlyTheLastDays() => OnOwnerAsync(async () =>
		{
			Guid bob = Guid.NewGuid(), a = Guid.NewGuid(), b = Guid.NewGuid(), annOnA = Guid.NewGuid(), bobOnB = Guid.NewGuid(), old = Guid.NewGuid(), recent = Guid.NewGuid(), timing = Guid.NewGuid();
			// Cut to whole seconds, because Core rejects period starts that fall partway into a
			// second.
			var now = DateTime.UtcNow.ApplyGranularity(TemporalGranularity.Second);
			// Ann is assigned to Alpha and Bob to Beta. Ann has one slice on Alpha 30 days old and
			// one 1 to 2 hours old. Bob times a zero-length slice on Beta that started 30 minutes
			// ago.
			await StartAsync(ChangeSet.Merge(Items((a, "Alpha"), (b, "Beta")), new ChangeSet(createOrUpdatePeople: new Dictionary<Guid, Person> { [bob] = new Person("Bob") }),
				Assignment(annOnA, a, Ann), Assignment(bobOnB, b, bob), Slice(old, a, Ann, now.AddDays(-30).AddHours(-1), now.AddDays(-30)), Slice(recent, a, Ann, now.AddHours(-2), now.AddHours(-1)),
				Slice(timing, b, bob, now.AddMinutes(-30), now.AddMinutes(-30)), new ChangeSet(periodsStartTiming: new[] { timing })));
			var items = Proxy.DefaultItemView;
			var people = await Proxy.CreatePersonViewAsync(new ViewBaseSettings { Name = "People" });
			var assignments = await Proxy.CreateInterestViewAsync(new ViewBaseSettings { Name = "Assignments" });
			var slices = await Proxy.CreatePeriodViewAsync(new ViewBaseSettings { Name = "Slices" });

			// From items: Alpha's interests give Ann's assignment, and Alpha's periods give both
			// of Ann's slices. Active time trackers on Alpha and Beta give only Bob, who is
			// timing.
			Assert.Equal(Ids(annOnA), await QuickViewAsync<IViewItem, IViewInterest>(items, Text.QuickViewOperationInterests, a));
			Assert.Equal(Ids(old, recent), await QuickViewAsync<IViewItem, IViewPeriod>(items, Text.QuickViewOperationPeriods, a));
			Assert.Equal(Ids(bob), await QuickViewAsync<IViewItem, IViewPerson>(items, Text.QuickViewOperationActiveTimeTrackers, a, b));
			// From people: Ann gives her assignment, and Bob's only period is the one he is
			// timing.
			Assert.Equal(Ids(annOnA), await QuickViewAsync<IViewPerson, IViewInterest>(people, Text.QuickViewOperationInterests, Ann));
			Assert.Equal(Ids(timing), await QuickViewAsync<IViewPerson, IViewPeriod>(people, Text.QuickViewOperationPeriods, bob));
			// From assignments: Bob's assignment leads to Beta and to Bob, and Ann's leads to her
			// two slices.
			Assert.Equal(Ids(b), await QuickViewAsync<IViewInterest, IViewItem>(assignments, Text.QuickViewOperationItems, bobOnB));
			Assert.Equal(Ids(bob), await QuickViewAsync<IViewInterest, IViewPerson>(assignments, Text.QuickViewOperationPeople, bobOnB));
			Assert.Equal(Ids(old, recent), await QuickViewAsync<IViewInterest, IViewPeriod>(assignments, Text.QuickViewOperationPeriods, annOnA));
			// From slices: the recent slice leads to Ann's assignment and to Alpha, and the timed
			// slice leads to Bob.
			Assert.Equal(Ids(annOnA), await QuickViewAsync<IViewPeriod, IViewInterest>(slices, Text.QuickViewOperationInterests, recent));
			Assert.Equal(Ids(a), await QuickViewAsync<IViewPeriod, IViewItem>(slices, Text.QuickViewOperationItems, recent));
			Assert.Equal(Ids(bob), await QuickViewAsync<IViewPeriod, IViewPerson>(slices, Text.QuickViewOperationPeople, timing));

			// The database settings' "Only show periods from the last 7 days".
			Proxy.PeriodQuickViewThrottle = 7;
			// With a 7-day throttle, the 30-day-old slice drops out and only the recent one
			// remains.
			Assert.Equal(Ids(recent), await QuickViewAsync<IViewItem, IViewPeriod>(items, Text.QuickViewOperationPeriods, a));
		});

		[Fact]
		public Task RefilteringAndDeletingViewsOnTheOwnerThreadWhileChangesAreAppliedEnds() => OnOwnerAsync(async () =>
		{
			// Eight items all start out named Alpha.
			var ids = Enumerable.Range(0, 8).Select(i => Guid.NewGuid()).ToArray();
			await StartAsync(Items(ids.Select(id => (id, "Alpha")).ToArray()));
			PredicateDefinition<IViewItem> startsWith(string prefix) => new PredicateDefinition<IViewItem>(new[] { new Filter<IViewItem>(nameof(IViewItem.Name), FilterOperation.StartsWith, prefix) });
			// The kept view begins on prefix A. The hundred views made next, all on prefix B, are
			// each deleted in one round below.
			var view = await Proxy.CreateItemViewAsync(new ViewBaseSettings { Name = "Kept" }, startsWith("A"));
			var deleted = new List<IView<IViewItem>>();
			for (var round = 0; round < 100; round++)
				deleted.Add(await Proxy.CreateItemViewAsync(new ViewBaseSettings { Name = "Deleted" }, startsWith("B")));
			// Cancels itself after Bound, so the editing loop ends even if the rounds below stall.
			var edits = new CancellationTokenSource(Bound);
			// Another thread renames the items back and forth, so each pass moves them in and out of the views.
			var editing = Task.Run(async () =>
			{
				for (var round = 0; !edits.IsCancellationRequested; round++)
				{
					// Even rounds rename every item Beta and odd rounds rename them Alpha, always
					// all together.
					await Core.ApplyChangesAsync(Items(ids.Select(id => (id, round % 2 == 0 ? "Beta" : "Alpha")).ToArray()));
					await Task.Delay(1);
				}
			});

			// Each round the user re-filters one view and deletes another, at any point of a pass.
			foreach (var gone in deleted)
			{
				// A short delay lets applied changes interleave with the view operations.
				await Task.Delay(1);
				// Reads the view's single current prefix and switches it, A to B or B to A.
				await view.SetPredicateDefinitionAsync(startsWith(view.PredicateDefinition.Filters.Single().FilterParameter as string == "A" ? "B" : "A"));
				Proxy.DeleteItemView(gone);
			}
			edits.Cancel();
			await editing;
			// Editing has stopped, so processing what is left brings the views level with Core's
			// final state.
			await Proxy.ProcessPendingChangesAsync();
			// Every edit renamed all eight items at once, so they share one name. Filtering on
			// that prefix must therefore show all eight.
			await view.SetPredicateDefinitionAsync(startsWith((await Core.SnapshotAsync()).Items[ids[0]].Name));
			Assert.Equal(ids.Length, view.VisibleEntities.Count);
		});

		[Fact]
		public Task GoingIdleWhileAChangeIsProcessedRecordsAwayAndStopsTiming() => OnOwnerAsync(async () =>
		{
			Guid a = Guid.NewGuid(), slice = Guid.NewGuid();
			// Idle is what the proxy's idle callback returns, and calls counts how many times it
			// has been read.
			var idle = TimeSpan.Zero;
			var calls = 0;
			// Continuations run asynchronously, so completing firstTick from the callback does not
			// run the test's code on the callback's thread.
			var firstTick = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
			// One hour ago on a whole second. It is the start and end of a zero-length slice that
			// is being timed.
			var started = DateTime.UtcNow.ApplyGranularity(TemporalGranularity.Second).AddHours(-1);
			await StartAsync(ChangeSet.Merge(Items((a, "Alpha")), Slice(slice, a, Ann, started, started), new ChangeSet(periodsStartTiming: new[] { slice })), config =>
			{
				config.AwayOnIdle = true;
				config.AwayOnIdleDuration = TimeSpan.FromMinutes(5);
				// Creation reads the idle time once; the real-time timer ticks once at the start,
				// seeing the user present, and then not for an hour, so the pass of the change
				// below is the one that notices.
				config.RealTimeTimerFrequency = TimeSpan.FromHours(1);
				// The second read completes firstTick. Interlocked keeps the count exact if reads
				// come from different threads.
				config.GetUserIdleTime = () => { if (Interlocked.Increment(ref calls) == 2) firstTick.TrySetResult(true); return idle; };
			});
			// Idle jumps to one hour only after the first tick has seen the user present.
			await BoundedAsync(firstTick.Task);
			idle = TimeSpan.FromHours(1);

			// An ordinary rename starts a change pass. That pass, not a timer tick, is expected to
			// find the hour of idleness.
			await Core.ApplyChangesAsync(Items((a, "Alpha 2")));
			Frame frame;
			var until = DateTime.UtcNow + Bound;
			// Polls Core every 20 ms until WentAway is set or Bound runs out. The assertion below
			// then reports a timeout.
			while ((frame = await Core.SnapshotAsync()).People[Ann].WentAway == null && DateTime.UtcNow < until)
				await Task.Delay(20);
			Assert.NotNull(frame.People[Ann].WentAway);
			Assert.Empty(frame.PeriodsTiming);
			// The timed slice ends exactly at the recorded away time.
			Assert.Equal(frame.People[Ann].WentAway, frame.Periods[slice].CorrelatedEntity.End);
			// Later changes still reach the views.
			await Core.ApplyChangesAsync(Items((a, "Alpha 3")));
			await Proxy.ProcessPendingChangesAsync();
			Assert.Equal("Alpha 3", Assert.Single(Proxy.DefaultItemView.VisibleEntities).Name);
		});

		[Fact]
		public Task AnEditedPersonKeepsTheirAwayStateAndADuplicatedAssignmentIsRefused() => OnOwnerAsync(async () =>
		{
			Guid bob = Guid.NewGuid(), a = Guid.NewGuid(), assignment = Guid.NewGuid(), slice = Guid.NewGuid();
			// A fixed whole-second UTC time at which Bob was already away.
			var wentAway = new DateTime(2024, 5, 1, 17, 0, 0, DateTimeKind.Utc);
			// Bob is created already away, and Ann has one assignment on Alpha.
			await StartAsync(ChangeSet.Merge(Items((a, "Alpha")), new ChangeSet(createOrUpdatePeople: new Dictionary<Guid, Person> { [bob] = new Person("Bob", wentAway) }), Assignment(assignment, a, Ann)));

			// Opens the person editor on Bob's existing record.
			var person = await EditablePerson.CreateAsync(Proxy, bob);
			person.Name = "Robert";
			await person.CommitChangesAsync();
			var edited = (await Core.SnapshotAsync()).People[bob];
			// Only the name was edited, so WentAway must survive the commit. The tuple checks both
			// fields in one assertion.
			Assert.Equal(("Robert", (DateTime?)wentAway), (edited.Name, edited.WentAway));

			// Duplicating the only assignment throws, and Core still holds exactly one interest.
			await Assert.ThrowsAsync<FunctionalException>(() => Proxy.DuplicateInterestsAsync(new[] { assignment }));
			Assert.Single((await Core.SnapshotAsync()).Interests);
			// A slice view created after the refusal must still receive a slice added to Core
			// later.
			var slices = await Proxy.CreatePeriodViewAsync(new ViewBaseSettings { Name = "Slices" });
			await Core.ApplyChangesAsync(Slice(slice, a, Ann, wentAway.AddHours(-2), wentAway.AddHours(-1)));
			await Proxy.ProcessPendingChangesAsync();
			Assert.Equal(slice, Assert.Single(slices.VisibleEntities).Id);
		});

		[Fact]
		public Task ANewListPropertyOpensAViewOfOnlyItsValues() => OnOwnerAsync(async () =>
		{
			Guid colour = Guid.NewGuid(), red = Guid.NewGuid();
			// Colour is a list property, flagged by Attribute's third argument, and already holds
			// the value Red.
			await StartAsync(new ChangeSet(createOrUpdateAttributes: new Dictionary<Guid, Entities.Attribute> { [colour] = new Entities.Attribute("Colour", null, true) },
				createOrUpdateEnumerationValues: new Dictionary<Guid, AttributeCorrelation<EnumerationValue>> { [red] = new AttributeCorrelation<EnumerationValue>(colour, new EnumerationValue("Red")) }));
			var selected = new TaskCompletionSource<IViewBase>(TaskCreationOptions.RunContinuationsAsynchronously);
			// The first view the proxy asks to show completes selected. Later events change
			// nothing.
			Proxy.SelectView += (sender, e) => selected.TrySetResult(e.View);

			// Committing a new list property named Size is expected to raise SelectView with a
			// view of enumeration values.
			var size = await EditableAttribute.CreateAsync(Proxy);
			size.Name = "Size";
			size.IsEnumeration = true;
			await size.CommitChangesAsync();
			var values = (IView<IViewEnumerationValue>)await BoundedAsync(selected.Task);
			// That view is empty: Colour's Red is not shown, and Size has no values yet.
			Assert.Empty(values.VisibleEntities);
		});

		[Fact]
		public Task RenamingAPropertyRenamesItsColumnInTheDefaultItemView() => OnOwnerAsync(async () =>
		{
			var colour = Guid.NewGuid();
			await StartAsync(new ChangeSet(createOrUpdateAttributes: new Dictionary<Guid, Entities.Attribute> { [colour] = new Entities.Attribute("Colour", null) }));
			// The default item view has a column headed with the attribute's name.
			Assert.Contains(Proxy.DefaultItemView.ViewColumns, c => c.Header == "Colour");

			var attribute = await EditableAttribute.CreateAsync(Proxy, colour);
			attribute.Name = "Shade";
			await attribute.CommitChangesAsync();
			// Once the rename is processed, the header follows the new name and the old header is
			// gone.
			await Proxy.ProcessPendingChangesAsync();
			Assert.Contains(Proxy.DefaultItemView.ViewColumns, c => c.Header == "Shade");
			Assert.DoesNotContain(Proxy.DefaultItemView.ViewColumns, c => c.Header == "Colour");
		});

		[Fact]
		public Task TimingByANameWithSpacesAroundItFindsTheItem() => OnOwnerAsync(async () =>
		{
			var review = Guid.NewGuid();
			await StartAsync(Items((review, "Review code")));

			// Surrounding spaces are ignored when matching. No second item is created, and the
			// timed slice belongs to the existing one.
			await Proxy.StartTimingAsync("  Review code ");
			var frame = await Core.SnapshotAsync();
			Assert.Equal(review, Assert.Single(frame.Items).Key);
			Assert.Equal(review, frame.Periods[Assert.Single(frame.PeriodsTiming)].ItemId);
		});

		[Fact]
		public Task SwitchingTimingToAnotherItemAndBackWithinASecondLeavesOnePeriodTimingOnTheFirst() => OnOwnerAsync(async () =>
		{
			Guid a = Guid.NewGuid(), b = Guid.NewGuid();
			// Only this test switches on AutomaticallyMergeTimingChanges.
			await StartAsync(Items((a, "Alpha"), (b, "Beta")), config => config.AutomaticallyMergeTimingChanges = true);
			var now = DateTime.UtcNow.ApplyGranularity(TemporalGranularity.Second);

			// Alpha is timed from five minutes ago, then Beta is timed and Alpha timed again, both
			// at the same whole second.
			var first = await Proxy.StartTimingAsync(a, now.AddMinutes(-5));
			await Proxy.StartTimingAsync(b, now);
			// Switching back returns the first period id. Core holds a single period, on Alpha,
			// and it is the one being timed.
			Assert.Equal(first, await Proxy.StartTimingAsync(a, now));
			var frame = await Core.SnapshotAsync();
			Assert.Equal(first, Assert.Single(frame.PeriodsTiming));
			Assert.Equal(a, Assert.Single(frame.Periods.Values).ItemId);
		});
	}
}
