/*
 * Record linking a task and a user: Complete and Due are strings, Estimate is a nullable long,
 * Time is a long, and the task's custom values travel with it.
 */
namespace Allevik.Client.Legacy.GorgoObjects
{
    public class Assignment
    {
        #region Constructors
        #endregion

        #region Properties
        public string Complete { get; set; }
        public string Due { get; set; }

        public long? Estimate { get; set; }

        public long Id { get; set; }

        public CustomValue[] TaskCustomValues { get; set; }
        public long TaskId { get; set; }
        public string TaskName { get; set; }

        public long Time { get; set; }

        public long UserId { get; set; }
        public string UserName { get; set; }

        #endregion
    }
}
