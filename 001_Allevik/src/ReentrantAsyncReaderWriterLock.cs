/*
 * Runs a caller-supplied delegate while holding either a shared read lock or an exclusive write
 * lock from one AsyncReaderWriterLock, and lets nested calls in the same synchronous or async flow
 * reuse the lock already held. Each overload follows the same steps: read the flow's reservation
 * from the AsyncLocal slot, acquire only if none exists, run the delegate, then release in finally
 * only when this call did the acquiring. The overloads differ only in blocking versus awaiting the
 * lock and in the delegate's shape.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Nito.AsyncEx;
using Allevik.Entities;

namespace Allevik
{
    public class ReentrantAsyncReaderWriterLock
    {
        public void AcquireAndExecute(AccessMode accessMode, Action action)
        {
            // A null handle means no enclosing call in this flow holds the lock, so this call is
            // the outermost one and owns both acquisition and release.
            var (currentAccess, lockingHandle) = reservations.Value;

            if (lockingHandle == null)
            {
                // The mode is stored with the handle so nested calls can see what kind of access
                // is already held; the synchronous overloads block the thread until the lock is
                // granted.
                reservations.Value = (accessMode, accessMode == AccessMode.ReadOnly ? asyncReaderWriterLock.ReaderLock() : asyncReaderWriterLock.WriterLock());
            }
            else if (currentAccess == AccessMode.ReadOnly && accessMode == AccessMode.Exclusive)
            {
                // An exclusive request nested inside a read-only reservation would wait for the
                // reader this same flow still holds, so it fails at once instead. Read-only inside
                // exclusive, and same-mode nesting, run under the held lock without acquiring
                // again.
                throw new AvertingDeadlockException();
            }

            try
            {
                action();
            }
            finally
            {
                // This tests the value captured at entry, not the current slot, so a nested call
                // never releases the outer call's lock. Example: outer ReadOnly acquires, inner
                // ReadOnly sees a handle, runs, and leaves the release to the outer finally.
                if (lockingHandle == null)
                {
                    reservations.Value.Item2.Dispose();
                    // Clearing the slot makes the next top-level call in this flow acquire afresh
                    // rather than reuse a disposed handle.
                    reservations.Value = default;
                }
            }
        }

        public T AcquireAndExecute<T>(AccessMode accessMode, Func<T> func)
        {
            var (currentAccess, lockingHandle) = reservations.Value;

            if (lockingHandle == null)
            {
                reservations.Value = (accessMode, accessMode == AccessMode.ReadOnly ? asyncReaderWriterLock.ReaderLock() : asyncReaderWriterLock.WriterLock());
            }
            else if (currentAccess == AccessMode.ReadOnly && accessMode == AccessMode.Exclusive)
            {
                throw new AvertingDeadlockException();
            }

            try
            {
                return func();
            }
            finally
            {
                if (lockingHandle == null)
                {
                    reservations.Value.Item2.Dispose();
                    reservations.Value = default;
                }
            }
        }

        public async Task AcquireAndExecuteAsync(AccessMode accessMode, Action action)
        {
            var (currentAccess, lockingHandle) = reservations.Value;

            if (lockingHandle == null)
            {
                // The lock is awaited rather than blocked on; the synchronous action then runs
                // while it is held.
                reservations.Value = (accessMode, accessMode == AccessMode.ReadOnly ? await asyncReaderWriterLock.ReaderLockAsync().ConfigureAwait(false) : await asyncReaderWriterLock.WriterLockAsync().ConfigureAwait(false));
            }
            else if (currentAccess == AccessMode.ReadOnly && accessMode == AccessMode.Exclusive)
            {
                throw new AvertingDeadlockException();
            }

            try
            {
                action();
            }
            finally
            {
                if (lockingHandle == null)
                {
                    reservations.Value.Item2.Dispose();
                    reservations.Value = default;
                }
            }
        }

        public async Task AcquireAndExecuteAsync(AccessMode accessMode, Func<Task> asyncAction)
        {
            var (currentAccess, lockingHandle) = reservations.Value;

            if (lockingHandle == null)
            {
                reservations.Value = (accessMode, accessMode == AccessMode.ReadOnly ? await asyncReaderWriterLock.ReaderLockAsync().ConfigureAwait(false) : await asyncReaderWriterLock.WriterLockAsync().ConfigureAwait(false));
            }
            else if (currentAccess == AccessMode.ReadOnly && accessMode == AccessMode.Exclusive)
            {
                throw new AvertingDeadlockException();
            }

            try
            {
                // The lock stays held across the awaited work, and the AsyncLocal reservation
                // flows into it, so nested calls made inside asyncAction reuse it.
                await asyncAction().ConfigureAwait(false);
            }
            finally
            {
                if (lockingHandle == null)
                {
                    reservations.Value.Item2.Dispose();
                    reservations.Value = default;
                }
            }
        }

        public async Task<T> AcquireAndExecuteAsync<T>(AccessMode accessMode, Func<T> func)
        {
            var (currentAccess, lockingHandle) = reservations.Value;

            if (lockingHandle == null)
            {
                reservations.Value = (accessMode, accessMode == AccessMode.ReadOnly ? await asyncReaderWriterLock.ReaderLockAsync().ConfigureAwait(false) : await asyncReaderWriterLock.WriterLockAsync().ConfigureAwait(false));
            }
            else if (currentAccess == AccessMode.ReadOnly && accessMode == AccessMode.Exclusive)
            {
                throw new AvertingDeadlockException();
            }

            try
            {
                return func();
            }
            finally
            {
                if (lockingHandle == null)
                {
                    reservations.Value.Item2.Dispose();
                    reservations.Value = default;
                }
            }
        }

        public async Task<T> AcquireAndExecuteAsync<T>(AccessMode accessMode, Func<Task<T>> asyncFunc)
        {
            var (currentAccess, lockingHandle) = reservations.Value;

            if (lockingHandle == null)
            {
                reservations.Value = (accessMode, accessMode == AccessMode.ReadOnly ? await asyncReaderWriterLock.ReaderLockAsync().ConfigureAwait(false) : await asyncReaderWriterLock.WriterLockAsync().ConfigureAwait(false));
            }
            else if (currentAccess == AccessMode.ReadOnly && accessMode == AccessMode.Exclusive)
            {
                throw new AvertingDeadlockException();
            }

            try
            {
                // Awaiting inside the try makes the release in finally wait until the returned
                // task completes.
                return await asyncFunc().ConfigureAwait(false);
            }
            finally
            {
                if (lockingHandle == null)
                {
                    reservations.Value.Item2.Dispose();
                    reservations.Value = default;
                }
            }
        }

        private readonly AsyncReaderWriterLock asyncReaderWriterLock = new AsyncReaderWriterLock();
        /// <summary>
        /// Per-flow reservation: the mode held and the handle whose disposal releases the lock; the
        /// default value, with a null handle, means nothing is held.
        /// </summary>
        private readonly AsyncLocal<(AccessMode, IDisposable)> reservations = new AsyncLocal<(AccessMode, IDisposable)>();
    }
}
