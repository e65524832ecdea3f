using System;
using System.Threading;
using System.Threading.Tasks;
using Nito.AsyncEx;

namespace Allevik
{
    /// <summary>
    /// Provides both async lock functionality that allows nesting by the same caller.
    /// Make sure you don't use a configured awaiter before or else the main thread's synccontext will be set to null <br/>
    /// </summary>
    public class ReentrantAsyncLock
    {
        private AsyncLock asyncLock = new AsyncLock();
        /// <summary>
        /// A non-null value means the current async flow already holds the lock, which is what lets
        /// nested calls enter without waiting.
        /// </summary>
        private AsyncLocal<IDisposable> reservations = new AsyncLocal<IDisposable>();

        /// <summary>
        /// Acquires the lock and executes the supplied action. 
        /// </summary>
        public void AcquireAndExecute(Action action)
        {
            // Only the outermost call in a flow acquires the lock; nested calls see the stored
            // releaser and reuse it.
            var heldReservation = reservations.Value;
            if (heldReservation == null)
                reservations.Value = asyncLock.Lock();

            try
            {
                action();
            }
            finally
            {
                // Only the call that acquired the lock releases it, so nested calls leave it held
                // for the outer one.
                if (heldReservation == null)
                {
                    reservations.Value?.Dispose();
                    reservations.Value = null;
                }
            }
        }

        /// <summary>
        /// Acquires the lock and executes the supplied function. 
        /// </summary>
        /// <returns>
        ///     The results of the function.
        /// </returns>
        public T AcquireAndExecute<T>(Func<T> func)
        {
            var heldReservation = reservations.Value;
            if (heldReservation == null)
                reservations.Value = asyncLock.Lock();

            try
            {
                return func();
            }
            finally
            {
                if (heldReservation == null)
                {
                    reservations.Value?.Dispose();
                    reservations.Value = null;
                }
            }
        }

        /// <summary>
        /// Acquires the lock and executes the supplied action. 
        /// </summary>
        public async Task AcquireAndExecuteAsync(Action action)
        {
            var heldReservation = reservations.Value;
            if (heldReservation == null)
            {
                // The await happens before the releaser is stored, so until it completes the flow
                // is not yet marked as holding the lock.
                IDisposable result = await asyncLock.LockAsync().ConfigureAwait(false);
                // An AsyncLocal value set inside an async method flows into the calls it makes
                // afterwards but does not flow back to the caller; the releaser is stored for the
                // nested calls made below.
                reservations.Value = result;
            }

            try
            {
                action();
            }
            finally
            {
                if (heldReservation == null)
                {
                    // Clearing the value lets a later call in the same flow acquire the lock
                    // again.
                    reservations.Value?.Dispose();
                    reservations.Value = null;
                }
            }
        }

        /// <summary>
        /// Acquires the lock and executes the supplied function. 
        /// </summary>
        public async Task AcquireAndExecuteAsync(Func<Task> asyncAction)
        {
            var heldReservation = reservations.Value;
            if (heldReservation == null)
            {
                IDisposable result = await asyncLock.LockAsync().ConfigureAwait(false);
                reservations.Value = result;
            }

            try
            {
                // The awaited delegate runs in this flow, so its own nested calls see the stored
                // releaser and do not wait on the lock.
                await asyncAction().ConfigureAwait(false);
            }
            finally
            {
                if (heldReservation == null)
                {
                    reservations.Value?.Dispose();
                    reservations.Value = null;
                }
            }
        }

        /// <summary>
        /// Acquires the lock and executes the supplied action. 
        /// </summary>
        public async Task<T> AcquireAndExecuteAsync<T>(Func<T> func)
        {
            var heldReservation = reservations.Value;
            if (heldReservation == null)
            {
                IDisposable result = await asyncLock.LockAsync().ConfigureAwait(false);
                reservations.Value = result;
            }

            try
            {
                return func();
            }
            finally
            {
                if (heldReservation == null)
                {
                    reservations.Value?.Dispose();
                    reservations.Value = null;
                }
            }
        }

        /// <summary>
        /// Acquires the lock and executes the supplied function. 
        /// </summary>
        public async Task<T> AcquireAndExecuteAsync<T>(Func<Task<T>> asyncFunc)
        {
            var heldReservation = reservations.Value;
            if (heldReservation == null)
            {
                IDisposable result = await asyncLock.LockAsync().ConfigureAwait(false);
                reservations.Value = result;
            }

            try
            {
                return await asyncFunc().ConfigureAwait(false);
            }
            finally
            {
                if (heldReservation == null)
                {
                    reservations.Value?.Dispose();
                    reservations.Value = null;
                }
            }
        }
    }
}
