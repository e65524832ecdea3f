/*
 * Checks how Core applies, indexes, announces and rejects change sets, working through a
 * ChangeApplicationListener connected to a started Core. Most tests first apply Everything, one
 * set that creates an entity of every kind, and then change it. They check plain and indexed
 * snapshots, ChangesAppliedAsync announcements, rejection reasons with rollback of the whole set,
 * cascading deletes, connecting and disconnecting, and retrying that returns only the rejected
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Allevik;
using Allevik.Entities;
using Xunit;
using Attribute = Allevik.Entities.Attribute;

namespace Allevik.Tests
{
	/// <summary>
	/// xUnit builds a fresh instance for each test, so every id below is new per test.
	/// </summary>
	public class CoreTests
	{
		private static readonly DateTime T0 = new DateTime(2024, 5, 1, 9, 0, 0, DateTimeKind.Utc);
		/// <summary>
		/// Ids of the entities Everything creates, shared across its change sets within one test.
		/// </summary>
		private readonly Guid Ann = Guid.NewGuid(), Report = Guid.NewGuid(), Cost = Guid.NewGuid(), Priority = Guid.NewGuid(), High = Guid.NewGuid(), Assignment = Guid.NewGuid(), Slice = Guid.NewGuid();

		// As 002 joins them: a started Core with a listener connected to it.
		private static async Task<(Core, ChangeApplicationListener)> StartAsync(Core core = null)
		{
			// The caller may pass a preconfigured Core. The started root is cast back so tests can
			// read Core's own indexed snapshot.
			var root = await (core ?? new Core()).StartFlowStackAsync();
			// ConnectAsync returns the listener it was given, typed as that listener, which
			// RetryingSetsAsideOnlyTheRejectedChanges relies on.
			return ((Core)root, await root.ConnectAsync(new ChangeApplicationListener()));
		}

		/// <summary>
		/// Period takes the end first. NewPeriod(item, person, T0) spans T0 to T0+1h, and a
		/// negative hours value puts the end before the start.
		/// </summary>
		private static ItemPersonCorrelation<Period> NewPeriod(Guid item, Guid person, DateTime start, int hours = 1) => new ItemPersonCorrelation<Period>(item, person, new Period(start.AddHours(hours), start, "notes"));

		/// <summary>
		/// Cost is free text and Priority is a list property with the value High. Report gets Cost
		/// 12 and Priority High. Ann is assigned to Report due at T0 and times a slice from T0 to
		/// T0+1h.
		/// </summary>
		private ChangeSet Everything() => new ChangeSet(
			createOrUpdateAttributes: new Dictionary<Guid, Attribute> { [Cost] = new Attribute("Cost", null), [Priority] = new Attribute("Priority", null, true) },
			createOrUpdateAttributeValues: new Dictionary<AttributeObjectCompositeKey, object> { [new AttributeObjectCompositeKey(Cost, Report)] = 12m, [new AttributeObjectCompositeKey(Priority, Report)] = High },
			createOrUpdateEnumerationValues: new Dictionary<Guid, AttributeCorrelation<EnumerationValue>> { [High] = new AttributeCorrelation<EnumerationValue>(Priority, new EnumerationValue("High")) },
			createOrUpdateInterests: new Dictionary<Guid, ItemPersonCorrelation<Interest>> { [Assignment] = new ItemPersonCorrelation<Interest>(Report, Ann, new Interest(due: T0)) },
			createOrUpdateItems: new Dictionary<Guid, Item> { [Report] = new Item("Report", "yearly") },
			createOrUpdatePeople: new Dictionary<Guid, Person> { [Ann] = new Person("Ann") },
			createOrUpdatePeriods: new Dictionary<Guid, ItemPersonCorrelation<Period>> { [Slice] = NewPeriod(Report, Ann, T0) },
			periodsStartTiming: new[] { Slice });

		/// <summary>
		/// Returns the thrown exception so callers can inspect Reason, OffendingEntityKey and
		/// Message.
		/// </summary>
		private static async Task<ChangeSetRejectedException> RejectedAsync(Transactor transactor, ChangeSet changes) => await Assert.ThrowsAsync<ChangeSetRejectedException>(() => transactor.ApplyChangesAsync(changes));

		[Fact]
		public async Task CreatesAreAppliedSnapshottedIndexedAndAnnounced()
		{
			var (_, listener) = await StartAsync();
			var announced = new List<ChangeSet>();
			listener.ChangesAppliedAsync += (sender, e) => { announced.Add(e.ChangeSet); return Task.CompletedTask; };
			var changes = Everything();

			await listener.ApplyChangesAsync(changes);

			// Exactly one announcement is made, carrying the very ChangeSet instance that was
			// applied.
			Assert.Same(changes, Assert.Single(announced));
			var frame = await listener.SnapshotAsync();
			Assert.Equal("Report", frame.Items[Report].Name);
			Assert.Equal("Ann", frame.People[Ann].Name);
			Assert.True(frame.Attributes[Priority].IsEnumeration);
			Assert.Equal("High", frame.EnumerationValues[High].CorrelatedEntity.Name);
			Assert.Equal(T0, frame.Interests[Assignment].CorrelatedEntity.Due);
			Assert.Equal(12m, frame.AttributeValues[new AttributeObjectCompositeKey(Cost, Report)]);
			Assert.Equal(new[] { Slice }, frame.PeriodsTiming);
			// The indexed snapshot adds lookups over the same data: slices by item, interests by
			// person, values by attribute and by object, and the slice each person times.
			var indexed = await listener.IndexedSnapshotAsync();
			Assert.Equal(new[] { Slice }, indexed.PeriodIdsByItemId[Report]);
			Assert.Equal(new[] { Assignment }, indexed.InterestIdsByPersonId[Ann]);
			Assert.Equal(new[] { High }, indexed.EnumerationValueIdsByAttributeId[Priority]);
			Assert.Equal(new[] { new AttributeObjectCompositeKey(Priority, Report) }, indexed.AttributeValueKeysByEnumerationValueId[High]);
			// Report holds two attribute values, one for Cost and one for Priority.
			Assert.Equal(2, indexed.AttributeValueKeysByObjectId[Report].Count);
			Assert.Equal(Slice, indexed.TimingByPersonId[Ann]);
		}

		[Fact]
		public async Task UpdatesDeletesAndTimingAreApplied()
		{
			var (_, listener) = await StartAsync();
			var other = Guid.NewGuid();
			await listener.ApplyChangesAsync(Everything());
			var before = await listener.SnapshotAsync();

			// One set renames Report, adds another item, stretches the slice to two hours and
			// stops its timing. Stopping is accepted because the same set updates the slice's end.
			await listener.ApplyChangesAsync(new ChangeSet(
				createOrUpdateItems: new Dictionary<Guid, Item> { [Report] = new Item("Annual report"), [other] = new Item("Other") },
				createOrUpdatePeriods: new Dictionary<Guid, ItemPersonCorrelation<Period>> { [Slice] = NewPeriod(Report, Ann, T0, 2) },
				periodsStopTiming: new[] { Slice }));

			var frame = await listener.SnapshotAsync();
			Assert.Equal("Annual report", frame.Items[Report].Name);
			// The snapshot taken before the update still shows the old name, so later applies
			// leave earlier snapshots unchanged.
			Assert.Equal("Report", before.Items[Report].Name);
			Assert.Equal(T0.AddHours(2), frame.Periods[Slice].CorrelatedEntity.End);
			Assert.Empty(frame.PeriodsTiming);

			await listener.ApplyChangesAsync(new ChangeSet(periodsStartTiming: new[] { Slice }));
			Assert.Equal(new[] { Slice }, (await listener.SnapshotAsync()).PeriodsTiming);

			// Deleting the item takes its assignment, time slice (and its timing) and property values with it.
			await listener.ApplyChangesAsync(new ChangeSet(deleteItems: new[] { Report }));
			// Indexes are emptied but keep their keys: Ann keeps an empty slice list and High an
			// empty value list. Attribute Cost itself survives.
			var indexed = await listener.IndexedSnapshotAsync();
			Assert.Equal(new[] { other }, indexed.Items.Keys);
			Assert.Empty(indexed.Interests);
			Assert.Empty(indexed.Periods);
			Assert.Empty(indexed.AttributeValues);
			Assert.Empty(indexed.TimingByPersonId);
			Assert.Empty(indexed.PeriodIdsByPersonId[Ann]);
			Assert.Empty(indexed.AttributeValueKeysByEnumerationValueId[High]);
			Assert.True(indexed.Attributes.ContainsKey(Cost));
		}

		[Fact]
		public async Task BrokenRuleRejectsTheWholeChangeSet()
		{
			var (_, listener) = await StartAsync();
			await listener.ApplyChangesAsync(Everything());
			var announced = 0;
			listener.ChangesAppliedAsync += (sender, e) => { announced++; return Task.CompletedTask; };
			var stranger = Guid.NewGuid();
			var period = Guid.NewGuid();

			// The item edits are valid, but the new period names a person who does not exist, so
			// none of the set applies.
			var ex = await RejectedAsync(listener, new ChangeSet(
				createOrUpdateItems: new Dictionary<Guid, Item> { [Report] = new Item("Renamed"), [Guid.NewGuid()] = new Item("New") },
				createOrUpdatePeriods: new Dictionary<Guid, ItemPersonCorrelation<Period>> { [period] = NewPeriod(Report, stranger, T0) }));

			// Reason, offending key and message all point at the period id and the missing person.
			Assert.Equal(ChangeSetRejectionReason.PersonReferencedByPeriodDoesNotExist, ex.Reason);
			Assert.Equal(period, ex.OffendingEntityKey);
			Assert.Equal($"Person [ID:{stranger}] referenced by Time Slice [ID:{period}] does not exist", ex.Message);
			// No announcement is made, the rename and the new item are absent, and only the
			// original slice remains.
			Assert.Equal(0, announced);
			var frame = await listener.SnapshotAsync();
			Assert.Equal("Report", frame.Items[Report].Name);
			Assert.Single(frame.Items);
			Assert.Single(frame.Periods);
		}

		[Theory]
		[InlineData(ChangeSetRejectionReason.PeriodStartMustBeUTC)]
		[InlineData(ChangeSetRejectionReason.PeriodStartMayNotContainNonWholeSecond)]
		[InlineData(ChangeSetRejectionReason.PeriodEndMayNotPrecedeStart)]
		[InlineData(ChangeSetRejectionReason.CannotStartTimingMoreThanOnePeriodPerPerson)]
		[InlineData(ChangeSetRejectionReason.CannotStopTimingAPeriodAndNotUpdateEnd)]
		[InlineData(ChangeSetRejectionReason.CannotStopTimingAPeriodThatIsNotBeingTimed)]
		[InlineData(ChangeSetRejectionReason.AttributeTypeCannotBeAltered)]
		[InlineData(ChangeSetRejectionReason.AttributeValueReferencedAttributeAndEnumerationValueDoNotMatch)]
		[InlineData(ChangeSetRejectionReason.CannotDeleteNonExistentItem)]
		public async Task RulesRejectAndRollBack(ChangeSetRejectionReason reason)
		{
			var (_, listener) = await StartAsync();
			await listener.ApplyChangesAsync(Everything());
			var id = Guid.NewGuid();
			// Each case breaks one rule against Everything's data. The cases are a Local-kind
			// start, a start 250 ms past a second, an end one hour before the start, a second
			// timed slice for Ann, stopping Slice without changing its end, stopping a slice never
			// timed, turning Cost into a list property, giving Cost the value High, and deleting
			// an item that does not exist.
			var changes = reason switch
			{
				ChangeSetRejectionReason.PeriodStartMustBeUTC => new ChangeSet(createOrUpdatePeriods: new Dictionary<Guid, ItemPersonCorrelation<Period>> { [id] = new ItemPersonCorrelation<Period>(Report, Ann, new Period(T0.AddHours(1), DateTime.SpecifyKind(T0, DateTimeKind.Local))) }),
				ChangeSetRejectionReason.PeriodStartMayNotContainNonWholeSecond => new ChangeSet(createOrUpdatePeriods: new Dictionary<Guid, ItemPersonCorrelation<Period>> { [id] = NewPeriod(Report, Ann, T0.AddMilliseconds(250)) }),
				ChangeSetRejectionReason.PeriodEndMayNotPrecedeStart => new ChangeSet(createOrUpdatePeriods: new Dictionary<Guid, ItemPersonCorrelation<Period>> { [id] = NewPeriod(Report, Ann, T0, -1) }),
				ChangeSetRejectionReason.CannotStartTimingMoreThanOnePeriodPerPerson => new ChangeSet(createOrUpdatePeriods: new Dictionary<Guid, ItemPersonCorrelation<Period>> { [id] = NewPeriod(Report, Ann, T0) }, periodsStartTiming: new[] { id }),
				ChangeSetRejectionReason.CannotStopTimingAPeriodAndNotUpdateEnd => new ChangeSet(periodsStopTiming: new[] { Slice }),
				ChangeSetRejectionReason.CannotStopTimingAPeriodThatIsNotBeingTimed => new ChangeSet(createOrUpdatePeriods: new Dictionary<Guid, ItemPersonCorrelation<Period>> { [id] = NewPeriod(Report, Ann, T0) }, periodsStopTiming: new[] { id }),
				ChangeSetRejectionReason.AttributeTypeCannotBeAltered => new ChangeSet(createOrUpdateAttributes: new Dictionary<Guid, Attribute> { [Cost] = new Attribute("Cost", null, true) }),
				ChangeSetRejectionReason.AttributeValueReferencedAttributeAndEnumerationValueDoNotMatch => new ChangeSet(createOrUpdateAttributeValues: new Dictionary<AttributeObjectCompositeKey, object> { [new AttributeObjectCompositeKey(Cost, Report)] = High }),
				_ => new ChangeSet(deleteItems: new[] { id }),
			};
			var before = await listener.IndexedSnapshotAsync();

			Assert.Equal(reason, (await RejectedAsync(listener, changes)).Reason);

			var after = await listener.IndexedSnapshotAsync();
			// Periods, timing, Ann's slice index, Cost's value and Cost's free-text type all match
			// the state before the rejected apply.
			Assert.Equal(before.Periods.Keys, after.Periods.Keys);
			Assert.Equal(before.TimingByPeriodId, after.TimingByPeriodId);
			Assert.Equal(before.PeriodIdsByPersonId[Ann], after.PeriodIdsByPersonId[Ann]);
			Assert.Equal(12m, after.AttributeValues[new AttributeObjectCompositeKey(Cost, Report)]);
			Assert.False(after.Attributes[Cost].IsEnumeration);
		}

		[Fact]
		public async Task RollbackTestUndoesEveryStep()
		{
			// RollbackTest is set before the Core starts. A fully valid set is then rejected with
			// RollbackTestEnabled after its steps have been attempted.
			var (core, listener) = await StartAsync(new Core { RollbackTest = true });

			Assert.Equal(ChangeSetRejectionReason.RollbackTestEnabled, (await RejectedAsync(listener, Everything())).Reason);

			// Read from the core itself: no entity and no index entry from the rejected set
			// remains.
			var indexed = await core.IndexedSnapshotAsync();
			Assert.Empty(indexed.Items);
			Assert.Empty(indexed.Attributes);
			Assert.Empty(indexed.AttributeValueKeysByAttributeId);
			Assert.Empty(indexed.EnumerationValueIdsByAttributeId);
			Assert.Empty(indexed.TimingByPersonId);
		}

		[Fact]
		public async Task DeletingAListPropertyDeletesItsValues()
		{
			var (_, listener) = await StartAsync();
			await listener.ApplyChangesAsync(Everything());

			// Deleting Priority also removes High and Report's Priority value, leaving only
			// Report's Cost value.
			await listener.ApplyChangesAsync(new ChangeSet(deleteAttributes: new[] { Priority }));

			var indexed = await listener.IndexedSnapshotAsync();
			Assert.Empty(indexed.EnumerationValues);
			Assert.False(indexed.AttributeValueKeysByEnumerationValueId.ContainsKey(High));
			Assert.Equal(new[] { new AttributeObjectCompositeKey(Cost, Report) }, indexed.AttributeValues.Keys);
		}

		[Fact]
		public async Task EmptyChangeSetIsNotAnnounced()
		{
			var (_, listener) = await StartAsync();
			var announced = 0;
			listener.ChangesAppliedAsync += (sender, e) => { announced++; return Task.CompletedTask; };

			// Applying ChangeSet.Empty completes without raising ChangesAppliedAsync.
			await listener.ApplyChangesAsync(ChangeSet.Empty);

			Assert.Equal(0, announced);
		}

		[Fact]
		public async Task ListenerConnectsAndDisconnects()
		{
			var (core, listener) = await StartAsync();
			var reasons = new List<DisconnectReason>();
			listener.DisconnectedAsync += (sender, e) => { reasons.Add(e.Reason); return Task.CompletedTask; };
			Assert.True(listener.IsConnected);
			// The registrar is the Core the listener connected to.
			Assert.Same(core, listener.Registrar);

			// Disconnecting clears IsConnected and Registrar and raises DisconnectedAsync once
			// with the given reason.
			await listener.DisconnectAsync(DisconnectReason.Intentional);

			Assert.False(listener.IsConnected);
			Assert.Null(listener.Registrar);
			Assert.Equal(new[] { DisconnectReason.Intentional }, reasons);
			// Shuts the core down as well at the end of the test.
			await core.DisconnectAsync(DisconnectReason.Shutdown);
		}

		/// <summary>
		/// Wraps ApplyChangesRetryingAsNecessaryAsync in a public method so the test can call it.
		/// </summary>
		private class RetryingListener : ChangeApplicationListener
		{
			public Task<ChangeSet> ApplyRetryingAsync(ChangeSet changes) => ApplyChangesRetryingAsNecessaryAsync(changes);
		}

		[Fact]
		public async Task RetryingSetsAsideOnlyTheRejectedChanges()
		{
			var core = await new Core().StartFlowStackAsync();
			var listener = await core.ConnectAsync(new RetryingListener());
			await listener.ApplyChangesAsync(Everything());
			var bad = Guid.NewGuid();
			var good = Guid.NewGuid();

			// The set pairs a valid new item with a period whose person does not exist.
			var setAside = await listener.ApplyRetryingAsync(new ChangeSet(
				createOrUpdateItems: new Dictionary<Guid, Item> { [good] = new Item("Good") },
				createOrUpdatePeriods: new Dictionary<Guid, ItemPersonCorrelation<Period>> { [bad] = NewPeriod(Report, Guid.NewGuid(), T0) }));

			// Only the bad period comes back. The item entries are null rather than empty, and the
			// good item was applied.
			Assert.Equal(new[] { bad }, setAside.CreateOrUpdatePeriods.Keys);
			Assert.Null(setAside.CreateOrUpdateItems);
			Assert.True((await listener.SnapshotAsync()).Items.ContainsKey(good));
			// When everything applies, nothing is set aside and the result is null.
			Assert.Null(await listener.ApplyRetryingAsync(new ChangeSet(deleteItems: new[] { good })));
		}
	}
}
