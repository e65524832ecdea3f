/*
 * Generic envelope pairing a typed Response with an Error string.
 */
namespace Allevik.Client.Legacy.GorgoObjects
{
    public class ApiReturnValue<T>
    {
        #region Constructors
        #endregion

        #region Properties
        public T Response { get; set; }
        public string Error { get; set; }

        #endregion
    }
}
