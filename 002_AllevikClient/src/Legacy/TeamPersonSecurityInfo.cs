/*
 * Snapshot of one team person's admin and enabled flags, login, and Guid supervisee and supervisor
 * ids, set once in the constructor and exposed through get-only properties. The two id sequences
 * are stored as the references passed in, so a lazily evaluated or later-changed source shows
 * through to readers.
 */
using System;
using System.Collections.Generic;

namespace Allevik.Client.Legacy
{
    public class TeamPersonSecurityInfo
    {
        #region Constructors

        public TeamPersonSecurityInfo(
            bool isAdmin,
            bool isEnabled,
            string login,
            IEnumerable<Guid> superviseeIds,
            IEnumerable<Guid> supervisorIds)
        {
            this.IsAdmin = isAdmin;
            this.IsEnabled = isEnabled;
            this.Login = login;
            this.SuperviseeIds = superviseeIds;
            this.SupervisorIds = supervisorIds;
        }

        #endregion
        #region Properties
        public bool IsAdmin { get; }
        public bool IsEnabled { get; }
        public string Login { get; }
        public IEnumerable<Guid> SuperviseeIds { get; }
        public IEnumerable<Guid> SupervisorIds { get; }

        #endregion
    }
}
