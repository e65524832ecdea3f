using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;

namespace Allevik
{
	/// <summary>
	/// An observable collection whose changes run on its owner's synchronization context (e.g. the
	/// UI thread) in the mode given: sent and waited for, or posted. With no owner, mode None, or a
	/// call already on the owner's context, they run inline.
	/// </summary>
	public class SynchronizedObservableCollection<T> : ObservableCollection<T>
	{
		private readonly SynchronizationContext owner;

		public SynchronizedObservableCollection() { }

		public SynchronizedObservableCollection(SynchronizationContext owner, SynchronizationMode mode = SynchronizationMode.SendToContext)
		{
			this.owner = owner;
			SynchronizationMode = mode;
		}

		public SynchronizedObservableCollection(SynchronizationContext owner, IEnumerable<T> collection, SynchronizationMode mode = SynchronizationMode.SendToContext) : base(collection)
		{
			this.owner = owner;
			SynchronizationMode = mode;
		}

		public SynchronizationMode SynchronizationMode { get; set; }

		private bool IsInline => owner == null || SynchronizationMode == SynchronizationMode.None || SynchronizationContext.Current == owner;

		protected void Execute(Action action)
		{
			if (IsInline)
				action();
			else if (SynchronizationMode == SynchronizationMode.PostToContext)
				owner.Post(_ => action(), null);
			else
				owner.Send(_ => action(), null);
		}

		/// <summary>
		/// A value is always waited for, so this sends even in Post mode.
		/// </summary>
		protected TR Execute<TR>(Func<TR> func)
		{
			if (IsInline)
				return func();
			var result = default(TR);
			owner.Send(_ => result = func(), null);
			return result;
		}

		protected override void InsertItem(int index, T item) => Execute(() => base.InsertItem(index, item));

		protected override void RemoveItem(int index) => Execute(() => base.RemoveItem(index));

		protected override void SetItem(int index, T item) => Execute(() => base.SetItem(index, item));

		protected override void MoveItem(int oldIndex, int newIndex) => Execute(() => base.MoveItem(oldIndex, newIndex));

		protected override void ClearItems() => Execute(() => base.ClearItems());
	}
}
