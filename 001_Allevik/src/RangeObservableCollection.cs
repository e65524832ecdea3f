/*
 * Extends ObservableCollection with bulk operations that change the protected Items list directly,
 * which raises none of the base class's per-item events, and then report the change themselves.
 * Adding, inserting, moving, removing by index, replacing and resetting raise one
 * CollectionChanged event per call. RemoveAll and removal by value raise one event per removed
 * item. Every operation that raises an event also announces Count and no other property.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Allevik
{
    public class RangeObservableCollection<T>
        : ObservableCollection<T>
    {
        public RangeObservableCollection()
            : base()
        {}

        public RangeObservableCollection(IEnumerable<T> collection)
            : base(collection)
        {}
        public void AddRange(IEnumerable<T> items)
        {
            // The current end is the starting index reported for the added block.
            int index = Items.Count;
            var addedItems = new List<T>();
            foreach (var i in items)
            {
                this.Items.Add(i);
                addedItems.Add(i);
            }

            // An empty input changes nothing and raises no events.
            if (addedItems.Count > 0)
            {
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, addedItems, index));
                OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            }
        }

        public void AddRange(IList<T> items)
        {
            // The cast picks the IEnumerable overload; without it, overload resolution would
            // choose this IList overload again and recurse without end.
            AddRange(items as IEnumerable<T>);
        }

        public void InsertRange(int index, IEnumerable<T> items)
        {
            int originalIndex = index;
            // Pre-decrementing lets ++index put the first item at index and each later one right
            // after it, so inserting a and b at 2 places them at 2 and 3.
            index--;

            var addedItems = new List<T>();
            foreach (var i in items)
            {
                this.Items.Insert( ++index, i);
                addedItems.Add(i);
            }

            if (addedItems.Count > 0)
            {
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, addedItems, originalIndex));
                OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            }
        }

        public void InsertRange(int index, IList<T> items)
        {
            InsertRange(index, items as IEnumerable<T>);
        }

        /// <summary>
        /// Takes count items out starting at oldStartIndex, then reinserts them from newStartIndex
        /// in the shortened list. For example, MoveRange(0, 2, 2) on [a,b,c,d,e] removes a and b,
        /// leaving [c,d,e], and gives [c,d,a,b,e].
        /// </summary>
        public void MoveRange(int oldStartIndex, int newStartIndex, int count)
        {
            // if the parameters make sense, insert the elements of the original source in the necessary range
            if (oldStartIndex != newStartIndex && count > 0)
            {
                var removed = new List<T>();
                // move the elements to a temporary collection.
                for (int i = 0; i < count; i++)
                {
                    var e = this.Items[oldStartIndex];
                    this.Items.RemoveAt(oldStartIndex);
                    removed.Add(e);
                }

                // calculate the starting index
                int index = newStartIndex;
                // The index is pre-decremented so the ++index below places the first item at
                // newStartIndex in the shrunken list, which is its final position.
                index--;
                
                // add them back
                foreach (var i in removed)
                    this.Items.Insert(++index, i);
                
                // Count is announced even though the number of items is unchanged.
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Move, removed, newStartIndex, oldStartIndex));
                OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            }
            // if nothing should be moved, do nothing
            else
                return;
        }

        public int RemoveAll(Func<T, bool> predicate)
        {
            int removed = 0;
            // The index advances only when the item is kept, so the item that slides into a
            // removed slot is tested too. Removing 2s from [1,2,2,3] removes at index 1 twice
            // before 3 is reached. Each event carries the index the item had when it was removed.
            for (int index = 0; index < this.Items.Count;)
            {
                T item = this.Items[index];
                if (predicate(item))
                {
                    this.Items.RemoveAt(index);
                    this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item, index));
                    OnPropertyChanged(new PropertyChangedEventArgs("Count"));
                    ++removed;
                }
                else
                    ++index;
            }
            return removed;
        }

        public void RemoveRange(IEnumerable<T> items)
        {
            foreach (T element in items)
            {
                // IndexOf finds only the first equal item, so an element listed twice removes two
                // occurrences. Elements that are not present are skipped without an event.
                var index = this.Items.IndexOf(element);
                if (index >= 0)
                {
                    this.Items.RemoveAt(index);
                    this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, element, index));
                    OnPropertyChanged(new PropertyChangedEventArgs("Count"));
                }
            }
        }

        public void RemoveRange(IList<T> items)
        {
            RemoveRange(items as IEnumerable<T>);
        }

        public void RemoveRange(int index, int count)
        {
            // A count of zero or less does nothing.
            if (count > 0)
            {
                var removed = new T[count];
                for (int i = 0; i < count; i++)
                {
                    // Later items shift down after each removal, so index 1 with count 2 on
                    // [a,b,c,d] collects b and c into one Remove event.
                    removed[i] = this.Items[index];
                    this.Items.RemoveAt(index);
                }
                this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, removed, index));
                OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            }
        }

        public void ReplaceAll(IEnumerable<T> collection)
        {
            // cache the original collection
            var original = new T[this.Items.Count];
            // The old items are copied before clearing so the Replace event can report them. The
            // event is raised even when both lists are empty.
            this.Items.CopyTo(original, 0);

            this.Items.Clear();
            var addedItems = new List<T>();
            foreach (T element in collection)
            {
                this.Items.Add(element);
                addedItems.Add(element);
            }

            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, addedItems, original, 0));
            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
        }

        public void ReplaceAll(IList<T> list)
        {
            ReplaceAll(list as IEnumerable<T>);
        }

        /// <summary>
        /// Removes count items at index and inserts the new ones in the same place. The two counts
        /// may differ, and the single Replace event reports both lists at the original index.
        /// </summary>
        public void ReplaceRange(int index, int count, IEnumerable<T> collection)
        {
            // cache the original index
            int originalIndex = index;

            // clear out the old values and store them for event args
            var originalValues = new T[count];
            for (int i = 0; i < count; i++)
            {
                originalValues[i] = this.Items[index];
                this.Items.RemoveAt(index);
            }

            // add the new values and cache them for event args
            var newValues = new List<T>();
            index--;
            foreach (var element in collection)
            {
                this.Items.Insert(++index, element);
                newValues.Add(element);
            }

            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, newValues, originalValues, originalIndex));
            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
        }

        public void ReplaceRange(int index, int count, IList<T> list)
        {
            ReplaceRange(index, count, list as IEnumerable<T>);
        }

        /// <summary>
        /// Unlike ReplaceAll, the Reset event carries no items, so listeners must reread the whole
        /// collection.
        /// </summary>
        public void Reset(IEnumerable<T> newCollection)
        {
            this.Items.Clear();
            foreach (T element in newCollection)
            {
                this.Items.Add(element);
            }
            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
        }
    }
}
