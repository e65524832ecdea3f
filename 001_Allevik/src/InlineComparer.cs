/*
 * Adapts one comparison delegate to both the generic and non-generic comparer interfaces.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Allevik
{
    public class InlineComparer<T> : IComparer, IComparer<T>
    {
        public InlineComparer(Func<T, T, int> comparisonPredicate)
        {
            this.ComparisonPredicate = comparisonPredicate ?? throw new ArgumentNullException(nameof(comparisonPredicate));
        }

        public Func<T, T, int> ComparisonPredicate { get; }

        /// <summary>
        /// Both arguments are cast to T, so values of another type throw InvalidCastException.
        /// </summary>
        public int Compare(object x, object y) => this.ComparisonPredicate((T)x, (T)y);

        public int Compare(T x, T y) => this.ComparisonPredicate(x, y);
    }
}
