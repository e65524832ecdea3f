/*
 * Extension methods that turn a list into a live query result: each builds its answer once from
 * the source, then listens for changes and patches that answer in place rather than recomputing
 * it. Collection-shaped operators write into a SynchronizedRangeObservableCollection that is
 * wrapped in a LiveEnumerable. Max, Min and Sum keep a LiveAggregateValue current through setter
 * delegates handed out by its constructor. LiveCast, LiveConcat and LiveDistinct hook
 * INotifyCollectionChanged on the source when it is implemented; the others subscribe to a
 * LiveCollectionMonitor's added, removed, moved and property-changed events. Every operator keeps
 * private lookup tables (counts, keys, positions, stored selector values) captured by its
 * handlers, and the handlers rely on those tables matching the source after every event they have
 * seen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using Nito.AsyncEx;

namespace Allevik
{
    /// <summary>
    /// Where an operator has an overload without a SynchronizationContext, that overload forwards
    /// null for it; the context is only passed on to the collections the operator creates, each
    /// built with SynchronizationMode.SendToContext.
    /// </summary>
    public static class LiveLinqExtensions
    {
        #region Cast

        /// <summary>
        /// Forwards to the overload below with a null context.
        /// </summary>
        public static LiveEnumerable<TResult> LiveCast<TResult>(this IEnumerable source)
        {
            return LiveCast<TResult>(source, null);
        }

        /// <summary>
        /// The result starts as the source cast element by element and then follows each change
        /// event. A Reset recasts the whole source, a Move shifts a block, and every other action
        /// becomes a removal of OldItems followed by an insertion of NewItems at their reported
        /// positions. Because positions are used as they are, the result matches the source index
        /// for index.
        /// </summary>
        public static LiveEnumerable<TResult> LiveCast<TResult>(this IEnumerable source, SynchronizationContext synchronizationContext)
        {
            SynchronizedRangeObservableCollection<TResult> rangeObservableCollection =
                new SynchronizedRangeObservableCollection<TResult>(synchronizationContext, source.Cast<TResult>(), SynchronizationMode.SendToContext);

            NotifyCollectionChangedEventHandler collectionChanged = (sender, e) =>
            {
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Reset:
                        // A Reset event carries no item lists, so the only way to resync is to
                        // cast the source again as it stands now.
                        rangeObservableCollection.ReplaceAll(source.Cast<TResult>());
                        break;
                    case NotifyCollectionChangedAction.Move:
                        // The block keeps its length, OldItems.Count, and goes from
                        // OldStartingIndex to NewStartingIndex; this works because result
                        // positions equal source positions.
                        rangeObservableCollection.MoveRange(e.OldStartingIndex, e.NewStartingIndex, e.OldItems.Count);
                        break;
                    // Add, Remove and Replace arrive here. A Replace carries both lists, so a
                    // Replace at OldStartingIndex 2 with one old and one new item removes one item
                    // at 2 and then inserts the cast new item at 2.
                    default:
                        if (!(e.OldItems is null) && e.OldStartingIndex >= 0)
                        {
                            // Reset/Move actions will have a OldStartingIndex = -1
                            rangeObservableCollection.RemoveRange(e.OldStartingIndex, e.OldItems.Count);
                        }
                        if (!(e.NewItems is null) && e.NewStartingIndex >= 0)
                        {
                            // Reset/Move actions will have a NewStartingIndex = -1
                            rangeObservableCollection.InsertRange(e.NewStartingIndex, e.NewItems.Cast<TResult>());
                        }
                        break;
                }
            };

            // A source that cannot report changes still yields a result, but it stays a snapshot
            // of the initial cast.
            if (source is INotifyCollectionChanged notifyCollection)
            {
                notifyCollection.CollectionChanged += collectionChanged;
            }

            // The handler is held in a local so the teardown action can detach the very delegate
            // instance that was attached; an inline lambda there would be a different instance.
            return new LiveEnumerable<TResult>(rangeObservableCollection, () =>
            {
                if (source is INotifyCollectionChanged sourceAsNotifyCollectionChanged)
                {
                    sourceAsNotifyCollectionChanged.CollectionChanged -= collectionChanged;
                }
            });
        }

        #endregion

        #region Concat

        /// <summary>
        /// Forwards to the overload below with a null context.
        /// </summary>
        public static LiveEnumerable<TSource> LiveConcat<TSource>(this IList<TSource> first, IList<TSource> second)
        {
            return LiveConcat(first, second, null);
        }

        /// <summary>
        /// The result is first followed by second. First's items fill result positions 0 to
        /// first.Count - 1, so first's event indices are used unchanged, while second's are shifted
        /// by first.Count as it is when the event arrives.
        /// </summary>
        public static LiveEnumerable<TSource> LiveConcat<TSource>(this IList<TSource> first, IList<TSource> second, SynchronizationContext synchronizationContext)
        {
            SynchronizedRangeObservableCollection<TSource> rangeObservableCollection =
                new SynchronizedRangeObservableCollection<TSource>(synchronizationContext, first.Concat(second), SynchronizationMode.SendToContext);

            NotifyCollectionChangedEventHandler firstCollectionChanged = (sender, e) =>
            {
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Reset:
                        // On a Reset of first, the old first block is peeled off the front one
                        // item at a time until only second's items remain, and then first's
                        // current items are inserted from position 0 upward. Example: with 3 old
                        // first items and 2 second items, three RemoveAt(0) calls leave 2 items,
                        // then first's elements go in at 0, 1, 2 and so on.
                        while (rangeObservableCollection.Count > second.Count)
                        {
                            // Do not trigger reset, as it is important for listeners to be able to remove elements when reset is called.
                            rangeObservableCollection.RemoveAt(0);
                        }

                        // Starting at -1 lets the pre-increment place the first element at
                        // position 0.
                        int i = -1;
                        foreach (TSource element in first)
                        {
                            rangeObservableCollection.Insert(++i, element);
                        }
                        break;
                    // A Move also arrives here: it carries the moved items in both lists with both
                    // indices set, so it becomes a removal at the old index and an insertion at
                    // the new one.
                    default:
                        if (!(e.OldItems is null) && e.OldStartingIndex >= 0)
                        {
                            // Reset actions will have a OldStartingIndex = -1
                            rangeObservableCollection.RemoveRange(e.OldStartingIndex, e.OldItems.Count);
                        }
                        if (!(e.NewItems is null) && e.NewStartingIndex >= 0)
                        {
                            // Reset actions will have a NewStartingIndex = -1
                            rangeObservableCollection.InsertRange(e.NewStartingIndex, e.NewItems.Cast<TSource>());
                        }
                        break;
                }
            };

            // Positions inside second are offsets from the end of first's block, so every index
            // here is shifted by first.Count.
            NotifyCollectionChangedEventHandler secondCollectionChanged = (sender, e) =>
            {
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Reset:
                        // Removing at first.Count over and over strips the second block from its
                        // start until only first's items remain, and then second's current items
                        // are appended. Example: first holding 2 items and a result of 5 gives
                        // three RemoveAt(2) calls.
                        while (rangeObservableCollection.Count > first.Count)
                        {
                            // Do not trigger reset, as it is important for listeners to be able to remove elements when reset is called.
                            rangeObservableCollection.RemoveAt(first.Count);
                        }

                        foreach (TSource element in second)
                        {
                            rangeObservableCollection.Add(element);
                        }
                        break;
                    default:
                        // Example: first holds 3 items and second reports 2 items removed at 1, so
                        // result positions 4 and 5 are removed.
                        if (!(e.OldItems is null) && e.OldStartingIndex >= 0)
                        {
                            // Reset actions will have a OldStartingIndex = -1
                            rangeObservableCollection.RemoveRange(first.Count + e.OldStartingIndex, e.OldItems.Count);
                        }
                        // An insertion at position 0 of second while first holds 3 items lands at
                        // result position 3, right after first's block.
                        if (!(e.NewItems is null) && e.NewStartingIndex >= 0)
                        {
                            // Reset actions will have a NewStartingIndex = -1
                            rangeObservableCollection.InsertRange(first.Count + e.NewStartingIndex, e.NewItems.Cast<TSource>());
                        }
                        break;
                }
            };

            // Each list is watched only if it reports changes; a plain list adds its initial
            // contents and nothing more.
            if (first is INotifyCollectionChanged firstAsNotifyCollectionChanged)
            {
                firstAsNotifyCollectionChanged.CollectionChanged += firstCollectionChanged;
            }

            if (second is INotifyCollectionChanged secondAsNotifyCollectionChanged)
            {
                secondAsNotifyCollectionChanged.CollectionChanged += secondCollectionChanged;
            }

            // The teardown action detaches both handlers, each only if its list could have had it
            // attached.
            return new LiveEnumerable<TSource>(rangeObservableCollection, () =>
            {
                if (first is INotifyCollectionChanged firstNotifier)
                {
                    firstNotifier.CollectionChanged -= firstCollectionChanged;
                }
                if (second is INotifyCollectionChanged secondNotifier)
                {
                    secondNotifier.CollectionChanged -= secondCollectionChanged;
                }
            });
        }

        #endregion

        #region Distinct

        /// <summary>
        /// Forwards to the overload below with a null context.
        /// </summary>
        public static LiveEnumerable<TSource> LiveDistinct<TSource>(this IList<TSource> source)
        {
            return LiveDistinct(source, null);
        }

        /// <summary>
        /// The result holds each distinct value once, in the order it was first met, while
        /// distinctCounts tracks how many copies the source holds, so a value leaves the result
        /// only when its last copy goes. Equality is that of the default comparer used by
        /// Dictionary&lt;TSource, int&gt;.
        /// </summary>
        public static LiveEnumerable<TSource> LiveDistinct<TSource>(this IList<TSource> source, SynchronizationContext synchronizationContext)
        {
            SynchronizedRangeObservableCollection<TSource> rangeObservableCollection =
                new SynchronizedRangeObservableCollection<TSource>(synchronizationContext, SynchronizationMode.SendToContext);
            // Holds an entry for exactly the values present in the result, each counting at least
            // one copy.
            Dictionary<TSource, int> distinctCounts = new Dictionary<TSource, int>();
            foreach (TSource element in source)
            {
                // Example: source a, b, a gives counts a:2, b:1 and a result of a, b.
                if (distinctCounts.TryGetValue(element, out int count))
                {
                    distinctCounts[element] = ++count;
                }
                else
                {
                    distinctCounts.Add(element, 1);
                    rangeObservableCollection.Add(element);
                }
            }

            NotifyCollectionChangedEventHandler collectionChanged = (sender, e) =>
            {
                switch (e.Action)
                {
                    // A Reset clears the counts together with the result, so the two stay in step.
                    case NotifyCollectionChangedAction.Reset:
                        distinctCounts.Clear();
                        rangeObservableCollection.Clear();
                        break;
                    // Moving items within the source changes no count, so the result is left as
                    // is.
                    case NotifyCollectionChangedAction.Move:
                        break;
                    default:
                        if (!(e.OldItems is null) && e.OldStartingIndex >= 0)
                        {
                            // Reset actions will have a OldStartingIndex = -1
                            foreach (TSource oldElement in e.OldItems)
                            {
                                // The count is decremented first and then tested for zero. With a
                                // counted twice, removing one copy leaves a:1 and the result
                                // unchanged; removing the other drops a from both the counts and
                                // the result.
                                if (--distinctCounts[oldElement] == 0)
                                {
                                    distinctCounts.Remove(oldElement);
                                    rangeObservableCollection.Remove(oldElement);
                                }
                            }
                        }
                        // New values are appended at the end of the result rather than at their
                        // source position, and a repeat only raises its count. Old items are
                        // handled before new ones, so a Replace of a by a leaves a's count
                        // unchanged; if a had one copy, it is removed and then appended at the
                        // end.
                        if (!(e.NewItems is null) && e.NewStartingIndex >= 0)
                        {
                            // Reset actions will have a NewStartingIndex = -1
                            foreach (TSource newElement in e.NewItems)
                            {
                                if (distinctCounts.TryGetValue(newElement, out int count))
                                {
                                    distinctCounts[newElement] = ++count;
                                }
                                else
                                {
                                    distinctCounts.Add(newElement, 1);
                                    rangeObservableCollection.Add(newElement);
                                }
                            }
                        }
                        break;
                }
            };

            if (source is INotifyCollectionChanged notifyCollection)
            {
                notifyCollection.CollectionChanged += collectionChanged;
            }

            return new LiveEnumerable<TSource>(rangeObservableCollection, () =>
            {
                if (source is INotifyCollectionChanged sourceAsNotifyCollectionChanged)
                {
                    sourceAsNotifyCollectionChanged.CollectionChanged -= collectionChanged;
                }
            });
        }

        #endregion

        #region GroupBy

        /// <summary>
        /// Forwards to the overload below with a null context.
        /// </summary>
        public static LiveEnumerable<LiveGrouping<TKey, TSource>> LiveGroupBy<TKey, TSource>(this IList<TSource> source, Func<TSource, TKey> keySelector, params string[] keySelectorProperties)
            where TKey : IEquatable<TKey> where TSource : class
        {
            return LiveGroupBy(source, null, keySelector, keySelectorProperties);
        }

        /// <summary>
        /// Groups are LiveGrouping objects, each wrapping its own collection, listed in the order
        /// their keys first appeared. An element changes group when one of keySelectorProperties
        /// changes and its key comes out different. A group that loses its last element is removed
        /// from the result.
        /// </summary>
        public static LiveEnumerable<LiveGrouping<TKey, TSource>> LiveGroupBy<TKey, TSource>(this IList<TSource> source, SynchronizationContext synchronizationContext, Func<TSource, TKey> keySelector, params string[] keySelectorProperties)
            where TKey : IEquatable<TKey> where TSource : class
        {
            SynchronizedRangeObservableCollection<LiveGrouping<TKey, TSource>> rangeObservableCollection =
                new SynchronizedRangeObservableCollection<LiveGrouping<TKey, TSource>>(synchronizationContext, SynchronizationMode.SendToContext);
            // Maps a key to its group's backing collection and to the grouping that wraps it, so
            // handlers can add to the collection and remove the grouping.
            Dictionary<TKey, (SynchronizedRangeObservableCollection<TSource> collection, LiveGrouping<TKey, TSource> grouping)> collectionAndGroupingDictionary =
                new Dictionary<TKey, (SynchronizedRangeObservableCollection<TSource> collection, LiveGrouping<TKey, TSource> grouping)>();
            // Remembers the key each element was filed under. After a property change keySelector
            // already returns the new key, and only this entry tells which group still holds the
            // element.
            Dictionary<TSource, TKey> keyDictionary = new Dictionary<TSource, TKey>();
            // addElement is a local function, which C# allows to be called before its declaration
            // in the block.
            foreach (TSource element in source)
            {
                addElement(element);
            }

            void addElement(TSource element)
            {
                TKey key = keySelector(element);
                // Add throws when the element is already recorded, so each element instance can be
                // filed only once.
                keyDictionary.Add(element, key);

                SynchronizedRangeObservableCollection<TSource> collection;
                // The first element with a key creates the group's collection and LiveGrouping and
                // appends the grouping to the result; later elements with that key reuse the
                // stored collection.
                if (!collectionAndGroupingDictionary.TryGetValue(key, out (SynchronizedRangeObservableCollection<TSource> collection, LiveGrouping<TKey, TSource> grouping) collectionAndGrouping))
                {
                    collection = new SynchronizedRangeObservableCollection<TSource>(synchronizationContext, SynchronizationMode.SendToContext);
                    LiveGrouping<TKey, TSource> grouping = new LiveGrouping<TKey, TSource>(key, collection);
                    collectionAndGrouping = (collection, grouping);
                    collectionAndGroupingDictionary.Add(key, collectionAndGrouping);
                    rangeObservableCollection.Add(grouping);
                }
                else
                {
                    collection = collectionAndGrouping.collection;
                }
                collection.Add(element);
            }

            // The monitor is given the properties that feed the key; its three events drive the
            // handlers below.
            LiveCollectionMonitor<TSource> monitor = LiveCollectionMonitor<TSource>.Monitor(source, keySelectorProperties);
            EventHandler<ElementPropertyChangedEventArgs<TSource>> elementPropertyChanged = (sender, e) =>
            {
                TSource element = e.Element;
                TKey oldKey = keyDictionary[element];
                TKey newKey = keySelector(element);
                // Keys are compared with IEquatable Equals; when they are equal the element stays
                // where it is.
                if (!oldKey.Equals(newKey))
                {
                    // The new key is recorded before the groups are touched, so keyDictionary is
                    // current for any later event.
                    keyDictionary[element] = newKey;

                    (SynchronizedRangeObservableCollection<TSource> collection, LiveGrouping<TKey, TSource> grouping) = collectionAndGroupingDictionary[oldKey];
                    // Example: an element's key changes from x to y. It leaves x's collection, and
                    // if it was the only member, x's grouping is removed from the result. It then
                    // joins y's collection, and a y grouping is created and appended if none
                    // exists.
                    collection.Remove(element);
                    if (collection.Count == 0)
                    {
                        collectionAndGroupingDictionary.Remove(oldKey);
                        rangeObservableCollection.Remove(grouping);
                    }

                    if (!collectionAndGroupingDictionary.TryGetValue(newKey, out (SynchronizedRangeObservableCollection<TSource> collection, LiveGrouping<TKey, TSource> grouping) newCollectionAndGrouping))
                    {
                        collection = new SynchronizedRangeObservableCollection<TSource>(synchronizationContext, SynchronizationMode.SendToContext);
                        LiveGrouping<TKey, TSource> newGrouping = new LiveGrouping<TKey, TSource>(newKey, collection);
                        newCollectionAndGrouping = (collection, newGrouping);
                        collectionAndGroupingDictionary.Add(newKey, newCollectionAndGrouping);
                        rangeObservableCollection.Add(newGrouping);
                    }
                    else
                    {
                        collection = newCollectionAndGrouping.collection;
                    }
                    collection.Add(element);
                }
            };
            // Added elements go through the same path as the initial build, one at a time.
            EventHandler<ElementMembershipEventArgs<TSource>> elementsAdded = (sender, e) =>
             {
                 foreach (TSource element in e.Elements)
                 {
                     addElement(element);
                 }
             };
            EventHandler<ElementMembershipEventArgs<TSource>> elementsRemoved = (sender, e) =>
             {
                 foreach (TSource element in e.Elements)
                 {
                     // The stored key is used rather than keySelector, because the element's
                     // properties may no longer give the key it was filed under.
                     TKey key = keyDictionary[element];
                     keyDictionary.Remove(element);
                     (SynchronizedRangeObservableCollection<TSource> collection, LiveGrouping<TKey, TSource> grouping) = collectionAndGroupingDictionary[key];
                     collection.Remove(element);
                     if (collection.Count == 0)
                     {
                         collectionAndGroupingDictionary.Remove(key);
                         rangeObservableCollection.Remove(grouping);
                     }
                 }
             };
            // Handlers are attached only after the tables describe the source, since every handler
            // looks elements up in them.
            monitor.ElementPropertyChanged += elementPropertyChanged;
            monitor.ElementsAdded += elementsAdded;
            monitor.ElementsRemoved += elementsRemoved;

            // The teardown action detaches the handlers before disposing the monitor.
            return new LiveEnumerable<LiveGrouping<TKey, TSource>>(rangeObservableCollection, () =>
            {
                monitor.ElementPropertyChanged -= elementPropertyChanged;
                monitor.ElementsAdded -= elementsAdded;
                monitor.ElementsRemoved -= elementsRemoved;
                monitor.Dispose();
            });
        }

        #endregion

        #region Max

        /// <summary>
        /// The result is the largest selector value. selectorValues stores each element's value, so
        /// a change or removal of the current maximum is answered by rescanning the stored values
        /// instead of calling selector on every element again. With an empty source, hasElements is
        /// false and the result starts invalid holding default(TValue).
        /// </summary>
        public static LiveAggregateValue<TValue> LiveMax<TSource, TValue>(this IList<TSource> source, Func<TSource, TValue> selector, params string[] selectorProperties)
            where TSource : class where TValue : IComparable<TValue>
        {
            Dictionary<object, TValue> selectorValues = new Dictionary<object, TValue>();
            bool hasElements = false;
            TValue aggregateValue = default(TValue);
            // The first element seeds the maximum, so CompareTo is never called against
            // default(TValue). Example: values 3, 7, 5 give 7.
            if (source.Count > 0)
            {
                hasElements = true;
                TSource first = source.First();
                aggregateValue = selector(first);
                selectorValues.Add(first, aggregateValue);
                foreach (TSource element in source.Skip(1))
                {
                    TValue elementValue = selector(element);
                    if (elementValue.CompareTo(aggregateValue) > 0)
                    {
                        aggregateValue = elementValue;
                    }
                    selectorValues.Add(element, elementValue);
                }
            }

            LiveCollectionMonitor<TSource> monitor = LiveCollectionMonitor<TSource>.Monitor(source, selectorProperties);
            // The handlers start as null because the teardown lambda given to the constructor
            // refers to them; the closure captures the variables, so it detaches whatever
            // delegates are assigned below. They are built after result because they read
            // result.Value.
            EventHandler<ElementPropertyChangedEventArgs<TSource>> elementPropertyChanged = null;
            EventHandler<ElementMembershipEventArgs<TSource>> elementsAdded = null;
            EventHandler<ElementMembershipEventArgs<TSource>> elementsRemoved = null;
            LiveAggregateValue<TValue> result = new LiveAggregateValue<TValue>(hasElements, aggregateValue, out Action<bool> setValidity, out Action<TValue> setValue, () =>
             {
                 monitor.ElementPropertyChanged -= elementPropertyChanged;
                 monitor.ElementsAdded -= elementsAdded;
                 monitor.ElementsRemoved -= elementsRemoved;
                 monitor.Dispose();
             });

            elementPropertyChanged = (sender, e) =>
            {
                TSource element = e.Element;
                // The old value comes from the table, because selector already sees the new
                // property values.
                TValue oldValue = selectorValues[element];
                TValue newValue = selector(element);
                selectorValues[element] = newValue;

                TValue currentAggregateValue = result.Value;
                // Example with values 3, 7, 5 and maximum 7: if 5 becomes 9 the comparison is
                // positive and 9 is published. If 7 becomes 4 the comparison is negative and the
                // old value equals the maximum, so the table is rescanned and 5 is published. If 3
                // becomes 6, nothing is published.
                int comparison = newValue.CompareTo(currentAggregateValue);
                if (comparison > 0)
                {
                    setValue(newValue);
                }
                else if (comparison < 0 && oldValue.CompareTo(currentAggregateValue) == 0)
                {
                    setValue(selectorValues.Values.Max());
                }
            };
            elementsAdded = (sender, e) =>
            {
                // An empty table goes with an invalid result. The batch's first element seeds the
                // maximum, and validity is restored before the value is set.
                if (selectorValues.Count == 0)
                {
                    TSource first = e.Elements.First();
                    TValue maxValue = selector(first);
                    selectorValues.Add(first, maxValue);

                    foreach (TSource element in e.Elements.Skip(1))
                    {
                        TValue elementValue = selector(element);
                        if (elementValue.CompareTo(maxValue) > 0)
                        {
                            maxValue = elementValue;
                        }
                        selectorValues.Add(element, elementValue);
                    }

                    setValidity(true);
                    setValue(maxValue);
                }
                else
                {
                    // Otherwise the batch is folded into the current maximum, which is published
                    // only if it rose. Example: with maximum 7, adding 2 and 8 publishes 8, while
                    // adding 2 alone publishes nothing.
                    TValue maxValue = result.Value;
                    foreach (TSource element in e.Elements)
                    {
                        TValue elementValue = selector(element);
                        selectorValues.Add(element, elementValue);
                        if (elementValue.CompareTo(maxValue) > 0)
                        {
                            maxValue = elementValue;
                        }
                    }

                    if (maxValue.CompareTo(result.Value) != 0)
                    {
                        setValue(maxValue);
                    }
                }
            };
            elementsRemoved = (sender, e) =>
            {
                // A batch as large as the table is taken as removal of every element: the table is
                // replaced and the result marked invalid without computing a value.
                if (selectorValues.Count == e.Count)
                {
                    selectorValues = new Dictionary<object, TValue>();
                    setValidity(false);
                }
                else
                {
                    TValue currentMaxValue = result.Value;
                    bool needsRecompute = false;
                    // Only elements found in the table are counted. If any removed value equals
                    // the maximum, the maximum is rescanned from what remains. Example: with
                    // values 3, 7, 7, removing one 7 still triggers a rescan, which gives 7 again.
                    foreach (TSource element in e.Elements)
                    {
                        if (selectorValues.TryGetValue(element, out TValue elementValue))
                        {
                            if (elementValue.CompareTo(currentMaxValue) == 0)
                            {
                                needsRecompute = true;
                            }
                            selectorValues.Remove(element);
                        }
                    }

                    if (needsRecompute)
                    {
                        setValue(selectorValues.Values.Max());
                    }
                }

            };

            monitor.ElementPropertyChanged += elementPropertyChanged;
            monitor.ElementsAdded += elementsAdded;
            monitor.ElementsRemoved += elementsRemoved;

            return result;
        }

        /// <summary>
        /// Same scheme as the overload above, for nullable values: a value always beats null and
        /// null never displaces a value, so the maximum is null only while every value seen is
        /// null.
        /// </summary>
        public static LiveAggregateValue<TValue?> LiveMax<TSource, TValue>(this IList<TSource> source, Func<TSource, TValue?> selector, params string[] selectorProperties)
            where TSource : class where TValue : struct, IComparable<TValue>
        {
            Dictionary<object, TValue?> selectorValues = new Dictionary<object, TValue?>();
            bool hasElements = false;
            TValue? aggregateValue = default;
            if (source.Count > 0)
            {
                hasElements = true;
                TSource first = source.First();
                aggregateValue = selector(first);
                selectorValues.Add(first, aggregateValue);
                foreach (TSource element in source.Skip(1))
                {
                    TValue? elementValue = selector(element);
                    // Example: values null, 4, 2 give 4. The first null seeds the maximum and is
                    // replaced by the first non-null value.
                    if (elementValue.HasValue && (!aggregateValue.HasValue || elementValue.Value.CompareTo(aggregateValue.Value) > 0))
                    {
                        aggregateValue = elementValue;
                    }
                    selectorValues.Add(element, elementValue);
                }
            }

            LiveCollectionMonitor<TSource> monitor = LiveCollectionMonitor<TSource>.Monitor(source, selectorProperties);
            EventHandler<ElementPropertyChangedEventArgs<TSource>> elementPropertyChanged = null;
            EventHandler<ElementMembershipEventArgs<TSource>> elementsAdded = null;
            EventHandler<ElementMembershipEventArgs<TSource>> elementsRemoved = null;
            LiveAggregateValue<TValue?> result = new LiveAggregateValue<TValue?>(hasElements, aggregateValue, out Action<bool> setValidity, out Action<TValue?> setValue, () =>
             {
                 monitor.ElementPropertyChanged -= elementPropertyChanged;
                 monitor.ElementsAdded -= elementsAdded;
                 monitor.ElementsRemoved -= elementsRemoved;
                 monitor.Dispose();
             });

            elementPropertyChanged = (sender, e) =>
            {
                TSource element = e.Element;
                TValue? oldValue = selectorValues[element];
                TValue? newValue = selector(element);
                selectorValues[element] = newValue;

                TValue? currentMaxValue = result.Value;
                // A non-null new value wins when the maximum is null or the new value is larger.
                if (newValue.HasValue && (!currentMaxValue.HasValue || newValue.Value.CompareTo(currentMaxValue.Value) > 0))
                {
                    setValue(newValue);
                }
                else if (oldValue.HasValue && currentMaxValue.HasValue)
                {
                    // Otherwise only a drop of the element that held the maximum matters.
                    if (oldValue.Value.CompareTo(currentMaxValue.Value) == 0)
                    {
                        // The holder fell to null or below its old value, so the table is
                        // rescanned. Example: maximum 7 held by an element that becomes null is
                        // replaced by the largest remaining value. A new value equal to the old
                        // one causes no rescan.
                        if (!newValue.HasValue || newValue.Value.CompareTo(oldValue.Value) < 0)
                        {
                            setValue(selectorValues.Values.Max());
                        }
                    }
                }
            };
            elementsAdded = (sender, e) =>
            {
                if (selectorValues.Count == 0)
                {
                    TSource first = source.First();
                    TValue? maxValue = selector(first);
                    selectorValues.Add(first, maxValue);

                    foreach (TSource element in source.Skip(1))
                    {
                        TValue? elementValue = selector(element);
                        if (elementValue.HasValue && (!maxValue.HasValue || elementValue.Value.CompareTo(maxValue.Value) > 0))
                        {
                            maxValue = elementValue;
                        }
                        selectorValues.Add(element, elementValue);
                    }

                    setValidity(true);
                    setValue(maxValue);
                }
                else
                {
                    // With values already tracked, the batch is folded into the current maximum
                    // using the same rule that a value beats null.
                    TValue? maxValue = result.Value;
                    foreach (TSource element in e.Elements)
                    {
                        TValue? elementValue = selector(element);
                        selectorValues.Add(element, elementValue);
                        if (elementValue.HasValue && (!maxValue.HasValue || elementValue.Value.CompareTo(maxValue.Value) > 0))
                        {
                            maxValue = elementValue;
                        }
                    }

                    // Publishes when the maximum switched between null and a value, or when both
                    // have values that differ. Example: maximum null and a batch bringing 3
                    // publishes 3.
                    if (((!maxValue.HasValue) != (!result.Value.HasValue)) ||
                        (maxValue.HasValue && result.Value.HasValue && maxValue.Value.CompareTo(result.Value.Value) != 0))
                    {
                        setValue(maxValue);
                    }
                }
            };
            elementsRemoved = (sender, e) =>
            {
                // As in the overload above, a batch as large as the table invalidates the result.
                if (selectorValues.Count == e.Count)
                {
                    selectorValues = new Dictionary<object, TValue?>();
                    setValidity(false);
                }
                else
                {
                    TValue? currentMaxValue = result.Value;
                    bool needsRecompute = false;
                    foreach (TSource element in e.Elements)
                    {
                        if (selectorValues.TryGetValue(element, out TValue? elementValue))
                        {
                            // A removed null, or a null maximum, never forces a rescan; only a
                            // removed value equal to a non-null maximum does.
                            if (currentMaxValue.HasValue && elementValue.HasValue)
                            {
                                if (elementValue.Value.CompareTo(currentMaxValue.Value) == 0)
                                {
                                    needsRecompute = true;
                                }
                            }
                            selectorValues.Remove(element);
                        }
                    }

                    if (needsRecompute)
                    {
                        setValue(selectorValues.Values.Max());
                    }
                }
            };

            monitor.ElementPropertyChanged += elementPropertyChanged;
            monitor.ElementsAdded += elementsAdded;
            monitor.ElementsRemoved += elementsRemoved;

            return result;
        }

        #endregion

        #region Min

        /// <summary>
        /// The mirror of LiveMax with every comparison reversed: the smallest selector value is
        /// kept, a lower new value is published at once, and a rise of the element holding the
        /// minimum forces a rescan of the stored values. An empty source starts the result invalid.
        /// </summary>
        public static LiveAggregateValue<TValue> LiveMin<TSource, TValue>(this IList<TSource> source, Func<TSource, TValue> selector, params string[] selectorProperties)
            where TSource : class where TValue : IComparable<TValue>
        {
            Dictionary<object, TValue> selectorValues = new Dictionary<object, TValue>();
            bool hasElements = false;
            TValue aggregateValue = default(TValue);
            // Example: values 3, 7, 5 seed the minimum with 3, and 7 and 5 do not replace it.
            if (source.Count > 0)
            {
                hasElements = true;
                TSource first = source.First();
                aggregateValue = selector(first);
                selectorValues.Add(first, aggregateValue);
                foreach (TSource element in source.Skip(1))
                {
                    TValue elementValue = selector(element);
                    if (elementValue.CompareTo(aggregateValue) < 0)
                    {
                        aggregateValue = elementValue;
                    }
                    selectorValues.Add(element, elementValue);
                }
            }

            LiveCollectionMonitor<TSource> monitor = LiveCollectionMonitor<TSource>.Monitor(source, selectorProperties);
            // Declared as null first so the teardown lambda below captures the variables that the
            // handlers are later assigned to.
            EventHandler<ElementPropertyChangedEventArgs<TSource>> elementPropertyChanged = null;
            EventHandler<ElementMembershipEventArgs<TSource>> elementsAdded = null;
            EventHandler<ElementMembershipEventArgs<TSource>> elementsRemoved = null;
            LiveAggregateValue<TValue> result = new LiveAggregateValue<TValue>(hasElements, aggregateValue, out Action<bool> setValidity, out Action<TValue> setValue, () =>
             {
                 monitor.ElementPropertyChanged -= elementPropertyChanged;
                 monitor.ElementsAdded -= elementsAdded;
                 monitor.ElementsRemoved -= elementsRemoved;
                 monitor.Dispose();
             });

            elementPropertyChanged = (sender, e) =>
            {
                TSource element = e.Element;
                TValue oldValue = selectorValues[element];
                TValue newValue = selector(element);
                selectorValues[element] = newValue;

                TValue currentAggregateValue = result.Value;
                // Example with values 3, 7, 5 and minimum 3: if 7 becomes 1, 1 is published at
                // once. If 3 becomes 8, the comparison is positive and the old value equals the
                // minimum, so the table is rescanned and 5 is published.
                int comparison = newValue.CompareTo(currentAggregateValue);
                if (comparison < 0)
                {
                    setValue(newValue);
                }
                else if (comparison > 0 && oldValue.CompareTo(currentAggregateValue) == 0)
                {
                    setValue(selectorValues.Values.Min());
                }
            };
            elementsAdded = (sender, e) =>
            {
                // An empty table means the result is invalid. The batch seeds a fresh minimum, and
                // validity is restored before the value is published.
                if (selectorValues.Count == 0)
                {
                    TSource first = e.Elements.First();
                    TValue minValue = selector(first);
                    selectorValues.Add(first, minValue);

                    foreach (TSource element in e.Elements.Skip(1))
                    {
                        TValue elementValue = selector(element);
                        if (elementValue.CompareTo(minValue) < 0)
                        {
                            minValue = elementValue;
                        }
                        selectorValues.Add(element, elementValue);
                    }

                    setValidity(true);
                    setValue(minValue);
                }
                else
                {
                    // Example: with minimum 3, adding 6 and 2 publishes 2, while adding 6 alone
                    // publishes nothing.
                    TValue minValue = result.Value;
                    foreach (TSource element in e.Elements)
                    {
                        TValue elementValue = selector(element);
                        selectorValues.Add(element, elementValue);
                        if (elementValue.CompareTo(minValue) < 0)
                        {
                            minValue = elementValue;
                        }
                    }

                    if (minValue.CompareTo(result.Value) != 0)
                    {
                        setValue(minValue);
                    }
                }
            };
            elementsRemoved = (sender, e) =>
            {
                // Removing as many elements as are tracked is taken as emptying the source, and
                // the result goes invalid.
                if (selectorValues.Count == e.Count)
                {
                    selectorValues = new Dictionary<object, TValue>();
                    setValidity(false);
                }
                else
                {
                    TValue currentMinValue = result.Value;
                    bool needsRecompute = false;
                    // If any removed element held a value equal to the minimum, the remaining
                    // values are rescanned. Example: with values 3, 3, 5, removing one 3 rescans
                    // and gives 3.
                    foreach (TSource element in e.Elements)
                    {
                        if (selectorValues.TryGetValue(element, out TValue elementValue))
                        {
                            if (elementValue.CompareTo(currentMinValue) == 0)
                            {
                                needsRecompute = true;
                            }
                            selectorValues.Remove(element);
                        }
                    }

                    if (needsRecompute)
                    {
                        setValue(selectorValues.Values.Min());
                    }
                }

            };

            monitor.ElementPropertyChanged += elementPropertyChanged;
            monitor.ElementsAdded += elementsAdded;
            monitor.ElementsRemoved += elementsRemoved;

            return result;
        }

        /// <summary>
        /// Nullable minimum: a value always beats null, so the minimum is null only while every
        /// value seen is null.
        /// </summary>
        public static LiveAggregateValue<TValue?> LiveMin<TSource, TValue>(this IList<TSource> source, Func<TSource, TValue?> selector, params string[] selectorProperties)
            where TSource : class where TValue : struct, IComparable<TValue>
        {
            Dictionary<object, TValue?> selectorValues = new Dictionary<object, TValue?>();
            bool hasElements = false;
            TValue? aggregateValue = default;
            if (source.Count > 0)
            {
                hasElements = true;
                TSource first = source.First();
                aggregateValue = selector(first);
                selectorValues.Add(first, aggregateValue);
                foreach (TSource element in source.Skip(1))
                {
                    TValue? elementValue = selector(element);
                    // Example: values null, 4, 2 give 2. The leading null is replaced by 4, which
                    // is then undercut by 2.
                    if (elementValue.HasValue && (!aggregateValue.HasValue || elementValue.Value.CompareTo(aggregateValue.Value) < 0))
                    {
                        aggregateValue = elementValue;
                    }
                    selectorValues.Add(element, elementValue);
                }
            }

            LiveCollectionMonitor<TSource> monitor = LiveCollectionMonitor<TSource>.Monitor(source, selectorProperties);
            EventHandler<ElementPropertyChangedEventArgs<TSource>> elementPropertyChanged = null;
            EventHandler<ElementMembershipEventArgs<TSource>> elementsAdded = null;
            EventHandler<ElementMembershipEventArgs<TSource>> elementsRemoved = null;
            LiveAggregateValue<TValue?> result = new LiveAggregateValue<TValue?>(hasElements, aggregateValue, out Action<bool> setValidity, out Action<TValue?> setValue, () =>
             {
                 monitor.ElementPropertyChanged -= elementPropertyChanged;
                 monitor.ElementsAdded -= elementsAdded;
                 monitor.ElementsRemoved -= elementsRemoved;
                 monitor.Dispose();
             });

            elementPropertyChanged = (sender, e) =>
            {
                TSource element = e.Element;
                TValue? oldValue = selectorValues[element];
                TValue? newValue = selector(element);
                selectorValues[element] = newValue;

                TValue? currentMinValue = result.Value;
                // A non-null new value wins when the minimum is null or the new value is smaller.
                if (newValue.HasValue && (!currentMinValue.HasValue || newValue.Value.CompareTo(currentMinValue.Value) < 0))
                {
                    setValue(newValue);
                }
                else if (oldValue.HasValue && currentMinValue.HasValue)
                {
                    // Only the element that held the minimum can force a rescan, and only if it
                    // rose or became null. Example: minimum 2 held by an element that becomes 9,
                    // with 4 elsewhere, rescans to 4.
                    if (oldValue.Value.CompareTo(currentMinValue.Value) == 0)
                    {
                        if (!newValue.HasValue || newValue.Value.CompareTo(oldValue.Value) > 0)
                        {
                            setValue(selectorValues.Values.Min());
                        }
                    }
                }
            };
            elementsAdded = (sender, e) =>
            {
                // With an empty table the batch seeds the minimum on its own, and validity is set
                // before the value.
                if (selectorValues.Count == 0)
                {
                    TSource first = e.Elements.First();
                    TValue? minValue = selector(first);
                    selectorValues.Add(first, minValue);

                    foreach (TSource element in e.Elements.Skip(1))
                    {
                        TValue? elementValue = selector(element);
                        if (elementValue.HasValue && (!minValue.HasValue || elementValue.Value.CompareTo(minValue.Value) < 0))
                        {
                            minValue = elementValue;
                        }
                        selectorValues.Add(element, elementValue);
                    }

                    setValidity(true);
                    setValue(minValue);
                }
                else
                {
                    // Otherwise the batch is folded into the current minimum using the same null
                    // rule.
                    TValue? minValue = result.Value;
                    foreach (TSource element in e.Elements)
                    {
                        TValue? elementValue = selector(element);
                        selectorValues.Add(element, elementValue);
                        if (elementValue.HasValue && (!minValue.HasValue || elementValue.Value.CompareTo(minValue.Value) < 0))
                        {
                            minValue = elementValue;
                        }
                    }

                    // Publishes when the minimum switched between null and a value, or both hold
                    // values that differ.
                    if (((!minValue.HasValue) != (!result.Value.HasValue)) ||
                        (minValue.HasValue && result.Value.HasValue && minValue.Value.CompareTo(result.Value.Value) != 0))
                    {
                        setValue(minValue);
                    }
                }
            };
            elementsRemoved = (sender, e) =>
            {
                // A batch the size of the table is treated as removing everything, and the result
                // becomes invalid.
                if (selectorValues.Count == e.Count)
                {
                    selectorValues = new Dictionary<object, TValue?>();
                    setValidity(false);
                }
                else
                {
                    TValue? currentMinValue = result.Value;
                    bool needsRecompute = false;
                    foreach (TSource element in e.Elements)
                    {
                        if (selectorValues.TryGetValue(element, out TValue? elementValue))
                        {
                            // Removed nulls, or a null minimum, never force a rescan.
                            if (currentMinValue.HasValue && elementValue.HasValue)
                            {
                                if (elementValue.Value.CompareTo(currentMinValue.Value) == 0)
                                {
                                    needsRecompute = true;
                                }
                            }
                            selectorValues.Remove(element);
                        }
                    }

                    if (needsRecompute)
                    {
                        setValue(selectorValues.Values.Min());
                    }
                }
            };

            monitor.ElementPropertyChanged += elementPropertyChanged;
            monitor.ElementsAdded += elementsAdded;
            monitor.ElementsRemoved += elementsRemoved;

            return result;
        }

        #endregion

        #region OrderBy / OrderByDescending

        /// <summary>
        /// Every LiveOrderBy overload funnels into the final one, which takes a context and a
        /// sequence of LiveOrderingDescriptor; plain selectors are wrapped into descriptors on the
        /// way.
        /// </summary>
        public static LiveEnumerable<TSource> LiveOrderBy<TSource>(this IList<TSource> source, Func<TSource, IComparable> ascendingOrderSelector, IEnumerable<string> ascendingSelectorProperties = null)
            where TSource : class
        {
            return LiveOrderBy(source, null, ascendingOrderSelector, ascendingSelectorProperties);
        }

        public static LiveEnumerable<TSource> LiveOrderBy<TSource>(this IList<TSource> source, SynchronizationContext synchronizationContext, Func<TSource, IComparable> ascendingOrderSelector, IEnumerable<string> ascendingSelectorProperties = null)
            where TSource : class
        {
            // A single selector becomes a one-element array so the sequence overload can take it.
            return LiveOrderBy(source, synchronizationContext, new[] { ascendingOrderSelector }, ascendingSelectorProperties);
        }

        public static LiveEnumerable<TSource> LiveOrderBy<TSource>(this IList<TSource> source, IEnumerable<Func<TSource, IComparable>> ascendingOrderSelectors, IEnumerable<string> ascendingSelectorsProperties = null)
            where TSource : class
        {
            return LiveOrderBy(source, null, ascendingOrderSelectors, ascendingSelectorsProperties);
        }

        public static LiveEnumerable<TSource> LiveOrderBy<TSource>(this IList<TSource> source, SynchronizationContext synchronizationContext, IEnumerable<Func<TSource, IComparable>> ascendingOrderSelectors, IEnumerable<string> ascendingSelectorsProperties = null)
            where TSource : class
        {
            // Each selector becomes a LiveOrderingDescriptor with false as its second argument,
            // kept in the given order; ToList fixes the sequence so it is enumerated once.
            return LiveOrderBy(source, synchronizationContext, ascendingOrderSelectors.Select(aos => new LiveOrderingDescriptor<TSource>(aos, false)).ToList(),
                ascendingSelectorsProperties);
        }

        public static LiveEnumerable<TSource> LiveOrderBy<TSource>(this IList<TSource> source, LiveOrderingDescriptor<TSource> orderingDescriptor, IEnumerable<string> selectorProperties = null)
            where TSource : class
        {
            return LiveOrderBy(source, null, orderingDescriptor, selectorProperties);
        }

        public static LiveEnumerable<TSource> LiveOrderBy<TSource>(this IList<TSource> source, SynchronizationContext synchronizationContext, LiveOrderingDescriptor<TSource> orderingDescriptor, IEnumerable<string> selectorProperties = null)
            where TSource : class
        {
            // A single descriptor becomes a one-element array for the final overload.
            return LiveOrderBy(source, synchronizationContext, new[] { orderingDescriptor }, selectorProperties);
        }

        public static LiveEnumerable<TSource> LiveOrderBy<TSource>(this IList<TSource> source, IEnumerable<LiveOrderingDescriptor<TSource>> orderingDescriptors, IEnumerable<string> selectorsProperties = null)
            where TSource : class
        {
            return LiveOrderBy(source, null, orderingDescriptors, selectorsProperties);
        }

        /// <summary>
        /// The result is a sorted copy of source, kept sorted as elements arrive, leave, or change
        /// one of selectorsProperties. sortingIndices maps each element to its current position in
        /// the result, so a handler can find an element without searching the collection.
        /// </summary>
        public static LiveEnumerable<TSource> LiveOrderBy<TSource>(this IList<TSource> source, SynchronizationContext synchronizationContext, IEnumerable<LiveOrderingDescriptor<TSource>> orderingDescriptors, IEnumerable<string> selectorsProperties = null)
            where TSource : class
        {
            LiveOrderingComparer<TSource> comparer = new LiveOrderingComparer<TSource>(orderingDescriptors);
            // Sorting a copy leaves source untouched. List.Sort is not a stable sort, so elements
            // that compare equal may start in any relative order.
            List<TSource> sortedElements = source.ToList();
            sortedElements.Sort(comparer);

            Dictionary<TSource, int> sortingIndices = null;
            // Rebuilds the position map from scratch and assigns the new dictionary to the
            // captured variable, so every handler sees the replacement. A repeated element makes
            // Add throw.
            void setSortingIndices(IList<TSource> fromSort)
            {
                sortingIndices = new Dictionary<TSource, int>();
                for (int i = 0; i < fromSort.Count; i++)
                {
                    sortingIndices.Add(fromSort[i], i);
                }
            }
            setSortingIndices(sortedElements);

            SynchronizedRangeObservableCollection<TSource> rangeObservableCollection =
                new SynchronizedRangeObservableCollection<TSource>(synchronizationContext, sortedElements, SynchronizationMode.SendToContext);

            // A null property list becomes an empty array for the monitor.
            LiveCollectionMonitor<TSource> monitor = LiveCollectionMonitor<TSource>.Monitor(source,
                selectorsProperties is null ? new string[0] : selectorsProperties.ToArray());
            EventHandler<ElementPropertyChangedEventArgs<TSource>> elementPropertyChanged = (sender, e) =>
            {
                TSource element = e.Element;
                // sortingIndices mirrors the position of every element in the result. Both the
                // walk and the final Move depend on this index being current.
                int index = sortingIndices[element];

                // The element walks left while it sorts before its neighbour, and each neighbour
                // it passes has its stored position raised by one. Example: keys A1, B3, C5, D7
                // with C dropping to 2: B sorts after C, so B's position becomes 3 and nextIndex
                // becomes 1; A does not, so the walk stops and C moves from 2 to 1, giving A, C,
                // B, D.
                int nextIndex = index;
                while (nextIndex > 0)
                {
                    // We will do a simple bubble sort, which may result in more move events than necessary, but better for fluidity of the view
                    if (comparer.Compare(element, rangeObservableCollection[nextIndex - 1]) < 0)
                    {
                        sortingIndices[rangeObservableCollection[--nextIndex]]++;
                    }
                    else
                    {
                        break;
                    }
                }
                // The mirror walk to the right lowers each passed neighbour's position by one.
                // After a left walk has moved, this loop stops at once, because the next slot
                // holds either an element already passed, which sorts after, or the element
                // itself, which compares equal.
                while (nextIndex < rangeObservableCollection.Count - 1)
                {
                    // We will do a simple bubble sort, which may result in more move events than necessary, but better for fluidity of the view
                    if (comparer.Compare(element, rangeObservableCollection[nextIndex + 1]) > 0)
                    {
                        sortingIndices[rangeObservableCollection[++nextIndex]]--;
                    }
                    else
                    {
                        break;
                    }
                }

                // One Move from the old slot to the final slot gives the same order as the
                // adjacent swaps implied by the walk, because every element passed was shifted in
                // sortingIndices already.
                if (index != nextIndex)
                {
                    sortingIndices[element] = nextIndex;
                    rangeObservableCollection.Move(index, nextIndex);
                }
            };
            EventHandler<ElementMembershipEventArgs<TSource>> elementsAdded = (sender, e) =>
            {
                // When nothing is tracked, the batch is sorted on its own, the position map is
                // rebuilt from it, and the result is replaced through Reset.
                if (sortingIndices.Count == 0)
                {
                    List<TSource> elements = e.Elements.ToList();
                    elements.Sort(comparer);
                    setSortingIndices(elements);
                    rangeObservableCollection.Reset(elements);
                }
                else
                {
                    // Otherwise each element is inserted before the first occupant that sorts
                    // strictly after it, so it lands after all elements that compare equal.
                    // Example: result keys 1, 3, 5 and a new 3: the scan passes 1 and 3 and stops
                    // at 5 (index 2), 5's position becomes 3, and the new element is inserted at
                    // 2.
                    foreach (TSource element in e.Elements)
                    {
                        // Find next highest item with lower index
                        int index = 0;
                        for (; index < rangeObservableCollection.Count && comparer.Compare(element, rangeObservableCollection[index]) >= 0; ++index) ;

                        int newIndex = index;
                        // Positions are raised before the Insert, starting at the insertion point,
                        // so the map already matches the collection once the Insert is done.
                        for (; index < rangeObservableCollection.Count; ++index)
                        {
                            sortingIndices[rangeObservableCollection[index]] = index + 1;
                        }
                        sortingIndices.Add(element, newIndex);
                        rangeObservableCollection.Insert(newIndex, element);
                    }
                }
            };
            EventHandler<ElementMembershipEventArgs<TSource>> elementsRemoved = (sender, e) =>
            {
                // A batch equal in size to the map is taken as removal of everything: the map is
                // replaced and the result reset to an empty sequence.
                if (sortingIndices.Count == e.Count)
                {
                    sortingIndices = new Dictionary<TSource, int>();
                    rangeObservableCollection.Reset(Utilities.CreateEnumerable<TSource>());
                }
                else
                {
                    // Elements missing from the map get -1 and are dropped. The rest are ordered
                    // by position, highest first, so each RemoveAt leaves the positions still to
                    // be removed unchanged. Example: removing positions 1 and 4 removes 4 first,
                    // then 1.
                    List<(TSource element, int index)> indexes = e.Elements.Select(element =>
                    {
                        if (!sortingIndices.TryGetValue(element, out int index))
                        {
                            index = -1;
                        }
                        return (element, index);
                    }).Where(ie => ie.index >= 0).OrderByDescending(ie => ie.index).ToList();

                    foreach ((TSource element, int index) in indexes)
                    {
                        rangeObservableCollection.RemoveAt(index);
                        sortingIndices.Remove(element);
                    }
                    // indexes.Last() holds the lowest removed position; every element from there
                    // on slid left and is renumbered, while earlier positions are unaffected.
                    if (indexes.Any())
                    {
                        for (int i = indexes.Last().index; i < rangeObservableCollection.Count; ++i)
                        {
                            sortingIndices[rangeObservableCollection[i]] = i;
                        }
                    }
                }
            };
            monitor.ElementPropertyChanged += elementPropertyChanged;
            monitor.ElementsAdded += elementsAdded;
            monitor.ElementsRemoved += elementsRemoved;

            return new LiveEnumerable<TSource>(rangeObservableCollection, () =>
            {
                monitor.ElementPropertyChanged -= elementPropertyChanged;
                monitor.ElementsAdded -= elementsAdded;
                monitor.ElementsRemoved -= elementsRemoved;
                monitor.Dispose();
            });
        }

        #endregion

        #region Select

        /// <summary>
        /// Forwards to the overload below with a null context.
        /// </summary>
        public static LiveEnumerable<TResult> LiveSelect<TSource, TResult>(this IList<TSource> source, Func<TSource, TResult> selector, Action<TResult> releaser = null,
            Action<TSource, string, TResult> updater = null, params string[] selectorProperties) where TSource : class
        {
            return LiveSelect(source, null, selector, releaser, updater, selectorProperties);
        }

        /// <summary>
        /// The result holds selector's output for each source element at the same position.
        /// sourceToIndex maps each element to its position so a property change can find the
        /// matching result slot. With an updater, a property change lets the caller modify the
        /// existing result in place; without one, the result is recomputed and the old value is
        /// passed to releaser.
        /// </summary>
        public static LiveEnumerable<TResult> LiveSelect<TSource, TResult>(this IList<TSource> source, SynchronizationContext synchronizationContext,
            Func<TSource, TResult> selector, Action<TResult> releaser = null, Action<TSource, string, TResult> updater = null, params string[] selectorProperties)
            where TSource : class
        {
            Dictionary<TSource, int> sourceToIndex = new Dictionary<TSource, int>();
            // sourceToIndex is filled while the Select sequence is enumerated, so it is complete
            // only once the collection has walked the whole sequence. A repeated element makes Add
            // throw.
            SynchronizedRangeObservableCollection<TResult> rangeObservableCollection = new SynchronizedRangeObservableCollection<TResult>(synchronizationContext,
                source.Select((element, index) =>
                {
                    sourceToIndex.Add(element, index);
                    return selector(element);
                }), SynchronizationMode.SendToContext);

            LiveCollectionMonitor<TSource> monitor = LiveCollectionMonitor<TSource>.Monitor(source, selectorProperties);
            EventHandler<ElementPropertyChangedEventArgs<TSource>> elementPropertyChanged = (sender, e) =>
            {
                TSource element = e.Element;
                int index = sourceToIndex[element];
                if (updater is null)
                {
                    // The slot is replaced before the old value is released, so releaser never
                    // receives a value the collection still holds.
                    TResult oldValue = rangeObservableCollection[index];
                    rangeObservableCollection[index] = selector(element);
                    releaser?.Invoke(oldValue);
                }
                else
                {
                    // The updater gets source[index], the property name and the current result.
                    // The slot is not reassigned, so any visible change comes from the updater
                    // altering that result.
                    updater(source[index], e.PropertyName, rangeObservableCollection[index]);
                }
            };
            EventHandler<ElementMembershipEventArgs<TSource>> elementsAdded = (sender, e) =>
            {
                // Starts one below e.Index so the pre-increment gives the first new element
                // e.Index. Example: e.Index 2 with three elements maps them to 2, 3 and 4, and
                // then source positions from 5 to the end are renumbered.
                int index = e.Index - 1;
                foreach (TSource element in e.Elements)
                {
                    sourceToIndex.Add(element, ++index);
                }

                // Reads source after the change, so this handler needs the new elements to already
                // be in source.
                for (int i = e.Index + e.Count; i < source.Count; i++)
                {
                    sourceToIndex[source[i]] = i;
                }

                // selector runs on the new elements here, after the map is updated.
                rangeObservableCollection.InsertRange(e.Index, e.Elements.Select(selector));
            };
            EventHandler<ElementsMovedEventArgs<TSource>> elementsMoved = (sender, e) =>
            {
                // The renumbered span covers both the old and the new location of the block.
                // Example: FromIndex 1, ToIndex 4, Count 2 renumbers positions 1 to 5.
                int beginningIndex = e.FromIndex < e.ToIndex ? e.FromIndex : e.ToIndex;
                int endIndex = (e.FromIndex > e.ToIndex ? e.FromIndex : e.ToIndex) + e.Count;
                for (int i = beginningIndex; i < endIndex; i++)
                {
                    sourceToIndex[source[i]] = i;
                }

                rangeObservableCollection.MoveRange(e.FromIndex, e.ToIndex, e.Count);
            };
            EventHandler<ElementMembershipEventArgs<TSource>> elementsRemoved = (sender, e) =>
            {
                // Old results are copied before RemoveRange so they can be released once the
                // collection no longer holds them; without a releaser no copy is made.
                List<TResult> oldValues =
                    releaser is null ? null : new List<TResult>();
                int endIndex = e.Index + e.Count;
                for (int i = e.Index; i < endIndex; i++)
                {
                    oldValues?.Add(rangeObservableCollection[i]);
                }

                foreach (TSource element in e.Elements)
                {
                    sourceToIndex.Remove(element);
                }

                // Everything from e.Index on moved left by e.Count in source and is renumbered
                // from its new position.
                for (int i = e.Index; i < source.Count; i++)
                {
                    sourceToIndex[source[i]] = i;
                }

                rangeObservableCollection.RemoveRange(e.Index, e.Count);
                if (!(releaser is null))
                {
                    foreach (TResult oldValue in oldValues)
                    {
                        releaser(oldValue);
                    }
                }
            };
            monitor.ElementPropertyChanged += elementPropertyChanged;
            monitor.ElementsAdded += elementsAdded;
            monitor.ElementsMoved += elementsMoved;
            monitor.ElementsRemoved += elementsRemoved;

            return new LiveEnumerable<TResult>(rangeObservableCollection, () =>
            {
                monitor.ElementPropertyChanged -= elementPropertyChanged;
                monitor.ElementsAdded -= elementsAdded;
                monitor.ElementsMoved -= elementsMoved;
                monitor.ElementsRemoved -= elementsRemoved;
                monitor.Dispose();
            });
        }

        #endregion

        #region SelectMany

        /// <summary>
        /// Forwards to the overload below with a null context.
        /// </summary>
        public static LiveEnumerable<TResult> LiveSelectMany<TSource, TResult>(this IList<TSource> source, Func<TSource, IEnumerable<TResult>> selector,
            Action<TResult> releaser = null, Action<TSource, string, IList<TResult>> updater = null, params string[] selectorProperties) where TSource : class
        {
            return LiveSelectMany(source, null, selector, releaser, updater, selectorProperties);
        }

        /// <summary>
        /// Flattens selector's output for every element into one result. Three maps are kept per
        /// element: its source position, the offset of its first result in the flattened list, and
        /// the list of results it produced. Each handler brings these up to date from source and
        /// then applies one range operation at the matching offset.
        /// </summary>
        public static LiveEnumerable<TResult> LiveSelectMany<TSource, TResult>(this IList<TSource> source, SynchronizationContext synchronizationContext,
            Func<TSource, IEnumerable<TResult>> selector, Action<TResult> releaser = null, Action<TSource, string, IList<TResult>> updater = null,
            params string[] selectorProperties) where TSource : class
        {
            Dictionary<TSource, int> sourceToSourceIndex = new Dictionary<TSource, int>();
            // Example: source a, b, c producing 2, 0 and 3 results gives offsets 0, 2 and 2 and a
            // total of 5; b's empty output still records offset 2.
            Dictionary<TSource, int> sourceToResultsIndex = new Dictionary<TSource, int>();
            Dictionary<TSource, IList<TResult>> selectedResults = new Dictionary<TSource, IList<TResult>>();
            // Running total of results produced during the initial build; it gives each element's
            // offset as the sequence is enumerated.
            int resultsCount = 0;

            SynchronizedRangeObservableCollection<TResult> rangeObservableCollection = new SynchronizedRangeObservableCollection<TResult>(synchronizationContext,
                source.SelectMany((element, index) =>
                {
                    IEnumerable<TResult> results = selector(element);

                    // The output is copied into a List, so the stored results and their count stay
                    // as they were at selection time.
                    List<TResult> resultsList = new List<TResult>(results);
                    sourceToSourceIndex.Add(element, index);
                    sourceToResultsIndex.Add(element, resultsCount);
                    selectedResults.Add(element, resultsList);
                    resultsCount += resultsList.Count;
                    return resultsList;
                }), SynchronizationMode.SendToContext);

            LiveCollectionMonitor<TSource> monitor = LiveCollectionMonitor<TSource>.Monitor(source, selectorProperties);
            EventHandler<ElementPropertyChangedEventArgs<TSource>> elementPropertyChanged = (sender, e) =>
            {
                TSource element = e.Element;
                if (!sourceToSourceIndex.TryGetValue(element, out int sourceIndex))
                {
                    //Hasn't been added yet or was removed.
                    return;
                }

                // oldResults is the stored list, and its Count is the length of the element's span
                // in the flattened result.
                IList<TResult> oldResults = selectedResults[element];
                if (updater is null)
                {
                    IEnumerable<TResult> newResults = selector(element);
                    List<TResult> newResultsList = new List<TResult>(newResults);

                    selectedResults[element] = newResultsList;
                    // Example with a, b, c producing 2, 0 and 3 results: if a now yields 4
                    // results, the offset is 2, so b and c move from offset 2 to 4, and positions
                    // 0 and 1 are replaced by the four new results.
                    int offset = newResultsList.Count - oldResults.Count;
                    if (offset != 0)
                    {
                        for (int i = sourceIndex + 1; i < source.Count; i++)
                        {
                            sourceToResultsIndex[source[i]] += offset;
                        }
                    }
                    rangeObservableCollection.ReplaceRange(sourceToResultsIndex[element], oldResults.Count, newResultsList);
                }
                else
                {
                    // The updater edits the stored list in place, so a snapshot is taken first and
                    // compared afterwards to see whether anything changed and by how much.
                    List<TResult> oldResultsList = oldResults.ToList();
                    updater(element, e.PropertyName, oldResults);

                    if (!oldResultsList.SequenceEqual(oldResults))
                    {
                        // The offset is the new length minus the snapshot's length, applied to
                        // every later element.
                        int offset = oldResults.Count - oldResultsList.Count;
                        if (offset != 0)
                        {
                            for (int i = sourceIndex + 1; i < source.Count; i++)
                            {
                                sourceToResultsIndex[source[i]] += offset;
                            }
                        }
                        // The replaced span has the snapshot's length, because that is what the
                        // collection still holds for this element.
                        rangeObservableCollection.ReplaceRange(sourceToResultsIndex[element], oldResultsList.Count, oldResults);

                        if (!(releaser is null))
                        {
                            // Except leaves out results still present after the update, so only
                            // the ones the updater took out are released.
                            foreach (TResult result in oldResultsList.Except(oldResults))
                            {
                                releaser(result);
                            }
                        }
                    }
                }
            };
            EventHandler<ElementMembershipEventArgs<TSource>> elementsAdded = (sender, e) =>
            {
                int resultsIndex = 0;
                // With no elements tracked, insertion starts at 0. Otherwise, when e.Index equals
                // the tracked count (read before the new elements are recorded), the batch was
                // appended and its results go after the last result. In every other case the
                // insertion point is the offset still stored for the element now following the
                // batch in source.
                if (sourceToResultsIndex.Count > 0)
                {
                    resultsIndex = e.Index == sourceToResultsIndex.Count ? rangeObservableCollection.Count : sourceToResultsIndex[source[e.Index + e.Count]];
                }
                int iteratingResultsIndex = resultsIndex;
                // The SelectMany lambda records each new element's source position and offset as
                // it runs; the List constructor forces it to run fully before the loop below.
                List<TResult> results = new List<TResult>(e.Elements.SelectMany((element, index) =>
                {
                    IEnumerable<TResult> innerResults = selector(element);

                    List<TResult> resultsList = new List<TResult>(innerResults);
                    sourceToSourceIndex.Add(element, e.Index + index);
                    sourceToResultsIndex.Add(element, iteratingResultsIndex);
                    selectedResults.Add(element, resultsList);
                    iteratingResultsIndex += resultsList.Count;
                    return resultsList;
                }));

                // Elements after the batch move right by e.Count in source and by the batch's
                // total result count in the flattened list. Example: inserting one element with 2
                // results just before c at offset 2 moves c to offset 4.
                for (int i = e.Index + e.Count; i < source.Count; i++)
                {
                    sourceToSourceIndex[source[i]] = i;
                    sourceToResultsIndex[source[i]] += results.Count;
                }

                rangeObservableCollection.InsertRange(resultsIndex, results);
            };
            EventHandler<ElementsMovedEventArgs<TSource>> elementsMoved = (sender, e) =>
            {
                // The first moved element's offset is read before the span is renumbered, giving
                // the block's old start in the result.
                TSource firstMovedSource = e.Elements.First();
                int movedFromIndex = sourceToResultsIndex[firstMovedSource];

                int beginningIndex = e.FromIndex < e.ToIndex ? e.FromIndex : e.ToIndex;
                int endIndex = (e.FromIndex > e.ToIndex ? e.FromIndex : e.ToIndex) + e.Count;
                int resultsIndex = 0;
                // Renumbering starts where the element just before the affected span ends, or at 0
                // when the span begins at the start of source.
                if (beginningIndex > 0)
                {
                    TSource prevSource = source[beginningIndex - 1];
                    resultsIndex = sourceToResultsIndex[prevSource] + selectedResults[prevSource].Count;
                }
                int currentIndex = resultsIndex;

                // Offsets across the span are rebuilt from the current source order by adding up
                // each element's stored result count.
                for (int i = beginningIndex; i < endIndex; i++)
                {
                    TSource movedSource = source[i];
                    sourceToSourceIndex[movedSource] = i;
                    sourceToResultsIndex[movedSource] = currentIndex;
                    IList<TResult> results = selectedResults[movedSource];
                    currentIndex += results.Count;
                }

                // After renumbering, the first moved element's offset is where its block now
                // starts; the block length is the sum of the moved elements' result counts.
                int toIndex = sourceToResultsIndex[firstMovedSource];

                rangeObservableCollection.MoveRange(movedFromIndex, toIndex, e.Elements.Sum(element => selectedResults[element].Count));
            };
            EventHandler<ElementMembershipEventArgs<TSource>> elementsRemoved = (sender, e) =>
            {
                List<TResult> oldResults = new List<TResult>();
                // The removed elements' results are gathered in the batch's order before their
                // entries are dropped, so they can be released later.
                foreach (TSource removedElement in e.Elements)
                {
                    oldResults.AddRange(selectedResults[removedElement]);
                    sourceToSourceIndex.Remove(removedElement);
                    sourceToResultsIndex.Remove(removedElement);
                    selectedResults.Remove(removedElement);
                }

                int resultsIndex = 0;
                // The removed block began right after the element at e.Index - 1, which is still
                // present, so that element's end is the result position to remove from.
                if (e.Index > 0)
                {
                    TSource prevSource = source[e.Index - 1];
                    resultsIndex = sourceToResultsIndex[prevSource] + selectedResults[prevSource].Count;
                }
                int iteratingResultsIndex = resultsIndex;
                // Every later element is renumbered for both its source position and its offset.
                for (int i = e.Index; i < source.Count; i++)
                {
                    TSource element = source[i];
                    sourceToSourceIndex[element] = i;
                    sourceToResultsIndex[element] = iteratingResultsIndex;
                    iteratingResultsIndex += selectedResults[element].Count;
                }

                rangeObservableCollection.RemoveRange(resultsIndex, oldResults.Count);

                // Results are released only after the collection has removed them.
                if (!(releaser is null))
                {
                    foreach (TResult oldResult in oldResults)
                    {
                        releaser(oldResult);
                    }
                }
            };
            monitor.ElementPropertyChanged += elementPropertyChanged;
            monitor.ElementsAdded += elementsAdded;
            monitor.ElementsMoved += elementsMoved;
            monitor.ElementsRemoved += elementsRemoved;

            return new LiveEnumerable<TResult>(rangeObservableCollection, () =>
            {
                monitor.ElementPropertyChanged -= elementPropertyChanged;
                monitor.ElementsAdded -= elementsAdded;
                monitor.ElementsMoved -= elementsMoved;
                monitor.ElementsRemoved -= elementsRemoved;
                monitor.Dispose();
            });
        }

        #endregion

        #region Sum

        /// <summary>
        /// A running total of selector values, updated by differences instead of resumming.
        /// selectorValues keeps each element's last value, because after a property change only the
        /// stored value says how much to subtract. The result is created valid even for an empty
        /// source, starting at zero.
        /// </summary>
        public static LiveAggregateValue<decimal> LiveSum<TSource>(this IList<TSource> source, Func<TSource, decimal> selector, params string[] selectorProperties)
              where TSource : class
        {
            Dictionary<TSource, decimal> selectorValues = new Dictionary<TSource, decimal>();
            decimal sum = default;
            foreach (TSource element in source)
            {
                decimal elementValue = selector(element);
                sum += elementValue;
                // Add throws if an element repeats in source.
                selectorValues.Add(element, elementValue);
            }

            LiveCollectionMonitor<TSource> monitor = LiveCollectionMonitor<TSource>.Monitor(source, selectorProperties);
            // Declared null first because the teardown lambda captures these variables before the
            // handlers are assigned.
            EventHandler<ElementPropertyChangedEventArgs<TSource>> elementPropertyChanged = null;
            EventHandler<ElementMembershipEventArgs<TSource>> elementsAdded = null;
            EventHandler<ElementMembershipEventArgs<TSource>> elementsRemoved = null;
            LiveAggregateValue<decimal> result = new LiveAggregateValue<decimal>(true, sum, out Action<bool> setValidity, out Action<decimal> setValue, () =>
              {
                  monitor.ElementPropertyChanged -= elementPropertyChanged;
                  monitor.ElementsAdded -= elementsAdded;
                  monitor.ElementsRemoved -= elementsRemoved;
                  monitor.Dispose();
              });

            elementPropertyChanged = (sender, e) =>
              {
                  TSource element = e.Element;
                  decimal oldValue = selectorValues[element];
                  decimal newValue = selector(element);
                  // Example: total 10 and an element moving from 4 to 6 gives a difference of 2,
                  // so 12 is published. An unchanged value publishes nothing.
                  if (oldValue != newValue)
                  {
                      selectorValues[element] = newValue;
                      setValue(result.Value + (newValue - oldValue));
                  }
              };
            elementsAdded = (sender, e) =>
              {
                  // The batch's values are summed first and published in a single setValue call.
                  decimal sumChange = default;
                  foreach (TSource element in e.Elements)
                  {
                      decimal elementValue = selector(element);
                      selectorValues.Add(element, elementValue);
                      sumChange += elementValue;
                  }
                  setValue(result.Value + sumChange);
              };
            elementsRemoved = (sender, e) =>
              {
                  // A batch as large as the table is treated as removing everything: the total is
                  // set to zero instead of subtracted, and the table is replaced.
                  if (selectorValues.Count == e.Count)
                  {
                      selectorValues = new Dictionary<TSource, decimal>();
                      setValue(decimal.Zero);
                  }
                  else
                  {
                      decimal sumChange = default;
                      foreach (TSource element in e.Elements)
                      {
                          // The stored value is subtracted rather than selector's current output,
                          // since the stored value is what was added to the total.
                          sumChange -= selectorValues[element];
                          selectorValues.Remove(element);
                      }
                      setValue(result.Value + sumChange);
                  }
              };

            monitor.ElementPropertyChanged += elementPropertyChanged;
            monitor.ElementsAdded += elementsAdded;
            monitor.ElementsRemoved += elementsRemoved;

            return result;
        }

        /// <summary>
        /// Same scheme as the decimal version, using lifted nullable arithmetic: a null from
        /// selector makes the running sum null, and adding to or subtracting from a null total
        /// gives null again.
        /// </summary>
        public static LiveAggregateValue<decimal?> LiveSum<TSource>(this IList<TSource> source, Func<TSource, decimal?> selector, params string[] selectorProperties)
            where TSource : class
        {
            Dictionary<TSource, decimal?> selectorValues = new Dictionary<TSource, decimal?>();
            decimal? sum = new decimal?(decimal.Zero);
            foreach (TSource element in source)
            {
                decimal? elementValue = selector(element);
                sum = sum + elementValue;
                selectorValues.Add(element, elementValue);
            }

            LiveCollectionMonitor<TSource> monitor = LiveCollectionMonitor<TSource>.Monitor(source, selectorProperties);
            EventHandler<ElementPropertyChangedEventArgs<TSource>> elementPropertyChanged = null;
            EventHandler<ElementMembershipEventArgs<TSource>> elementsAdded = null;
            EventHandler<ElementMembershipEventArgs<TSource>> elementsRemoved = null;
            LiveAggregateValue<decimal?> result = new LiveAggregateValue<decimal?>(true, sum, out Action<bool> setValidity, out Action<decimal?> setValue, () =>
             {
                 monitor.ElementPropertyChanged -= elementPropertyChanged;
                 monitor.ElementsAdded -= elementsAdded;
                 monitor.ElementsRemoved -= elementsRemoved;
                 monitor.Dispose();
             });

            elementPropertyChanged = (sender, e) =>
            {
                TSource element = e.Element;
                decimal? oldValue = selectorValues[element];
                decimal? newValue = selector(element);
                if (oldValue != newValue)
                {
                    selectorValues[element] = newValue;
                    // Under lifted arithmetic, a null old or new value makes the difference null,
                    // and so makes the published total null.
                    setValue(result.Value + (newValue - oldValue));
                }
            };
            elementsAdded = (sender, e) =>
            {
                decimal? sumChange = new decimal?(decimal.Zero);
                foreach (TSource element in e.Elements)
                {
                    decimal? elementValue = selector(element);
                    selectorValues.Add(element, elementValue);
                    sumChange = sumChange + elementValue;
                }
                setValue(result.Value + sumChange);
            };
            elementsRemoved = (sender, e) =>
            {
                if (selectorValues.Count == e.Count)
                {
                    selectorValues = new Dictionary<TSource, decimal?>();
                    // new decimal?(default) is zero, not null, so emptying the source brings the
                    // total back to 0.
                    setValue(new decimal?(default));
                }
                else
                {
                    decimal? sumChange = new decimal?(decimal.Zero);
                    foreach (TSource element in e.Elements)
                    {
                        sumChange = sumChange - selectorValues[element];
                        selectorValues.Remove(element);
                    }
                    setValue(result.Value + sumChange);
                }
            };

            monitor.ElementPropertyChanged += elementPropertyChanged;
            monitor.ElementsAdded += elementsAdded;
            monitor.ElementsRemoved += elementsRemoved;

            return result;
        }

        /// <summary>
        /// Same difference-based scheme for double. Each update adds a rounded difference, so after
        /// many changes the total may differ in its last digits from a fresh sum of the same
        /// values.
        /// </summary>
        public static LiveAggregateValue<double> LiveSum<TSource>(this IList<TSource> source, Func<TSource, double> selector, params string[] selectorProperties)
              where TSource : class
        {
            Dictionary<TSource, double> selectorValues = new Dictionary<TSource, double>();
            double sum = default;
            foreach (TSource element in source)
            {
                double elementValue = selector(element);
                sum += elementValue;
                selectorValues.Add(element, elementValue);
            }

            LiveCollectionMonitor<TSource> monitor = LiveCollectionMonitor<TSource>.Monitor(source, selectorProperties);
            EventHandler<ElementPropertyChangedEventArgs<TSource>> elementPropertyChanged = null;
            EventHandler<ElementMembershipEventArgs<TSource>> elementsAdded = null;
            EventHandler<ElementMembershipEventArgs<TSource>> elementsRemoved = null;
            LiveAggregateValue<double> result = new LiveAggregateValue<double>(true, sum, out Action<bool> setValidity, out Action<double> setValue, () =>
              {
                  monitor.ElementPropertyChanged -= elementPropertyChanged;
                  monitor.ElementsAdded -= elementsAdded;
                  monitor.ElementsRemoved -= elementsRemoved;
                  monitor.Dispose();
              });

            elementPropertyChanged = (sender, e) =>
              {
                  TSource element = e.Element;
                  double oldValue = selectorValues[element];
                  double newValue = selector(element);
                  // Example: total 2.5 and an element moving from 1.0 to 1.5 publishes 3.0.
                  if (oldValue != newValue)
                  {
                      selectorValues[element] = newValue;
                      setValue(result.Value + (newValue - oldValue));
                  }
              };
            elementsAdded = (sender, e) =>
              {
                  double sumChange = default;
                  foreach (TSource element in e.Elements)
                  {
                      double elementValue = selector(element);
                      selectorValues.Add(element, elementValue);
                      sumChange += elementValue;
                  }
                  setValue(result.Value + sumChange);
              };
            elementsRemoved = (sender, e) =>
              {
                  // Removing every tracked element publishes exactly 0.0 instead of subtracting.
                  if (selectorValues.Count == e.Count)
                  {
                      selectorValues = new Dictionary<TSource, double>();
                      setValue(0.0);
                  }
                  else
                  {
                      double sumChange = default;
                      foreach (TSource element in e.Elements)
                      {
                          sumChange -= selectorValues[element];
                          selectorValues.Remove(element);
                      }
                      setValue(result.Value + sumChange);
                  }
              };

            monitor.ElementPropertyChanged += elementPropertyChanged;
            monitor.ElementsAdded += elementsAdded;
            monitor.ElementsRemoved += elementsRemoved;

            return result;
        }

        /// <summary>
        /// Nullable double follows the lifted rules of the nullable decimal version: a null value
        /// makes the total null.
        /// </summary>
        public static LiveAggregateValue<double?> LiveSum<TSource>(this IList<TSource> source, Func<TSource, double?> selector, params string[] selectorProperties)
            where TSource : class
        {
            Dictionary<TSource, double?> selectorValues = new Dictionary<TSource, double?>();
            double? sum = new double?(0.0);
            foreach (TSource element in source)
            {
                double? elementValue = selector(element);
                sum = sum + elementValue;
                selectorValues.Add(element, elementValue);
            }

            LiveCollectionMonitor<TSource> monitor = LiveCollectionMonitor<TSource>.Monitor(source, selectorProperties);
            EventHandler<ElementPropertyChangedEventArgs<TSource>> elementPropertyChanged = null;
            EventHandler<ElementMembershipEventArgs<TSource>> elementsAdded = null;
            EventHandler<ElementMembershipEventArgs<TSource>> elementsRemoved = null;
            LiveAggregateValue<double?> result = new LiveAggregateValue<double?>(true, sum, out Action<bool> setValidity, out Action<double?> setValue, () =>
              {
                  monitor.ElementPropertyChanged -= elementPropertyChanged;
                  monitor.ElementsAdded -= elementsAdded;
                  monitor.ElementsRemoved -= elementsRemoved;
                  monitor.Dispose();
              });

            elementPropertyChanged = (sender, e) =>
              {
                  TSource element = e.Element;
                  double? oldValue = selectorValues[element];
                  double? newValue = selector(element);
                  if (oldValue != newValue)
                  {
                      selectorValues[element] = newValue;
                      setValue(result.Value + (newValue - oldValue));
                  }
              };
            elementsAdded = (sender, e) =>
              {
                  double? sumChange = new double?(0.0);
                  foreach (TSource element in e.Elements)
                  {
                      double? elementValue = selector(element);
                      selectorValues.Add(element, elementValue);
                      sumChange = sumChange + elementValue;
                  }
                  setValue(result.Value + sumChange);
              };
            elementsRemoved = (sender, e) =>
              {
                  if (selectorValues.Count == e.Count)
                  {
                      selectorValues = new Dictionary<TSource, double?>();
                      // Emptying the source publishes a non-null 0.0.
                      setValue(new double?(0.0));
                  }
                  else
                  {
                      double? sumChange = new double?(0.0);
                      foreach (TSource element in e.Elements)
                      {
                          sumChange = sumChange - selectorValues[element];
                          selectorValues.Remove(element);
                      }
                      setValue(result.Value + sumChange);
                  }
              };

            monitor.ElementPropertyChanged += elementPropertyChanged;
            monitor.ElementsAdded += elementsAdded;
            monitor.ElementsRemoved += elementsRemoved;

            return result;
        }

        /// <summary>
        /// Same difference-based scheme for float, with the same rounding behaviour as the double
        /// version.
        /// </summary>
        public static LiveAggregateValue<float> LiveSum<TSource>(this IList<TSource> source, Func<TSource, float> selector, params string[] selectorProperties)
              where TSource : class
        {
            Dictionary<TSource, float> selectorValues = new Dictionary<TSource, float>();
            float sum = default;
            foreach (TSource element in source)
            {
                float elementValue = selector(element);
                sum += elementValue;
                selectorValues.Add(element, elementValue);
            }

            LiveCollectionMonitor<TSource> monitor = LiveCollectionMonitor<TSource>.Monitor(source, selectorProperties);
            EventHandler<ElementPropertyChangedEventArgs<TSource>> elementPropertyChanged = null;
            EventHandler<ElementMembershipEventArgs<TSource>> elementsAdded = null;
            EventHandler<ElementMembershipEventArgs<TSource>> elementsRemoved = null;
            LiveAggregateValue<float> result = new LiveAggregateValue<float>(true, sum, out Action<bool> setValidity, out Action<float> setValue, () =>
              {
                  monitor.ElementPropertyChanged -= elementPropertyChanged;
                  monitor.ElementsAdded -= elementsAdded;
                  monitor.ElementsRemoved -= elementsRemoved;
                  monitor.Dispose();
              });

            elementPropertyChanged = (sender, e) =>
              {
                  TSource element = e.Element;
                  float oldValue = selectorValues[element];
                  float newValue = selector(element);
                  // Only a real change publishes a new total, which saves a setValue call when a
                  // watched property changes without affecting the value.
                  if (oldValue != newValue)
                  {
                      selectorValues[element] = newValue;
                      setValue(result.Value + (newValue - oldValue));
                  }
              };
            elementsAdded = (sender, e) =>
              {
                  float sumChange = default;
                  foreach (TSource element in e.Elements)
                  {
                      float elementValue = selector(element);
                      selectorValues.Add(element, elementValue);
                      sumChange += elementValue;
                  }
                  setValue(result.Value + sumChange);
              };
            elementsRemoved = (sender, e) =>
              {
                  // Removing everything publishes exactly 0f.
                  if (selectorValues.Count == e.Count)
                  {
                      selectorValues = new Dictionary<TSource, float>();
                      setValue(0f);
                  }
                  else
                  {
                      float sumChange = default;
                      foreach (TSource element in e.Elements)
                      {
                          sumChange -= selectorValues[element];
                          selectorValues.Remove(element);
                      }
                      setValue(result.Value + sumChange);
                  }
              };

            monitor.ElementPropertyChanged += elementPropertyChanged;
            monitor.ElementsAdded += elementsAdded;
            monitor.ElementsRemoved += elementsRemoved;

            return result;
        }

        /// <summary>
        /// Nullable float under lifted arithmetic: any null value makes the total null.
        /// </summary>
        public static LiveAggregateValue<float?> LiveSum<TSource>(this IList<TSource> source, Func<TSource, float?> selector, params string[] selectorProperties)
            where TSource : class
        {
            Dictionary<TSource, float?> selectorValues = new Dictionary<TSource, float?>();
            float? sum = new float?(0f);
            foreach (TSource element in source)
            {
                float? elementValue = selector(element);
                sum = sum + elementValue;
                selectorValues.Add(element, elementValue);
            }

            LiveCollectionMonitor<TSource> monitor = LiveCollectionMonitor<TSource>.Monitor(source, selectorProperties);
            EventHandler<ElementPropertyChangedEventArgs<TSource>> elementPropertyChanged = null;
            EventHandler<ElementMembershipEventArgs<TSource>> elementsAdded = null;
            EventHandler<ElementMembershipEventArgs<TSource>> elementsRemoved = null;
            LiveAggregateValue<float?> result = new LiveAggregateValue<float?>(true, sum, out Action<bool> setValidity, out Action<float?> setValue, () =>
              {
                  monitor.ElementPropertyChanged -= elementPropertyChanged;
                  monitor.ElementsAdded -= elementsAdded;
                  monitor.ElementsRemoved -= elementsRemoved;
                  monitor.Dispose();
              });

            elementPropertyChanged = (sender, e) =>
              {
                  TSource element = e.Element;
                  float? oldValue = selectorValues[element];
                  float? newValue = selector(element);
                  if (oldValue != newValue)
                  {
                      selectorValues[element] = newValue;
                      setValue(result.Value + (newValue - oldValue));
                  }
              };
            elementsAdded = (sender, e) =>
              {
                  float? sumChange = new float?(0f);
                  foreach (TSource element in e.Elements)
                  {
                      float? elementValue = selector(element);
                      selectorValues.Add(element, elementValue);
                      sumChange = sumChange + elementValue;
                  }
                  setValue(result.Value + sumChange);
              };
            elementsRemoved = (sender, e) =>
              {
                  if (selectorValues.Count == e.Count)
                  {
                      selectorValues = new Dictionary<TSource, float?>();
                      setValue(new float?(0f));
                  }
                  else
                  {
                      float? sumChange = new float?(0f);
                      foreach (TSource element in e.Elements)
                      {
                          sumChange = sumChange - selectorValues[element];
                          selectorValues.Remove(element);
                      }
                      setValue(result.Value + sumChange);
                  }
              };

            monitor.ElementPropertyChanged += elementPropertyChanged;
            monitor.ElementsAdded += elementsAdded;
            monitor.ElementsRemoved += elementsRemoved;

            return result;
        }

        /// <summary>
        /// Same difference-based scheme for int.
        /// </summary>
        public static LiveAggregateValue<int> LiveSum<TSource>(this IList<TSource> source, Func<TSource, int> selector, params string[] selectorProperties)
              where TSource : class
        {
            Dictionary<TSource, int> selectorValues = new Dictionary<TSource, int>();
            int sum = 0;
            foreach (TSource element in source)
            {
                int elementValue = selector(element);
                sum += elementValue;
                selectorValues.Add(element, elementValue);
            }

            LiveCollectionMonitor<TSource> monitor = LiveCollectionMonitor<TSource>.Monitor(source, selectorProperties);
            EventHandler<ElementPropertyChangedEventArgs<TSource>> elementPropertyChanged = null;
            EventHandler<ElementMembershipEventArgs<TSource>> elementsAdded = null;
            EventHandler<ElementMembershipEventArgs<TSource>> elementsRemoved = null;
            LiveAggregateValue<int> result = new LiveAggregateValue<int>(true, sum, out Action<bool> setValidity, out Action<int> setValue, () =>
              {
                  monitor.ElementPropertyChanged -= elementPropertyChanged;
                  monitor.ElementsAdded -= elementsAdded;
                  monitor.ElementsRemoved -= elementsRemoved;
                  monitor.Dispose();
              });

            elementPropertyChanged = (sender, e) =>
              {
                  TSource element = e.Element;
                  int oldValue = selectorValues[element];
                  int newValue = selector(element);
                  // Example: total 10 and an element moving from 7 to 3 gives a difference of -4,
                  // so 6 is published.
                  if (oldValue != newValue)
                  {
                      selectorValues[element] = newValue;
                      setValue(result.Value + (newValue - oldValue));
                  }
              };
            elementsAdded = (sender, e) =>
              {
                  int sumChange = 0;
                  foreach (TSource element in e.Elements)
                  {
                      int elementValue = selector(element);
                      selectorValues.Add(element, elementValue);
                      sumChange += elementValue;
                  }
                  setValue(result.Value + sumChange);
              };
            elementsRemoved = (sender, e) =>
              {
                  // Removing every tracked element publishes 0 directly.
                  if (selectorValues.Count == e.Count)
                  {
                      selectorValues = new Dictionary<TSource, int>();
                      setValue(0);
                  }
                  else
                  {
                      int sumChange = 0;
                      foreach (TSource element in e.Elements)
                      {
                          sumChange -= selectorValues[element];
                          selectorValues.Remove(element);
                      }
                      setValue(result.Value + sumChange);
                  }
              };

            monitor.ElementPropertyChanged += elementPropertyChanged;
            monitor.ElementsAdded += elementsAdded;
            monitor.ElementsRemoved += elementsRemoved;

            return result;
        }

        /// <summary>
        /// Nullable int under lifted arithmetic: any null value makes the total null, and emptying
        /// the source publishes a non-null 0.
        /// </summary>
        public static LiveAggregateValue<int?> LiveSum<TSource>(this IList<TSource> source, Func<TSource, int?> selector, params string[] selectorProperties)
            where TSource : class
        {
            Dictionary<TSource, int?> selectorValues = new Dictionary<TSource, int?>();
            int? sum = new int?(0);
            foreach (TSource element in source)
            {
                int? elementValue = selector(element);
                sum = sum + elementValue;
                selectorValues.Add(element, elementValue);
            }

            LiveCollectionMonitor<TSource> monitor = LiveCollectionMonitor<TSource>.Monitor(source, selectorProperties);
            EventHandler<ElementPropertyChangedEventArgs<TSource>> elementPropertyChanged = null;
            EventHandler<ElementMembershipEventArgs<TSource>> elementsAdded = null;
            EventHandler<ElementMembershipEventArgs<TSource>> elementsRemoved = null;
            LiveAggregateValue<int?> result = new LiveAggregateValue<int?>(true, sum, out Action<bool> setValidity, out Action<int?> setValue, () =>
              {
                  monitor.ElementPropertyChanged -= elementPropertyChanged;
                  monitor.ElementsAdded -= elementsAdded;
                  monitor.ElementsRemoved -= elementsRemoved;
                  monitor.Dispose();
              });

            elementPropertyChanged = (sender, e) =>
              {
                  TSource element = e.Element;
                  int? oldValue = selectorValues[element];
                  int? newValue = selector(element);
                  if (oldValue != newValue)
                  {
                      selectorValues[element] = newValue;
                      setValue(result.Value + (newValue - oldValue));
                  }
              };
            elementsAdded = (sender, e) =>
              {
                  int? sumChange = new int?(0);
                  foreach (TSource element in e.Elements)
                  {
                      int? elementValue = selector(element);
                      selectorValues.Add(element, elementValue);
                      sumChange = sumChange + elementValue;
                  }
                  setValue(result.Value + sumChange);
              };
            elementsRemoved = (sender, e) =>
              {
                  if (selectorValues.Count == e.Count)
                  {
                      selectorValues = new Dictionary<TSource, int?>();
                      setValue(new int?(0));
                  }
                  else
                  {
                      int? sumChange = new int?(0);
                      foreach (TSource element in e.Elements)
                      {
                          sumChange = sumChange - selectorValues[element];
                          selectorValues.Remove(element);
                      }
                      setValue(result.Value + sumChange);
                  }
              };

            monitor.ElementPropertyChanged += elementPropertyChanged;
            monitor.ElementsAdded += elementsAdded;
            monitor.ElementsRemoved += elementsRemoved;

            return result;
        }

        /// <summary>
        /// Same difference-based scheme for long.
        /// </summary>
        public static LiveAggregateValue<long> LiveSum<TSource>(this IList<TSource> source, Func<TSource, long> selector, params string[] selectorProperties)
                      where TSource : class
        {
            Dictionary<TSource, long> selectorValues = new Dictionary<TSource, long>();
            long sum = 0L;
            foreach (TSource element in source)
            {
                long elementValue = selector(element);
                sum += elementValue;
                selectorValues.Add(element, elementValue);
            }

            LiveCollectionMonitor<TSource> monitor = LiveCollectionMonitor<TSource>.Monitor(source, selectorProperties);
            EventHandler<ElementPropertyChangedEventArgs<TSource>> elementPropertyChanged = null;
            EventHandler<ElementMembershipEventArgs<TSource>> elementsAdded = null;
            EventHandler<ElementMembershipEventArgs<TSource>> elementsRemoved = null;
            LiveAggregateValue<long> result = new LiveAggregateValue<long>(true, sum, out Action<bool> setValidity, out Action<long> setValue, () =>
              {
                  monitor.ElementPropertyChanged -= elementPropertyChanged;
                  monitor.ElementsAdded -= elementsAdded;
                  monitor.ElementsRemoved -= elementsRemoved;
                  monitor.Dispose();
              });

            elementPropertyChanged = (sender, e) =>
              {
                  TSource element = e.Element;
                  long oldValue = selectorValues[element];
                  long newValue = selector(element);
                  // The difference is taken between the stored and the fresh value, so the total
                  // moves by exactly the element's change.
                  if (oldValue != newValue)
                  {
                      selectorValues[element] = newValue;
                      setValue(result.Value + (newValue - oldValue));
                  }
              };
            elementsAdded = (sender, e) =>
              {
                  long sumChange = 0L;
                  foreach (TSource element in e.Elements)
                  {
                      long elementValue = selector(element);
                      selectorValues.Add(element, elementValue);
                      sumChange += elementValue;
                  }
                  setValue(result.Value + sumChange);
              };
            elementsRemoved = (sender, e) =>
              {
                  // Removing every tracked element publishes 0L directly.
                  if (selectorValues.Count == e.Count)
                  {
                      selectorValues = new Dictionary<TSource, long>();
                      setValue(0L);
                  }
                  else
                  {
                      long sumChange = 0L;
                      foreach (TSource element in e.Elements)
                      {
                          sumChange -= selectorValues[element];
                          selectorValues.Remove(element);
                      }
                      setValue(result.Value + sumChange);
                  }
              };

            monitor.ElementPropertyChanged += elementPropertyChanged;
            monitor.ElementsAdded += elementsAdded;
            monitor.ElementsRemoved += elementsRemoved;

            return result;
        }

        /// <summary>
        /// Nullable long under lifted arithmetic: any null value makes the total null, and emptying
        /// the source publishes a non-null 0L.
        /// </summary>
        public static LiveAggregateValue<long?> LiveSum<TSource>(this IList<TSource> source, Func<TSource, long?> selector, params string[] selectorProperties)
            where TSource : class
        {
            Dictionary<TSource, long?> selectorValues = new Dictionary<TSource, long?>();
            long? sum = new long?(0L);
            foreach (TSource element in source)
            {
                long? elementValue = selector(element);
                sum = sum + elementValue;
                selectorValues.Add(element, elementValue);
            }

            LiveCollectionMonitor<TSource> monitor = LiveCollectionMonitor<TSource>.Monitor(source, selectorProperties);
            EventHandler<ElementPropertyChangedEventArgs<TSource>> elementPropertyChanged = null;
            EventHandler<ElementMembershipEventArgs<TSource>> elementsAdded = null;
            EventHandler<ElementMembershipEventArgs<TSource>> elementsRemoved = null;
            LiveAggregateValue<long?> result = new LiveAggregateValue<long?>(true, sum, out Action<bool> setValidity, out Action<long?> setValue, () =>
              {
                  monitor.ElementPropertyChanged -= elementPropertyChanged;
                  monitor.ElementsAdded -= elementsAdded;
                  monitor.ElementsRemoved -= elementsRemoved;
                  monitor.Dispose();
              });

            elementPropertyChanged = (sender, e) =>
              {
                  TSource element = e.Element;
                  long? oldValue = selectorValues[element];
                  long? newValue = selector(element);
                  if (oldValue != newValue)
                  {
                      selectorValues[element] = newValue;
                      setValue(result.Value + (newValue - oldValue));
                  }
              };
            elementsAdded = (sender, e) =>
              {
                  long? sumChange = new long?(0L);
                  foreach (TSource element in e.Elements)
                  {
                      long? elementValue = selector(element);
                      selectorValues.Add(element, elementValue);
                      sumChange = sumChange + elementValue;
                  }
                  setValue(result.Value + sumChange);
              };
            elementsRemoved = (sender, e) =>
              {
                  if (selectorValues.Count == e.Count)
                  {
                      selectorValues = new Dictionary<TSource, long?>();
                      setValue(new long?(0L));
                  }
                  else
                  {
                      long? sumChange = new long?(0L);
                      foreach (TSource element in e.Elements)
                      {
                          sumChange = sumChange - selectorValues[element];
                          selectorValues.Remove(element);
                      }
                      setValue(result.Value + sumChange);
                  }
              };

            monitor.ElementPropertyChanged += elementPropertyChanged;
            monitor.ElementsAdded += elementsAdded;
            monitor.ElementsRemoved += elementsRemoved;

            return result;
        }

        #endregion

        /// <summary>
        /// Wraps the list itself using the single-argument LiveEnumerable constructor, with no
        /// operator or teardown action.
        /// </summary>
        public static LiveEnumerable<TSource> ToLiveEnumerable<TSource>(this IList<TSource> source)
        {
            return new LiveEnumerable<TSource>(source);
        }

        #region Where

        /// <summary>
        /// Forwards to the overload below with a null context.
        /// </summary>
        public static LiveEnumerable<TSource> LiveWhere<TSource>(this IList<TSource> source, Func<TSource, bool> predicate, params string[] predicateProperties)
            where TSource : class
        {
            return LiveWhere(source, null, predicate, predicateProperties);
        }

        /// <summary>
        /// The result holds the source elements that satisfy predicate, kept in step as elements
        /// arrive, leave, or change one of predicateProperties. currentItems mirrors the result as
        /// a set, so a membership check needs no search of the collection and repeated
        /// notifications cannot add or remove an element twice.
        /// </summary>
        public static LiveEnumerable<TSource> LiveWhere<TSource>(this IList<TSource> source, SynchronizationContext synchronizationContext, Func<TSource, bool> predicate, params string[] predicateProperties)
            where TSource : class
        {
            SynchronizedRangeObservableCollection<TSource> rangeObservableCollection =
                new SynchronizedRangeObservableCollection<TSource>(synchronizationContext, source.Where(predicate), SynchronizationMode.SendToContext);
            // Built from the collection's contents so it starts equal to the filtered snapshot.
            HashSet<TSource> currentItems = new HashSet<TSource>(rangeObservableCollection);

            LiveCollectionMonitor<TSource> monitor = LiveCollectionMonitor<TSource>.Monitor(source, predicateProperties);
            EventHandler<ElementPropertyChangedEventArgs<TSource>> elementPropertyChanged = (sender, e) =>
             {
                 TSource element = e.Element;
                 // An element that newly passes is appended at the end rather than at its source
                 // position; one that stops passing is removed.
                 if (predicate(element))
                 {
                     if (currentItems.Add(element))
                     {
                         rangeObservableCollection.Add(element);
                     }
                 }
                 else
                 {
                     if (currentItems.Remove(element))
                     {
                         rangeObservableCollection.Remove(element);
                     }
                 }
             };
            EventHandler<ElementMembershipEventArgs<TSource>> elementsAdded = (sender, e) =>
            {
                // elementsToAdd is a deferred query, so predicate runs once for UnionWith and
                // again for AddRange.
                IEnumerable<TSource> elementsToAdd = e.Elements.Where(predicate);
                currentItems.UnionWith(elementsToAdd);
                rangeObservableCollection.AddRange(elementsToAdd);
            };
            EventHandler<ElementMembershipEventArgs<TSource>> elementsRemoved = (sender, e) =>
            {
                // The intersection is taken before ExceptWith, so it still holds the removed
                // elements that were in the result; only those are removed from the collection.
                HashSet<TSource> intersection = new HashSet<TSource>(currentItems);
                intersection.IntersectWith(e.Elements);
                currentItems.ExceptWith(e.Elements);
                rangeObservableCollection.RemoveRange(intersection);
            };
            monitor.ElementPropertyChanged += elementPropertyChanged;
            monitor.ElementsAdded += elementsAdded;
            monitor.ElementsRemoved += elementsRemoved;

            // The teardown action detaches the handlers before disposing the monitor.
            return new LiveEnumerable<TSource>(rangeObservableCollection, () =>
            {
                monitor.ElementPropertyChanged -= elementPropertyChanged;
                monitor.ElementsAdded -= elementsAdded;
                monitor.ElementsRemoved -= elementsRemoved;
                monitor.Dispose();
            });
        }

        #endregion
    }
}
