/*
 * Exception type with the usual empty, message, and message-plus-inner-exception constructors,
 * each passing straight to System.Exception.
 */
namespace Allevik.Client.Views
{
    public class QuickViewException : System.Exception
    {
        public QuickViewException()
        {
        }

        public QuickViewException(string message)
            : base(message)
        {
        }

        public QuickViewException(string message, System.Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
