using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;


namespace Allevik
{
    /// <summary>
    /// Encapsulates a collection that is made part of the data binding (INotifyCollectionChanged). <br/>
    /// Is effectively a rennumerable over a IComparable in a range.
    /// Changing the Upper or Lower range will trigger a rebuild of the collection
    /// </summary>
    public class LiveRangeEnumerable<T> : LiveEnumerable<T>
        where T : struct, IComparable<T>
    {
        /// <summary>
        /// Maps a value to the next one; it must strictly increase the value, or the value-list
        /// loop never ends.
        /// </summary>
        Func<T, T> Iterate;
        SynchronizedRangeObservableCollection<T> SynchronizedRangeObservableCollection;
        T _From;
        T _To;

        /// <summary>
        /// Private constructor.
        /// </summary>
        private LiveRangeEnumerable(SynchronizedRangeObservableCollection<T> synchronizedRangeObservableCollection, T from, T to, Func<T, T> iterate)
            : base(synchronizedRangeObservableCollection)
        {
            this.Iterate = iterate;
            this.SynchronizedRangeObservableCollection = synchronizedRangeObservableCollection;
            this._From = from;
            this._To = to;
        }

        /// <summary>
        /// The starting range for this enumerable, changing this will trigger a rebuild of collection.
        /// </summary>
        public T From
        {
            get
            {
                return _From;
            }
            set
            {
                ChangeRange(value, _To);
            }
        }
        /// <summary>
        /// The ending range for this enumerable, changing this will trigger a rebuild of collection.
        /// </summary>
        public T To
        {
            get
            {
                return _To;
            }
            set
            {
                ChangeRange(_From, value);
            }
        }

        /// <summary>
        /// Modifies the value list by incrementally updating it, rather than re-emitting it as in <see cref="Create(T, T, Func{T, T}, SynchronizationContext)"/>. <br/>
        /// Call this for better perfomance
        /// </summary>
        public void ChangeRange(T from, T to)
        {
            // if the parameters are nonsensical clear the list
            if (from.CompareTo(to) > 0)
            {
                // clear the list
                SynchronizedRangeObservableCollection.Clear();
            }
            // if the new range is entirely different
            else if (to.CompareTo(_From) < 0 || from.CompareTo(_To) > 0)
            {
                // completely reset the source
                SynchronizedRangeObservableCollection.ReplaceAll(GenerateValueList(from, to, Iterate));
            }
            else
            {
                // if from is smaller
                int fromCompareResult = from.CompareTo(_From);
                // Growing downwards: the new values are generated up to the old start and inserted
                // ahead of it. For example, from -1 with an old start of 1 and step 1 generates
                // [-1,0,1]; 1 is already present, so [-1,0] is inserted.
                if (fromCompareResult < 0)
                {
                    // get the new values
                    var range = GenerateValueList(from, _From, Iterate);

                    // remove the last element (they are always the same)
                    if (range.Count > 0)
                        range.RemoveAt(range.Count - 1);

                    // add them to the beginning
                    SynchronizedRangeObservableCollection.InsertRange(0, range);
                }

                // the new min value is greater than the old, remove the difference from the collection
                else if (fromCompareResult > 0)
                {
                    // remove the amount of the difference in values
                    SynchronizedRangeObservableCollection.RemoveRange(0, GenerateValueList(_From, from, Iterate).Count - 1);
                }

                // if to is smaller
                int toCompareResult = to.CompareTo(_To);
                // Shrinking the top: an old end of 5 and new end of 3 generate [3,4,5], so the
                // last 2 items are removed. These counts assume the new bounds fall on values the
                // step function reaches from the old ones.
                if (toCompareResult < 0)
                {
                    // get the difference in values
                    var range = GenerateValueList(to, _To, Iterate);

                    // remove the difference in values
                    SynchronizedRangeObservableCollection.RemoveRange(
                        SynchronizedRangeObservableCollection.Count - (range.Count - 1),
                        range.Count - 1);
                }

                // if the new max-value is greater, add the difference
                else if (toCompareResult > 0)
                {
                    // get the difference in values
                    var range = GenerateValueList(_To, to, Iterate);

                    // remove the first element (they are always the same)
                    if (range.Count > 0)
                        range.RemoveAt(0);

                    // add them
                    SynchronizedRangeObservableCollection.AddRange(range);
                }
            }

            // The bounds are stored even when the list was cleared for an inverted range, so the
            // next change is measured against those stored bounds.
            this._From = from;
            this._To = to;
        }

        /// <summary>
        /// Enumerates all values of a range, using the supplied iterate function to iterate over values.
        /// </summary>
        /// <param name="from">
        /// The starting value (inclusive)
        /// </param>
        /// <param name="to">
        /// The end value (inclusive)
        /// </param>
        /// <param name="iterate">
        /// The function to use to iterate over values.
        /// </param>
        /// <returns>A new List of values.</returns>
        static List<T> GenerateValueList(T from, T to, Func<T, T> iterate)
        {
            List<T> list = new List<T>();
            T current = from;

            // The do-while always adds the start value, so the list has at least one item even
            // when from is greater than to.
            do
            {
                // add it
                list.Add(current);

                // next iteration
                current = iterate(current);
            }
            while (current.CompareTo(to) <= 0);

            return list;
        }

        /// <summary>
        /// Public facing generation function.
        /// </summary>
        /// <param name="synchronizationContext">The <see cref="SynchronizationContext"/> to use for updates.</param>
        /// <returns>A new <see cref="LiveRangeEnumerable{T}"/> using the supplied values.</returns>
        public static LiveRangeEnumerable<T> Create(T from, T to, Func<T, T> iterate, SynchronizationContext synchronizationContext = null)
        {
            var values = GenerateValueList(from, to, iterate);

            // Updates are sent to the given context so change notices reach bound views there.
            return new LiveRangeEnumerable<T>(
                new SynchronizedRangeObservableCollection<T>(synchronizationContext, values, SynchronizationMode.SendToContext),
                from,
                to,
                iterate);
        }
    }
}
