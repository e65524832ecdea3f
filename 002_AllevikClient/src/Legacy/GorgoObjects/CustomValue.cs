/*
 * Value for one custom field, which is identified by both long id and name.
 */
namespace Allevik.Client.Legacy.GorgoObjects
{
    public class CustomValue
    {
        #region Constructors
        #endregion

        #region Properties
        public long CustomFieldId { get; set; }
        public string CustomFieldName { get; set; }
        public string Value { get; set; }

        #endregion
    }
}
