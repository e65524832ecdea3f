/*
 * Turns a list's own change notifications into added, removed and moved events, and keeps a
 * property handler on each element while any properties are named. A snapshot of the list is
 * refreshed on every list change before any event is raised, and an element's property change is
 * reported only while the element is in that snapshot. Subscriptions start in the private
 * constructor, reached through Monitor, and end in Dispose. A source without collection
 * notifications is watched only for property changes of the elements it held when monitoring
 * began.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace Allevik
{
    /// <summary>
    /// Watches a list for added, removed and moved elements, and its elements for changes of the
    /// properties named (none named: membership only). Events are raised after the list changed;
    /// a reset is reported as all old elements removed, then all new ones added.
    /// </summary>
    public sealed class LiveCollectionMonitor<T> : IDisposable
    {
        private readonly IList<T> source;
        private readonly HashSet<string> properties;
        /// <summary>
        /// Copy of the source taken at the last list change; Reset reports it as removed and
        /// Dispose unsubscribes from it.
        /// </summary>
        private List<T> elements;

        public event EventHandler<ElementPropertyChangedEventArgs<T>> ElementPropertyChanged;
        public event EventHandler<ElementMembershipEventArgs<T>> ElementsAdded;
        public event EventHandler<ElementMembershipEventArgs<T>> ElementsRemoved;
        public event EventHandler<ElementsMovedEventArgs<T>> ElementsMoved;

        public static LiveCollectionMonitor<T> Monitor(IList<T> source, params string[] properties) => new LiveCollectionMonitor<T>(source, properties);

        private LiveCollectionMonitor(IList<T> source, string[] properties)
        {
            this.source = source;
            // A null property list means membership only.
            this.properties = new HashSet<string>(properties ?? new string[0]);
            elements = source.ToList();
            Watch(elements, true);
            if (source is INotifyCollectionChanged notifying)
                notifying.CollectionChanged += SourceCollectionChanged;
        }

        /// <summary>
        /// Removing the handler before adding it keeps each element at one handler, even when an
        /// element that is already watched is added again. With no properties named, nothing is
        /// subscribed at all.
        /// </summary>
        private void Watch(IEnumerable<T> items, bool watch)
        {
            if (properties.Count == 0)
                return;
            foreach (var notifying in items.OfType<INotifyPropertyChanged>())
            {
                notifying.PropertyChanged -= ElementChanged;
                if (watch)
                    notifying.PropertyChanged += ElementChanged;
            }
        }

        private void ElementChanged(object sender, PropertyChangedEventArgs e)
        {
            // An empty name means every property changed. An element that an earlier handler of the
            // same change took out of the list is no longer reported.
            if ((string.IsNullOrEmpty(e.PropertyName) || properties.Contains(e.PropertyName)) && elements.Contains((T)sender))
                ElementPropertyChanged?.Invoke(this, new ElementPropertyChangedEventArgs<T>((T)sender, e.PropertyName));
        }

        private void SourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // The old snapshot is kept for Reset, whose event arguments carry no old items.
            var oldElements = elements;
            elements = source.ToList();
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Move:
                    // Membership is unchanged, so subscriptions stay as they are.
                    ElementsMoved?.Invoke(this, new ElementsMovedEventArgs<T>(e.OldItems.Cast<T>().ToList(), e.OldStartingIndex, e.NewStartingIndex));
                    return;
                case NotifyCollectionChangedAction.Reset:
                    Removed(oldElements, 0);
                    Added(elements, 0);
                    return;
            }
            // A Replace carries both lists, giving a removal and then an addition at the same
            // index.
            if (e.OldItems != null)
                Removed(e.OldItems.Cast<T>().ToList(), e.OldStartingIndex);
            if (e.NewItems != null)
                Added(e.NewItems.Cast<T>().ToList(), e.NewStartingIndex);
        }

        private void Removed(IList<T> items, int index)
        {
            Watch(items, false);
            // An empty list raises no event, for example on a reset of a list that was and stays
            // empty.
            if (items.Count > 0)
                ElementsRemoved?.Invoke(this, new ElementMembershipEventArgs<T>(items, index));
        }

        private void Added(IList<T> items, int index)
        {
            Watch(items, true);
            if (items.Count > 0)
                ElementsAdded?.Invoke(this, new ElementMembershipEventArgs<T>(items, index));
        }

        /// <summary>
        /// Unhooks from the source first so no further change refreshes the snapshot, then
        /// unsubscribes every element in the last snapshot.
        /// </summary>
        public void Dispose()
        {
            if (source is INotifyCollectionChanged notifying)
                notifying.CollectionChanged -= SourceCollectionChanged;
            Watch(elements, false);
        }
    }

    public class ElementPropertyChangedEventArgs<T> : EventArgs
    {
        public ElementPropertyChangedEventArgs(T element, string propertyName)
        {
            Element = element;
            PropertyName = propertyName;
        }

        public T Element { get; }
        public string PropertyName { get; }
    }

    /// <summary>
    /// Index is the position of the first element in the list; after a reset it is 0 and Elements
    /// holds the whole old or new content.
    /// </summary>
    public class ElementMembershipEventArgs<T> : EventArgs
    {
        public ElementMembershipEventArgs(IList<T> elements, int index)
        {
            Elements = elements;
            Index = index;
        }

        public IList<T> Elements { get; }
        public int Index { get; }
        public int Count => Elements.Count;
    }

    public class ElementsMovedEventArgs<T> : EventArgs
    {
        public ElementsMovedEventArgs(IList<T> elements, int fromIndex, int toIndex)
        {
            Elements = elements;
            FromIndex = fromIndex;
            ToIndex = toIndex;
        }

        public IList<T> Elements { get; }
        public int FromIndex { get; }
        public int ToIndex { get; }
        public int Count => Elements.Count;
    }
}
