/*
 * Carries the data of the team agent's events as settable properties filled in by the code that
 * raises them; leaving transient offline mode carries none.
 */
using System;
using Allevik.Entities;

namespace Allevik.Transport
{
    public class ChangesApplicationRejectedEventArgs : EventArgs
    {
        public ChangeSet ChangeSet { get; set; }
        public Exception Exception { get; set; }
        public ChangeSetRejectionReason Reason { get; set; }
    }

    public class CommunicationErrorEventArgs : EventArgs
    {
        public Exception Exception { get; set; }
    }

    public class ExitedTransientOfflineModeEventArgs : EventArgs
    {
    }

    public class SynchronizationReacquisitionStartedEventArgs : EventArgs
    {
        public ChangeSetRejectedException ChangeSetRejectionException { get; set; }
        /// <summary>
        /// Typed as a plain Exception, unlike the rejection above it.
        /// </summary>
        public Exception PortableChangeSetRejectionException { get; set; }
    }
}
