using System;

namespace Allevik.Transport
{
    /// <summary>
    /// A device paired with the team; pairing returns the one just made.
    /// </summary>
    public class PairedClientDescription
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public Guid PersonId { get; set; }
    }

    public class ApiAccessGrantDescription
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// What team members who are not admins may do.
    /// </summary>
    public class Permissions
    {
        public TimeSpan? MemberPeriodWindow { get; set; }
        public bool MembersCanCreateAttributes { get; set; }
        public bool MembersCanCreateItems { get; set; }
        public bool MembersCanDeleteAttributes { get; set; }
        public bool MembersCanDeleteItems { get; set; }
        public bool MembersCanReadAllItems { get; set; }
        public bool MembersCanUpdateAttributes { get; set; }
        public bool MembersCanUpdateItems { get; set; }
    }

    /// <summary>
    /// Whom a person supervises and who supervises them.
    /// </summary>
    public class Supervision
    {
        public Guid[] SuperviseeIds { get; set; }
        public Guid[] SupervisorIds { get; set; }
    }

    public class TeamAgentSessionStarted
    {
        public bool ResyncWasRequired { get; set; }
        /// <summary>
        /// Why the local changes were refused, when a resynchronization was required.
        /// </summary>
        public Exception RejectionException { get; set; }
    }
}
