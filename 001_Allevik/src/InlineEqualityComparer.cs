/*
 * Builds an equality comparer from two delegates, one deciding equality and one producing hash
 * codes.
 */
using System;
using System.Collections.Generic;

namespace Allevik
{
    public class InlineEqualityComparer<T> : IEqualityComparer<T>
    {
        public InlineEqualityComparer(Func<T, T, bool> equalityPredicate, Func<T, int> hashCodeSelector)
        {
            EqualityPredicate = equalityPredicate ?? throw new ArgumentNullException(nameof(equalityPredicate));
            // The hash selector must give equal hashes to values the equality predicate treats as
            // equal, or hash-based lookups miss matches.
            HashCodeSelector = hashCodeSelector ?? throw new ArgumentNullException(nameof(hashCodeSelector));
        }

        public Func<T, T, bool> EqualityPredicate { get; }

        public Func<T, int> HashCodeSelector { get; }

        public bool Equals(T x, T y) => this.EqualityPredicate(x, y);

        public int GetHashCode(T obj) => this.HashCodeSelector(obj);
    }
}
