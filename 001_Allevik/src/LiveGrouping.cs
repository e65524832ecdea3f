/*
 * Pairs a fixed key with a live read-only view of one group's elements, so it serves as a LINQ
 * IGrouping.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;

namespace Allevik
{
    public class LiveGrouping<TKey, TElement>: LiveEnumerable<TElement>, IGrouping<TKey, TElement>
    {
        public TKey Key { get; }
        internal LiveGrouping(TKey key, ObservableCollection<TElement> list, Action onDispose = null): base(list, onDispose)
        {
            this.Key = key;
        }
    }
}
