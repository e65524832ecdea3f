/*
 * Custom field definition with an id, name, notes, match and format patterns, and a bool
 * RemoveMatchFromName rather than a string.
 */
namespace Allevik.Client.Legacy.GorgoObjects
{
    public class CustomField
    {
        #region Constructors
        #endregion

        #region Properties
        public long Id { get; set; }
        public string Name { get; set; }
        public string Notes { get; set; }

        public string MatchPattern { get; set; }
        public string FormatPattern { get; set; }

        public bool RemoveMatchFromName { get; set; }

        #endregion
    }
}
