/*
 * Compiles a sequence of ordering descriptors into one comparison delegate, so a multi-key sort
 * costs one delegate call per comparison. The constructor builds an expression tree in which the
 * first descriptor decides the result, and each later descriptor is consulted only when all
 * earlier keys compare equal. Compare then just runs the compiled function.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Allevik
{
    internal class LiveOrderingComparer<TElement>
        : IComparer<TElement>
        where TElement : class
    {
        private Func<TElement, TElement, int> ComparisonFunction;

        public LiveOrderingComparer(IEnumerable<LiveOrderingDescriptor<TElement>> orderingDescriptors)
        {
            var nullConstant = Expression.Constant(null);
            var param1 = Expression.Parameter(typeof(TElement));
            var param2 = Expression.Parameter(typeof(TElement));

            // Fallback when every key ties: the two elements count as equal.
            Expression last = Expression.Constant(0);

            // Walking in reverse wraps each earlier descriptor around the later ones, so the first
            // descriptor ends up outermost. For [A ascending, B descending], B yields cond(-cmpB
            // == 0, 0, -cmpB), and A then yields cond(cmpA == 0, thatB, cmpA).
            foreach (var orderingDescriptor in orderingDescriptors.Reverse())
            {
                var first = Expression.Parameter(typeof(TElement), "f");
                var firstKey = Expression.Invoke(
                       Expression.Lambda<Func<TElement, IComparable>>(
                       Expression.Invoke(Expression.Constant(orderingDescriptor.Selector), first),
                       first
                   ),
                   param1);

                var second = Expression.Parameter(typeof(TElement), "s");
                var secondKey = Expression.Invoke(
                      Expression.Lambda<Func<TElement, IComparable>>(
                      Expression.Invoke(Expression.Constant(orderingDescriptor.Selector), second),
                      second
                  ),
                  param2);

                // A null first key gives 0 against a null second key and -1 otherwise, so nulls
                // sort first for an ascending key. A non-null first key is passed to its own
                // CompareTo together with the second key.
                Expression expr = Expression.Condition(Expression.ReferenceEqual(firstKey, nullConstant),
                      Expression.Condition(Expression.ReferenceEqual(secondKey, nullConstant), Expression.Constant(0), Expression.Constant(-1)),
                      Expression.Invoke((Expression<Func<IComparable, IComparable, int>>)((f, s) => f.CompareTo(s)), firstKey, secondKey));

                if (orderingDescriptor.Descending)
                {
                    // Negating also flips the null rule, so nulls come last for a descending key.
                    expr = Expression.Multiply(expr, Expression.Constant(-1));
                }

                last = Expression.Condition(Expression.Equal(expr, Expression.Constant(0)), last, expr);
            }
            ComparisonFunction = Expression.Lambda<Func<TElement, TElement, int>>(last, param1, param2).Compile();
        }

        public int Compare(TElement x, TElement y)
        {
            return ComparisonFunction(x, y);
        }
    }

    public class LiveOrderingDescriptor<TElement>
    where TElement : class
    {
        public bool Descending { get; private set; }
        public Func<TElement, IComparable> Selector { get; private set; }

        public LiveOrderingDescriptor(Func<TElement, IComparable> selector, bool descending)
        {
            Selector = selector;
            Descending = descending;
        }
    }
}
