/*
 * Task with a long id, name, notes and custom values; inside this namespace, Task names this
 * class.
 */
namespace Allevik.Client.Legacy.GorgoObjects
{
    public class Task
    {
        #region Constructors
        #endregion

        #region Properties
        public long Id { get; set; }
        public string Name { get; set; }
        public string Notes { get; set; }

        public CustomValue[] CustomValues { get; set; }

        #endregion
    }
}
