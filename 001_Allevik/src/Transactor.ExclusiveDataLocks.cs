using Nito.AsyncEx;

using Allevik.Entities;
using Allevik.Localization;

using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Allevik
{
    /// <summary>
    /// A <see cref="Transactor"/> of persistent data.
    /// </summary>
    public abstract partial class Transactor
    {
        /// <summary>
        /// Asynchronously locks the <see cref="DataLock"/> for exclusive write access.
        /// </summary>
        /// <typeparam name="T">The result type.</typeparam>
        /// <param name="asyncFunc">The function to execute after the <see cref="DataLock"/> has been acquired.</param>
        /// <returns>A <see cref="Task"/> with the result of the locked function.</returns>
        /// <remarks>
        /// This controls the state of this <see cref="Transactor"/>. Make sure to lock this whenever another thread or
        /// other additional method calls will be accessing this <see cref="Transactor"/>, e.g., enumerating through eager
        /// or lazy returned values of a transaction that haven't executed until after the transaction has completed.
        /// </remarks>
        protected async Task<T> DataLockExclusiveAsync<T>(Func<Task<T>> asyncFunc)
        {
            // True only for the outermost call on this async flow; nested calls that already hold
            // the lock reuse it and must not release it.
            bool mustReleaseDataLock;
            // A null acquisition means this flow holds no DataLock, so the writer lock is taken
            // here. If the flow already holds it exclusively, the call nests without waiting
            // again.
            if (mustReleaseDataLock = DataLockAcquisition.Value == null)
            {
                DataLockAcquisition.Value = await DataLock.WriterLockAsync().ConfigureAwait(false);
                // The mode is recorded so that a later nested exclusive request in a shared scope
                // can be detected.
                DataLockAccessMode.Value = AccessMode.Exclusive;
            }
            else if (DataLockAccessMode.Value == AccessMode.Shared)
                throw new AvertingDeadlockException(Text.AvertingDeadlockExceptionExclusiveEscalation);
            // The release happens in finally, so an exception from the callback still frees the
            // writer lock. Only the acquiring frame disposes and clears the slot.
            try
            {
                return await asyncFunc().ConfigureAwait(false);
            }
            finally
            {
                if (mustReleaseDataLock)
                {
                    DataLockAcquisition.Value.Dispose();
                    // The slot is cleared so that the next call on this flow sees no lock and
                    // acquires again. The access mode is left as it was; it is only read while the
                    // slot is non-null.
                    DataLockAcquisition.Value = null;
                }
            }
        }

        /// <summary>
        /// Asynchronously locks the <see cref="DataLock"/> for exclusive write access.
        /// </summary>
        /// <param name="asyncAction">The action to execute after the <see cref="DataLock"/> has been acquired.</param>
        /// <returns>A <see cref="Task"/> that tracks the execution of the locked action.</returns>
        /// <remarks>
        /// This controls the state of this <see cref="Transactor"/>. Make sure to lock this whenever another thread or
        /// other additional method calls will be accessing this <see cref="Transactor"/>, e.g., enumerating through eager
        /// or lazy returned values of a transaction that haven't executed until after the transaction has completed.
        /// </remarks>
        protected async Task DataLockExclusiveAsync(Func<Task> asyncAction)
        {
            // Same rule as the Task<T> overload: only the frame that acquired the writer lock
            // releases it.
            bool mustReleaseDataLock;
            // A shared hold cannot be raised to a writer lock without waiting on itself, so that
            // case throws AvertingDeadlockException instead of blocking forever.
            if (mustReleaseDataLock = DataLockAcquisition.Value == null)
            {
                DataLockAcquisition.Value = await DataLock.WriterLockAsync().ConfigureAwait(false);
                DataLockAccessMode.Value = AccessMode.Exclusive;
            }
            else if (DataLockAccessMode.Value == AccessMode.Shared)
                throw new AvertingDeadlockException(Text.AvertingDeadlockExceptionExclusiveEscalation);
            try
            {
                await asyncAction().ConfigureAwait(false);
            }
            finally
            {
                if (mustReleaseDataLock)
                {
                    DataLockAcquisition.Value.Dispose();
                    DataLockAcquisition.Value = null;
                }
            }
        }

        /// <summary>
        /// Asynchronously locks the <see cref="DataLock"/> for exclusive write access.
        /// </summary>
        /// <typeparam name="T">The result type.</typeparam>
        /// <param name="func">The function to execute after the <see cref="DataLock"/> has been acquired.</param>
        /// <returns>A <see cref="Task"/> with the result of the locked function.</returns>
        /// <remarks>
        /// This controls the state of this <see cref="Transactor"/>. Make sure to lock this whenever another thread or
        /// other additional method calls will be accessing this <see cref="Transactor"/>, e.g., enumerating through eager
        /// or lazy returned values of a transaction that haven't executed until after the transaction has completed.
        /// </remarks>
        protected async Task<T> DataLockExclusiveAsync<T>(Func<T> func)
        {
            // Synchronous callback overload. The lock is still awaited, but func runs inline while
            // the lock is held.
            bool mustReleaseDataLock;
            if (mustReleaseDataLock = DataLockAcquisition.Value == null)
            {
                DataLockAcquisition.Value = await DataLock.WriterLockAsync().ConfigureAwait(false);
                DataLockAccessMode.Value = AccessMode.Exclusive;
            }
            else if (DataLockAccessMode.Value == AccessMode.Shared)
                throw new AvertingDeadlockException(Text.AvertingDeadlockExceptionExclusiveEscalation);
            try
            {
                // Any exception from func is thrown through the finally, which releases the lock
                // before the exception reaches the caller.
                return func();
            }
            finally
            {
                if (mustReleaseDataLock)
                {
                    DataLockAcquisition.Value.Dispose();
                    DataLockAcquisition.Value = null;
                }
            }
        }

        /// <summary>
        /// Asynchronously locks the <see cref="DataLock"/> for exclusive write access.
        /// </summary>
        /// <param name="action">The action to execute after the <see cref="DataLock"/> has been acquired.</param>
        /// <returns>A <see cref="Task"/> that tracks the execution of the locked action.</returns>
        /// <remarks>
        /// This controls the state of this <see cref="Transactor"/>. Make sure to lock this whenever another thread or
        /// other additional method calls will be accessing this <see cref="Transactor"/>, e.g., enumerating through eager
        /// or lazy returned values of a transaction that haven't executed until after the transaction has completed.
        /// </remarks>
        protected async Task DataLockExclusiveAsync(Action action)
        {
            // Synchronous action overload, with the same nesting and release rules as the other
            // DataLockExclusiveAsync overloads.
            bool mustReleaseDataLock;
            if (mustReleaseDataLock = DataLockAcquisition.Value == null)
            {
                DataLockAcquisition.Value = await DataLock.WriterLockAsync().ConfigureAwait(false);
                DataLockAccessMode.Value = AccessMode.Exclusive;
            }
            else if (DataLockAccessMode.Value == AccessMode.Shared)
                throw new AvertingDeadlockException(Text.AvertingDeadlockExceptionExclusiveEscalation);
            try
            {
                action();
            }
            finally
            {
                if (mustReleaseDataLock)
                {
                    DataLockAcquisition.Value.Dispose();
                    DataLockAcquisition.Value = null;
                }
            }
        }
    }

    public partial class Transactor
    {
        /// <summary>
        /// Pairs a count with the ChangeSet it refers to.
        /// </summary>
        private struct ChangeAttempt
        {
            public Int32 attemptingChangesCount;
            public ChangeSet attemptingChanges;
        }
    }
}
