/*
 * Adds bulk edits to a synchronized observable collection. Each edit runs inside the base class's
 * Execute, changes the inner Items list directly, and then raises its own collection-changed and
 * Count notifications. Adds and block moves raise one event for the whole block. RemoveAll and the
 * item-based RemoveRange raise one Remove event per item. The replace operations raise one Replace
 * event, and Reset raises a Reset event with no items. Each IList overload casts its argument and
 * calls the IEnumerable overload, so its Execute call runs nested inside the outer one.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.ComponentModel;

namespace Allevik
{
	public class SynchronizedRangeObservableCollection<T> : SynchronizedObservableCollection<T>
	{
		public SynchronizedRangeObservableCollection(SynchronizationContext owner, SynchronizationMode mode = SynchronizationMode.SendToContext) : base(owner, mode) { }

		public SynchronizedRangeObservableCollection(SynchronizationContext owner, IEnumerable<T> collection, SynchronizationMode mode = SynchronizationMode.SendToContext) : base(owner, collection, mode) { }

		public void AddRange(IEnumerable<T> items)
		{
			// Editing Items rather than the collection itself means one Add event carries every
			// new item and the old Count as the start index. An empty sequence raises no event.
			Execute(() =>
			{
				var originalIndex = Items.Count;
				var addedItems = new List<T>();
				foreach (T item in items)
				{
					Items.Add(item);
					addedItems.Add(item);
				}
				if (addedItems.Count > 0)
				{
					OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, addedItems, originalIndex));
					OnPropertyChanged(new PropertyChangedEventArgs("Count"));
				}
			});
		}

		public void AddRange(IList<T> items)
		{
			// The cast to IEnumerable<T> is needed to pick the other overload. Without it, this
			// method would call itself forever.
			Execute(() => AddRange((IEnumerable<T>)items));
		}

		public void InsertRange(int index, IEnumerable<T> items)
		{
			Execute(() =>
			{
				var originalIndex = index;
				// Stepping back one and then pre-incrementing places the items in order. For
				// example, inserting [a, b] at 2 puts a at 2 and b at 3.
				index--;
				var addedItems = new List<T>();
				foreach (T item in items)
				{
					Items.Insert(++index, item);
					addedItems.Add(item);
				}
				if (addedItems.Count > 0)
				{
					OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, addedItems, originalIndex));
					OnPropertyChanged(new PropertyChangedEventArgs("Count"));
				}
			});
		}

		public void InsertRange(int index, IList<T> items)
		{
			Execute(() => InsertRange(index, (IEnumerable<T>)items));
		}

		public void MoveRange(int oldStartIndex, int newStartIndex, int count)
		{
			Execute(() =>
			{
				if (oldStartIndex != newStartIndex && count > 0)
				{
					var movedItems = new List<T>();
					// Each removal shifts the rest of the list left, so reading oldStartIndex
					// again yields the next item of the block.
					for (int i = 0; i < count; i++)
					{
						T item = Items[oldStartIndex];
						Items.RemoveAt(oldStartIndex);
						movedItems.Add(item);
					}

					// newStartIndex is where the first item ends up, as in Move and in the Move
					// event raised below, which LiveSelect passes on here.
					int index = newStartIndex - 1;

					foreach (T item in movedItems)
					{
						// For example, with [A,B,C,D,E], oldStartIndex 0, newStartIndex 2 and
						// count 2, removal leaves [C,D,E]. Inserting at 2 and 3 gives [C,D,A,B,E].
						Items.Insert(++index, item);
					}

					OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Move, movedItems, newStartIndex, oldStartIndex));
					OnPropertyChanged(new PropertyChangedEventArgs("Count"));
				}
			});
		}

		public int RemoveAll(Func<T, bool> predicate)
		{
			return Execute(() =>
			{
				int removedCount = 0;
				int i = 0;
				// i only advances when an item is kept, because a removal shifts the next item
				// into slot i. Each event reports the index at that moment. Removing both items of
				// [x, x] raises two events at index 0.
				while (i < Items.Count)
				{
					var item = Items[i];
					if (predicate(item))
					{
						Items.RemoveAt(i);
						OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item, i));
						OnPropertyChanged(new PropertyChangedEventArgs("Count"));
						removedCount++;
					}
					else i++;
				}
				return removedCount;
			});
		}

		public void RemoveRange(IEnumerable<T> items)
		{
			Execute(() =>
			{
				foreach (T item in items)
				{
					// Only the first match is removed for each entry. A value listed twice removes
					// two matches, and values not found are skipped without an event.
					int index = Items.IndexOf(item);
					if (index >= 0)
					{
						Items.RemoveAt(index);
						OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item, index));
						OnPropertyChanged(new PropertyChangedEventArgs("Count"));
					}
				}
			});
		}

		public void RemoveRange(IList<T> items)
		{
			Execute(() => RemoveRange((IEnumerable<T>)items));
		}

		public void RemoveRange(int index, int count)
		{
			Execute(() =>
			{
				if (count > 0)
				{
					// The items are taken from the same index repeatedly as the list closes up, so
					// the array keeps their original order for the single Remove event.
					var items = new T[count];
					for (int i = 0; i < count; i++)
					{
						items[i] = Items[index];
						Items.RemoveAt(index);
					}
					OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, items, index));
					OnPropertyChanged(new PropertyChangedEventArgs("Count"));
				}
			});
		}

		public void ReplaceAll(IEnumerable<T> collection)
		{
			Execute(() =>
			{
				// The old items are copied before Clear so the Replace event can report them. This
				// event is raised even when both the old and new lists are empty.
				var originalItems = new T[Items.Count];
				Items.CopyTo(originalItems, 0);
				Items.Clear();
				var addedItems = new List<T>();
				foreach (var item in collection)
				{
					Items.Add(item);
					addedItems.Add(item);
				}
				OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, addedItems, originalItems, 0));
				OnPropertyChanged(new PropertyChangedEventArgs("Count"));
			});
		}

		public void ReplaceAll(IList<T> list)
		{
			Execute(() => ReplaceAll((IEnumerable<T>)list));
		}

		public void ReplaceRange(int index, int count, IEnumerable<T> collection)
		{
			Execute(() =>
			{
				var originalIndex = index;
				// For example, with index 1, count 2 and collection [x], items 1 and 2 are removed
				// and x is inserted at 1. The event reports both lists at index 1.
				var removedItems = new T[count];
				for (int i = 0; i < count; i++)
				{
					removedItems[i] = Items[index];
					Items.RemoveAt(index);
				}

				var addedItems = new List<T>();
				index--;
				foreach (T item in collection)
				{
					Items.Insert(++index, item);
					addedItems.Add(item);
				}
				OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, addedItems, removedItems, originalIndex));
				OnPropertyChanged(new PropertyChangedEventArgs("Count"));
			});
		}

		public void ReplaceRange(int index, int count, IList<T> list)
		{
			Execute(() => ReplaceRange(index, count, (IEnumerable<T>)list));
		}

		public void Reset(IEnumerable<T> newCollection)
		{
			Execute(() =>
			{
				Items.Clear();
				foreach (var item in newCollection)
				{
					Items.Add(item);
				}

				// The Reset event carries no items, so listeners must re-read the whole
				// collection.
				OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
				OnPropertyChanged(new PropertyChangedEventArgs("Count"));
			});
		}
	}
}
