/*
 * Runs a caller's delegate under the writer side of FlowStackLock, in four overloads for
 * synchronous and asynchronous actions and functions that share one pattern. A call that finds no
 * acquisition stored in FlowStackLockAcquisition awaits the writer lock, stores it, sets the mode
 * to Exclusive and releases it after the delegate ends. A nested call that finds one stored reuses
 * it and releases nothing. If the stored mode is Read, the call throws AvertingDeadlockException
 * instead of waiting for the writer lock while a read acquisition is held.
 */
using System;
using System.Threading.Tasks;
using Nito.AsyncEx;
using Allevik.Localization;

namespace Allevik
{
    public abstract partial class Transactor
    {
        public virtual async Task WriteLockDataAsync(Action action)
        {
            // True only for the outermost call. The flag decides both whether to acquire here and
            // whether to release in finally, so a nested call never disposes the acquisition its
            // caller owns.
            var lockAcquired = FlowStackLockAcquisition.Value == null;
            if (lockAcquired)
            {
                // The acquisition is stored before the delegate runs, so any nested call made by
                // the delegate sees a holder and skips acquiring.
                FlowStackLockAcquisition.Value = await FlowStackLock.WriterLockAsync().ConfigureAwait(false);
                FlowStackAccessMode.Value = AccessMode.Exclusive;
            }
            else if (FlowStackAccessMode.Value == AccessMode.Read)
                throw new AvertingDeadlockException(Text.AvertingDeadlockExceptionExclusiveEscalation);
            try
            {
                // Runs inside the try so that an exception from the action still releases the
                // lock.
                action();
            }
            finally
            {
                if (lockAcquired)
                {
                    // Disposing the acquisition releases the writer lock. Clearing the slot
                    // afterwards makes the next call treat itself as outermost and acquire again,
                    // rather than reuse a released acquisition.
                    FlowStackLockAcquisition.Value.Dispose();
                    FlowStackLockAcquisition.Value = null;
                }
            }
        }
        public virtual async Task<T> WriteLockDataAsync<T>(Func<T> func)
        {
            var lockAcquired = FlowStackLockAcquisition.Value == null;
            if (lockAcquired)
            {
                FlowStackLockAcquisition.Value = await FlowStackLock.WriterLockAsync().ConfigureAwait(false);
                FlowStackAccessMode.Value = AccessMode.Exclusive;
            }
            else if (FlowStackAccessMode.Value == AccessMode.Read)
                throw new AvertingDeadlockException(Text.AvertingDeadlockExceptionExclusiveEscalation);
            try
            {
                // The function's result is held while finally releases the lock, and is returned
                // after that.
                return func();
            }
            finally
            {
                if (lockAcquired)
                {
                    FlowStackLockAcquisition.Value.Dispose();
                    FlowStackLockAcquisition.Value = null;
                }
            }
        }
        public virtual async Task WriteLockDataAsync(Func<Task> asyncAction)
        {
            var lockAcquired = FlowStackLockAcquisition.Value == null;
            if (lockAcquired)
            {
                FlowStackLockAcquisition.Value = await FlowStackLock.WriterLockAsync().ConfigureAwait(false);
                FlowStackAccessMode.Value = AccessMode.Exclusive;
            }
            else if (FlowStackAccessMode.Value == AccessMode.Read)
                throw new AvertingDeadlockException(Text.AvertingDeadlockExceptionExclusiveEscalation);
            try
            {
                // Awaited inside the try, so the lock stays held until the asynchronous work
                // completes, not just until it starts.
                await asyncAction().ConfigureAwait(false);
            }
            finally
            {
                if (lockAcquired)
                {
                    FlowStackLockAcquisition.Value.Dispose();
                    FlowStackLockAcquisition.Value = null;
                }
            }
        }
        public virtual async Task<T> WriteLockDataAsync<T>(Func<Task<T>> asyncFunc)
        {
            var lockAcquired = FlowStackLockAcquisition.Value == null;
            if (lockAcquired)
            {
                FlowStackLockAcquisition.Value = await FlowStackLock.WriterLockAsync().ConfigureAwait(false);
                FlowStackAccessMode.Value = AccessMode.Exclusive;
            }
            else if (FlowStackAccessMode.Value == AccessMode.Read)
                throw new AvertingDeadlockException(Text.AvertingDeadlockExceptionExclusiveEscalation);
            try
            {
                // The result is awaited before the lock is released, so the whole asynchronous
                // function runs under the writer lock.
                return await asyncFunc().ConfigureAwait(false);
            }
            finally
            {
                if (lockAcquired)
                {
                    FlowStackLockAcquisition.Value.Dispose();
                    FlowStackLockAcquisition.Value = null;
                }
            }
        }
    }
}
