/*
 * Plain account user record with admin, fiscal and manager flags, login details, an enabled flag,
 * and arrays of long ids for supervisors and supervisees.
 */
namespace Allevik.Client.Legacy.GorgoObjects
{
    public class AccountUser
    {
        #region Constructors
        #endregion

        #region Properties
        public bool Admin { get; set; }
        public bool Fiscal { get; set; }
        public bool Manager { get; set; }

        public long[] SupervisorIds { get; set; }
        public long[] SuperviseeIds { get; set; }

        public long Id { get; set; }

        public string Name { get; set; }
        public string Login { get; set; }
        public string Email { get; set; }

        public bool Enabled { get; set; }
        
        #endregion

    }
}
