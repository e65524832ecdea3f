/*
 * Presents any list as a read-only, change-notifying collection, and runs an optional callback
 * when it is disposed explicitly. The constructor settles on one ReadOnlyObservableCollection
 * wrapper. Every interface member, including both change events, is an explicit implementation
 * that forwards to that wrapper, so Dispose is the only public member and callers reach the list
 * members through an interface. Notifications come only from changes to the backing
 * ObservableCollection; a plain list input is copied, so later changes to that list are not seen.
 */
using Nito.AsyncEx;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Allevik
{
    public class LiveEnumerable<T>: IDisposable, INotifyCollectionChanged, INotifyPropertyChanged, ICollection, IEnumerable, ICollection<T>, IEnumerable<T>, IList, IList<T>, IReadOnlyCollection<T>, IReadOnlyList<T>
    {
        /// <summary>
        /// The single wrapper that every member forwards to; only the constructor assigns it,
        /// despite the private setter.
        /// </summary>
        private ReadOnlyObservableCollection<T> ReadOnlyObservableCollection { get; set; }
        /// <summary>
        /// Callback supplied by the creator; it may be null, in which case disposal does nothing.
        /// </summary>
        private Action OnDispose { get; }

        internal LiveEnumerable(IList<T> list, Action onDispose = null)
        {
            // Another LiveEnumerable hands over its wrapper, so both instances observe the same
            // backing collection and raise the same events.
            if (list is LiveEnumerable<T>)
            {
                ReadOnlyObservableCollection = ((LiveEnumerable<T>)list).ReadOnlyObservableCollection;
            }
            else if (list is ReadOnlyObservableCollection<T>)
            {
                // An existing read-only wrapper is reused as is.
                ReadOnlyObservableCollection = list as ReadOnlyObservableCollection<T>;
            }
            else if (list is ObservableCollection<T>)
            {
                // An ObservableCollection is wrapped live, so later adds and removes on it reach
                // this view and its subscribers.
                ReadOnlyObservableCollection = new ReadOnlyObservableCollection<T>((ObservableCollection<T>)list);
            }
            else
            {
                // Any other list is copied into a fresh ObservableCollection, so this view is a
                // snapshot taken here; adding to the source List<T> afterwards leaves Count
                // unchanged.
                ReadOnlyObservableCollection = new ReadOnlyObservableCollection<T>(new ObservableCollection<T>(list));
            }
            OnDispose = onDispose;
        }
        /// <summary>
        /// The finalizer passes false, so OnDispose never runs from the finalizer; only an explicit
        /// Dispose call invokes it.
        /// </summary>
        ~LiveEnumerable()
        {
            Dispose(false);
        }
        #region Finalizable Disposal
        public void Dispose()
        {
            Dispose(true);
            // Once the callback has run, finalization is no longer needed and is skipped.
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Subclasses can override this to add cleanup; the flag is true when called from Dispose
        /// and false when called from the finalizer.
        /// </summary>
        protected virtual void Dispose(Boolean cleanUpManagedObjects)
        {
            if (cleanUpManagedObjects && OnDispose != null)
            {
                OnDispose();
            }
        }
        #endregion
        #region INotifyCollectionChanged
        /// <summary>
        /// The wrapper implements its events explicitly, hence the casts; handlers receive the
        /// inner wrapper as sender, not this object.
        /// </summary>
        event NotifyCollectionChangedEventHandler INotifyCollectionChanged.CollectionChanged
        {
            add
            {
                ((INotifyCollectionChanged)ReadOnlyObservableCollection).CollectionChanged += value;
            }
            remove
            {
                ((INotifyCollectionChanged)ReadOnlyObservableCollection).CollectionChanged -= value;
            }
        }
        #endregion
        #region INotifyPropertyChanged
        event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
        {
            add
            {
                ((INotifyPropertyChanged)ReadOnlyObservableCollection).PropertyChanged += value;
            }
            remove
            {
                ((INotifyPropertyChanged)ReadOnlyObservableCollection).PropertyChanged -= value;
            }
        }
        #endregion
        #region ICollection
        /// <summary>
        /// Count and the sync members are read from the wrapper at call time, so they reflect the
        /// backing collection's current state.
        /// </summary>
        int ICollection.Count => ((ICollection)ReadOnlyObservableCollection).Count;
        bool ICollection.IsSynchronized => ((ICollection)ReadOnlyObservableCollection).IsSynchronized;
        object ICollection.SyncRoot => ((ICollection)ReadOnlyObservableCollection).SyncRoot;
        void ICollection.CopyTo(Array array, int index) => ((ICollection)ReadOnlyObservableCollection).CopyTo(array, index);
        #endregion
        #region ICollection<T>
        int ICollection<T>.Count => ((ICollection<T>)ReadOnlyObservableCollection).Count;
        /// <summary>
        /// The wrapper is read-only, so this reports true, and the Add, Clear and Remove below
        /// throw NotSupportedException instead of changing anything.
        /// </summary>
        bool ICollection<T>.IsReadOnly => ((ICollection<T>)ReadOnlyObservableCollection).IsReadOnly;
        void ICollection<T>.Add(T item) => ((ICollection<T>)ReadOnlyObservableCollection).Add(item);
        void ICollection<T>.Clear() => ((ICollection<T>)ReadOnlyObservableCollection).Clear();
        bool ICollection<T>.Contains(T item) => ((ICollection<T>)ReadOnlyObservableCollection).Contains(item);
        void ICollection<T>.CopyTo(T[] array, int arrayIndex) => ((ICollection<T>)ReadOnlyObservableCollection).CopyTo(array, arrayIndex);
        bool ICollection<T>.Remove(T item) => ((ICollection<T>)ReadOnlyObservableCollection).Remove(item);
        #endregion
        #region IEnumerable
        IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable)ReadOnlyObservableCollection).GetEnumerator();
        #endregion
        #region IEnumerable<T>
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => ((IEnumerable<T>)ReadOnlyObservableCollection).GetEnumerator();
        #endregion
        #region IList
        bool IList.IsFixedSize => ((IList)ReadOnlyObservableCollection).IsFixedSize;
        bool IList.IsReadOnly => ((IList)ReadOnlyObservableCollection).IsReadOnly;
        object IList.this[int index]
        {
            get
            {
                return ((IList)ReadOnlyObservableCollection)[index];
            }
            set
            {
                ((IList)ReadOnlyObservableCollection)[index] = value;
            }
        }
        /// <summary>
        /// Each mutating IList member here, like the setter above, throws NotSupportedException
        /// from the wrapper.
        /// </summary>
        int IList.Add(object value) => ((IList)ReadOnlyObservableCollection).Add(value);
        void IList.Clear() => ((IList)ReadOnlyObservableCollection).Clear();
        bool IList.Contains(object value) => ((IList)ReadOnlyObservableCollection).Contains(value);
        int IList.IndexOf(object value) => ((IList)ReadOnlyObservableCollection).IndexOf(value);
        void IList.Insert(int index, object value) => ((IList)ReadOnlyObservableCollection).Insert(index, value);
        #region IList.Remove
        void IList.Remove(object value) => ((IList)ReadOnlyObservableCollection).Remove(value);
        #endregion
        void IList.RemoveAt(int index) => ((IList)ReadOnlyObservableCollection).RemoveAt(index);
        #endregion
        #region IList<T>
        T IList<T>.this[int index]
        {
            get
            {
                return ((IList<T>)ReadOnlyObservableCollection)[index];
            }
            set
            {
                ((IList<T>)ReadOnlyObservableCollection)[index] = value;
            }
        }
        int IList<T>.IndexOf(T item) => ((IList<T>)ReadOnlyObservableCollection).IndexOf(item);
        void IList<T>.Insert(int index, T item) => ((IList<T>)ReadOnlyObservableCollection).Insert(index, item);
        void IList<T>.RemoveAt(int index) => ((IList<T>)ReadOnlyObservableCollection).RemoveAt(index);
        #endregion
        #region IReadOnlyCollection<T>
        int IReadOnlyCollection<T>.Count => ((IReadOnlyCollection<T>)ReadOnlyObservableCollection).Count;
        #endregion
        #region IReadOnlyList<T>
        /// <summary>
        /// An index outside 0 to Count - 1 throws ArgumentOutOfRangeException from the backing
        /// collection.
        /// </summary>
        T IReadOnlyList<T>.this[int index] => ((IReadOnlyList<T>)ReadOnlyObservableCollection)[index];
        #endregion
    }
}
