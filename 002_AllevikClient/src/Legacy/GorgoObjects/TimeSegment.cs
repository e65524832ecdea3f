/*
 * Logged time segment with string Start and End, a long Duration, notes, and task and user ids and
 * names plus the task's custom values.
 */
namespace Allevik.Client.Legacy.GorgoObjects
{
    public class TimeSegment
    {
        #region Constructors
        #endregion

        #region Properties
        public long Id { get; set; }

        public string Start { get; set; }
        public string End { get; set; }
        public long Duration { get; set; }

        public string Notes { get; set; }

        public long TaskId { get; set; }
        public string TaskName { get; set; }

        public CustomValue[] TaskCustomValues { get; set; }

        public long UserId { get; set; }
        public string UserName { get; set; }

        #endregion
    }
}
