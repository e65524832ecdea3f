using System;
using System.Threading.Tasks;

namespace Allevik
{
	/// <content>Defines the synchronization guards of the transactor.</content>
	public abstract partial class Transactor
	{
		/// <summary>Runs <paramref name="action"/> inside the publicly callable <see cref="Transactor"/> synchronization guard.</summary>
		/// <param name="action">A function to target.</param>
		/// <returns>A task that represents the completion of the original function. Unless the task is canceled or faulted, the task is completed synchronously.</returns>
		protected async Task SyncGuardAsync (Action action)
		{
			// The value is read once, before any acquisition, so that the finally block can tell
			// whether this call took the lock or only joined one already held further up the same
			// flow.
			var dataLockAcquisition = DataLockAcquisition.Value;

			// Only need to lock if we don't have an active AsyncReaderWriterLock within this Transactor context.
			if (dataLockAcquisition == null)
			{
				// The lock is taken in reader mode, so several guarded calls may run at once,
				// while a writer on the same lock excludes them. If the flow already holds the
				// lock in any mode, this call neither takes it again nor releases it.
				DataLockAcquisition.Value = await DataLock.ReaderLockAsync ().ConfigureAwait (false);

				// The access mode is set only when this call takes the lock. A nested call keeps
				// whatever mode the outer holder recorded.
				DataLockAccessMode.Value = AccessMode.Shared;
			}

			// The try starts only after the lock is held. If ReaderLockAsync faults or is
			// canceled, nothing was stored and nothing is released.
			try
			{
				action ();
			}
			finally
			{
				// If we have acquired the lock for this call, accuratelly release it.
				if (dataLockAcquisition == null)
				{
					// Only the call that took the lock disposes it, which releases the reader
					// hold. Nested calls skip this, so the outermost guard decides when the lock
					// is released.
					DataLockAcquisition.Value!.Dispose ();
					// The slot is cleared after the release so that a later guarded call in the
					// same flow takes the lock again, instead of treating a released hold as still
					// active.
					DataLockAcquisition.Value = null;
				}
			}
		}

		/// <summary>Runs <paramref name="func"/> inside the publicly callable <see cref="Transactor"/> synchronization guard.</summary>
		/// <typeparam name="T">The type of the value returned by the original function.</typeparam>
		/// <param name="func">A function to target.</param>
		/// <returns>A task that represents the completion of the original function. Unless the task is canceled or faulted, the task is completed synchronously.</returns>
		protected async Task<T> SyncGuardAsync<T> (Func<T> func)
		{
			var dataLockAcquisition = DataLockAcquisition.Value;

			// Only need to lock if we don't have an active AsyncReaderWriterLock within this Transactor context.
			if (dataLockAcquisition == null)
			{
				DataLockAcquisition.Value = await DataLock.ReaderLockAsync ().ConfigureAwait (false);

				DataLockAccessMode.Value = AccessMode.Shared;
			}

			try
			{
				return func ();
			}
			finally
			{
				// If we have acquired the lock for this call, accurately release it.
				if (dataLockAcquisition == null)
				{
					DataLockAcquisition.Value!.Dispose ();
					DataLockAcquisition.Value = null;
				}
			}
		}

		/// <summary>Runs <paramref name="asyncAction"/> inside the publicly callable <see cref="Transactor"/> synchronization guard.</summary>
		/// <param name="asyncAction">An asynchronous action to target.</param>
		/// <returns>A task that represents the completion of the original action. Unless the task is canceled, faulted or <paramref name="asyncAction"/> does not complete synchronously, the task is completed synchronously.</returns>
		protected async Task SyncGuardAsync (Func<Task> asyncAction)
		{
			var dataLockAcquisition = DataLockAcquisition.Value;

			// Only need to lock if we don't have an active AsyncReaderWriterLock within this Transactor context.
			if (dataLockAcquisition == null)
			{
				DataLockAcquisition.Value = await DataLock.ReaderLockAsync ().ConfigureAwait (false);

				DataLockAccessMode.Value = AccessMode.Shared;
			}

			try
			{
				// The lock stays held across this await until the asynchronous action completes,
				// not just until it returns its task.
				await asyncAction ().ConfigureAwait (false);
			}
			finally
			{
				// If we have acquired the lock for this call, accruately release it.
				if (dataLockAcquisition == null)
				{
					DataLockAcquisition.Value!.Dispose ();
					DataLockAcquisition.Value = null;
				}
			}
		}

		/// <summary>Runs <paramref name="asyncFunc"/> inside the publicly callable <see cref="Transactor"/> synchronization guard.</summary>
		/// <typeparam name="T">The type of the value returned by the original function.</typeparam>
		/// <param name="asyncFunc">An asynchronous function to target.</param>
		/// <returns>A task that represents the completion of the original function and unwraps its potentially asynchronous return value. Unless the task is canceled, faulted or <paramref name="asyncFunc"/> does not complete synchronously, the task is completed synchronously.</returns>
		protected async Task<T> SyncGuardAsync<T> (Func<Task<T>> asyncFunc)
		{
			var dataLockAcquisition = DataLockAcquisition.Value;

			// Only need to lock if we don't have an active AsyncReaderWriterLock within this Transactor context.
			if (dataLockAcquisition == null)
			{
				DataLockAcquisition.Value = await DataLock.ReaderLockAsync ().ConfigureAwait (false);

				DataLockAccessMode.Value = AccessMode.Shared;
			}

			try
			{
				// The value is returned only after the finally block has released any lock this
				// call took. An exception from the function still passes through the release.
				return await asyncFunc ().ConfigureAwait (false);
			}
			finally
			{
				// If we have acquired the lock for this call, accruately release it.
				if (dataLockAcquisition == null)
				{
					DataLockAcquisition.Value!.Dispose ();
					DataLockAcquisition.Value = null;
				}
			}
		}

