/*
 * Abstract base for locked file access: subclasses supply locking and async read and write
 * streams, and disposal, whether explicit or from the finalizer, releases the lock if it is still
 * held.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Allevik
{
    public abstract class FileAccessorBase : IDisposable
    {
        public abstract bool IsLockAcquired { get; }

        public abstract void AcquireLock();

        public abstract Task<Stream> GetReadStreamAsync();

        public abstract Task<Stream> GetWriteStreamAsync();

        public abstract void ReleaseLock();

        ~FileAccessorBase()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool cleanUpManagedObjects)
        {
            if (this.IsLockAcquired)
            {
                this.ReleaseLock();
            }
        }
    }
}
