/*
 * Checks the live collection helpers. A LiveWhere, LiveOrderBy and LiveSelect chain must keep its
 * output in step with a source collection. LiveCollectionMonitor must turn collection and element
 * changes into events. SynchronizedObservableCollection must apply changes through a
 * SynchronizationContext. Entry raises PropertyChanged on every set, so the chain and the monitor
 * can react to element edits, and the property names passed to each operator say which properties
 * it watches.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Allevik;
using Xunit;

namespace Allevik.Tests
{
	public class LiveLinqTests
	{
		private class Entry : INotifyPropertyChanged
		{
			private string name;
			private int hours;
			public event PropertyChangedEventHandler PropertyChanged;
			public string Name { get => name; set { name = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name))); } }
			public int Hours { get => hours; set { hours = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Hours))); } }
		}

		private static Entry E(string name, int hours) => new Entry { Name = name, Hours = hours };

		[Fact]
		public void ChainFollowsAddsRemovesAndPropertyChanges()
		{
			var b = E("b", 2);
			var d = E("d", 0);
			var source = new SynchronizedRangeObservableCollection<Entry>(null, new[] { E("c", 3), b, d });
			// The filter watches Hours, the ordering watches Name, and the projection watches
			// both. At the start c3 and b2 pass while d0 is filtered out, and ordering by name
			// gives b2, c3.
			var names = source.LiveWhere(e => e.Hours > 0, nameof(Entry.Hours))
				.LiveOrderBy(e => e.Name, new[] { nameof(Entry.Name) })
				.LiveSelect(e => e.Name + e.Hours, null, null, nameof(Entry.Name), nameof(Entry.Hours));
			Assert.Equal(new[] { "b2", "c3" }, names);

			// Of the two added entries only a1 passes the filter, and it is placed first by name.
			source.AddRange(new[] { E("a", 1), E("e", 0) });
			Assert.Equal(new[] { "a1", "b2", "c3" }, names);

			// Raising d's hours from 0 to 4 lets it through the filter, and it lands after c3.
			d.Hours = 4;
			Assert.Equal(new[] { "a1", "b2", "c3", "d4" }, names);

			// Renaming b to z moves it to the end, and its projected text becomes z2.
			b.Name = "z";
			Assert.Equal(new[] { "a1", "c3", "d4", "z2" }, names);

			// b leaves through the filter once its hours are 0, and a leaves by removal.
			b.Hours = 0;
			source.Remove(source.First(e => e.Name == "a"));
			Assert.Equal(new[] { "c3", "d4" }, names);

			source.Reset(new[] { E("x", 1) });
			Assert.Equal(new[] { "x1" }, names);
		}

		[Fact]
		public void MonitorReportsMembershipAndOnlyTheNamedProperties()
		{
			var entry = E("a", 1);
			var source = new SynchronizedRangeObservableCollection<Entry>(null, new[] { entry, E("b", 2) });
			var events = new List<string>();
			// Only Name is watched, so the Hours change below raises no event.
			using (var monitor = LiveCollectionMonitor<Entry>.Monitor(source, nameof(Entry.Name)))
			{
				monitor.ElementPropertyChanged += (s, e) => events.Add("changed " + e.Element.Name + " " + e.PropertyName);
				monitor.ElementsAdded += (s, e) => events.Add("added " + e.Index + " " + e.Count);
				monitor.ElementsRemoved += (s, e) => events.Add("removed " + e.Index + " " + string.Join(",", e.Elements.Select(x => x.Name)));
				monitor.ElementsMoved += (s, e) => events.Add("moved " + e.FromIndex + " " + e.ToIndex);

				entry.Hours = 5;
				entry.Name = "A";
				source.Insert(1, E("c", 3));
				source.Move(0, 2);
				source.RemoveAt(2);
				entry.Name = "gone";
			}
			source.Add(E("d", 4));

			// Insert at 1 gives A, c, b; Move(0, 2) gives c, b, A; RemoveAt(2) drops A. The rename
			// and the add after disposal raise nothing.
			Assert.Equal(new[] { "changed A Name", "added 1 1", "moved 0 2", "removed 2 A" }, events);
		}

		/// <summary>
		/// Queues posted callbacks without running them and runs sent ones at once, so the test
		/// decides when Post work happens.
		/// </summary>
		private class QueueContext : SynchronizationContext
		{
			public readonly Queue<(SendOrPostCallback, object)> Posted = new Queue<(SendOrPostCallback, object)>();
			public int Sent;
			public override void Post(SendOrPostCallback d, object state) => Posted.Enqueue((d, state));
			public override void Send(SendOrPostCallback d, object state) { Sent++; d(state); }
		}

		[Fact]
		public void ChangesRunOnTheOwnerInTheModeGiven()
		{
			var owner = new QueueContext();
			var posted = new SynchronizedObservableCollection<int>(owner, SynchronizationMode.Post);
			var sent = new SynchronizedObservableCollection<int>(owner, SynchronizationMode.Send);

			// In Post mode the add waits in the queue until its callback runs; in Send mode it is
			// applied at once through Send.
			posted.Add(1);
			sent.Add(1);
			Assert.Empty(posted);
			Assert.Equal(new[] { 1 }, sent);
			Assert.Equal(1, owner.Sent);

			var (callback, state) = owner.Posted.Dequeue();
			callback(state);
			Assert.Equal(new[] { 1 }, posted);

			// In None mode the add is applied directly, and nothing is queued on the context.
			posted.SynchronizationMode = SynchronizationMode.None;
			posted.Add(2);
			Assert.Equal(new[] { 1, 2 }, posted);
			Assert.Empty(owner.Posted);
		}
	}
}