		/// <summary>Runs <paramref name="action"/> inside the internal <see cref="Transactor"/> synchronization guard.</summary>
		/// <param name="action">A function to target.</param>
		/// <returns>A task that represents the completion of the original function. Unless the task is cancelled or faulted, the task is completed synchronously.</returns>
		protected async Task FlowStackGuardAsync (Action action)
		{
			// The flow stack lock uses the same ownership rule as the data lock: the snapshot
			// decides whether this call owns the release. The two locks are tracked independently,
			// so holding one has no effect on whether the other is taken.
			var flowStackLockAcquisition = FlowStackLockAcquisition.Value;

			// Only need to lock if we don't have an active AsyncReaderWriterLock within this Transactor context.
			if (flowStackLockAcquisition == null)
			{
				// A reader hold here lets concurrent internal flows proceed together, while a
				// writer on the flow stack lock excludes them.
				FlowStackLockAcquisition.Value = await FlowStackLock.ReaderLockAsync ().ConfigureAwait (false);

				FlowStackAccessMode.Value = AccessMode.Shared;
			}

			try
			{
				action ();
			}
			finally
			{
				// If we have acquired the lock for this call, accurately release it.
				if (flowStackLockAcquisition == null)
				{
					// Only the call that took the hold releases it. Nested guards leave it to the
					// outermost one.
					FlowStackLockAcquisition.Value!.Dispose ();
					// The slot is cleared so that the next guarded call in this flow acquires
					// afresh.
					FlowStackLockAcquisition.Value = null;
				}
			}
		}

		/// <summary>Runs <paramref name="func"/> inside the internal <see cref="Transactor"/> synchronization guard.</summary>
		/// <typeparam name="T">The type of the value returned by the original function.</typeparam>
		/// <param name="func">A function to target.</param>
		/// <returns>A task that represents the completion of original function. Unless the task is cancelled or faulted, the task is completed synchronously.</returns>
		protected async Task<T> FlowStackGuardAsync<T> (Func<T> func)
		{
			var flowStackLockAcquisition = FlowStackLockAcquisition.Value;

			// Only need to lock if we don't have an active AsyncReaderWriterLock within this Transactor context.
			if (flowStackLockAcquisition == null)
			{
				FlowStackLockAcquisition.Value = await FlowStackLock.ReaderLockAsync ().ConfigureAwait (false);

				FlowStackAccessMode.Value = AccessMode.Shared;
			}

			try
			{
				return func ();
			}
			finally
			{
				// If we have acquired the lock for this call, accurately release it.
				if (flowStackLockAcquisition == null)
				{
					FlowStackLockAcquisition.Value!.Dispose ();
					FlowStackLockAcquisition.Value = null;
				}
			}
		}

		/// <summary>Runs <paramref name="asyncAction"/> inside the internal <see cref="Transactor"/> synchronization guard.</summary>
		/// <param name="asyncAction">An asynchronous action to target.</param>
		/// <returns>A task that represents the completion of the original action. Unless the task is canceled, faulted or <paramref name="asyncAction"/> does not complete synchronously, the task is completed synchronously.</returns>
		protected async Task FlowStackGuardAsync (Func<Task> asyncAction)
		{
			var flowStackLockAcquisition = FlowStackLockAcquisition.Value;

			// Only need to lock if we don't have an active AsyncReaderWriterLock within this Transactor context.
			if (flowStackLockAcquisition == null)
			{
				FlowStackLockAcquisition.Value = await FlowStackLock.ReaderLockAsync ().ConfigureAwait (false);

				FlowStackAccessMode.Value = AccessMode.Shared;
			}

			try
			{
				// The hold covers the whole asynchronous action, including its continuations.
				await asyncAction ().ConfigureAwait (false);
			}
			finally
			{
				// If we have acquired the lock for this call, accruately release it.
				if (flowStackLockAcquisition == null)
				{
					FlowStackLockAcquisition.Value!.Dispose ();
					FlowStackLockAcquisition.Value = null;
				}
			}
		}

		/// <summary>Runs <paramref name="asyncFunc"/> inside the internal <see cref="Transactor"/> synchronization guard.</summary>
		/// <typeparam name="T">The type of the value returned by the original function.</typeparam>
		/// <param name="asyncFunc">An asynchronous function to target.</param>
		/// <returns>A task that represents the completion of the original function and unwraps its potentially asynchronous return value. Unless the task is canceled, faulted or <paramref name="asyncFunc"/> does not complete synchronously, the task is completed synchronously.</returns>
		protected async Task<T> FlowStackGuardAsync<T> (Func<Task<T>> asyncFunc)
		{
			var flowStackLockAcquisition = FlowStackLockAcquisition.Value;

			// Only need to lock if we don't have an active AsyncReaderWriterLock within this Transactor context.
			if (flowStackLockAcquisition == null)
			{
				FlowStackLockAcquisition.Value = await FlowStackLock.ReaderLockAsync ().ConfigureAwait (false);

				FlowStackAccessMode.Value = AccessMode.Shared;
			}

			try
			{
				return await asyncFunc ().ConfigureAwait (false);
			}
			finally
			{
				// If we have acquired the lock for this call, accruately release it.
				if (flowStackLockAcquisition == null)
				{
					FlowStackLockAcquisition.Value!.Dispose ();
					FlowStackLockAcquisition.Value = null;
				}
			}
		}
	}
}
