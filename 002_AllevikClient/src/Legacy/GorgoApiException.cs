using System;

namespace Allevik.Client.Legacy
{
    /// <summary>
    /// the exception that is thrown when there is a fault within the gorgo api.
    /// </summary>
    /// <seealso cref="System.Exception" />
    public class GorgoApiException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GorgoApiException" /> class.
        /// </summary>
        public GorgoApiException()
            : base()
        {

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GorgoApiException" /> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public GorgoApiException(string message)
            : base(message)
        {

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GorgoApiException" /> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="innerException">The exception that is the cause of the current exception, or a <see langword="null" /> reference (<see langword="Nothing" /> in Visual Basic) if no inner exception is specified.</param>
        public GorgoApiException(string message, Exception innerException)
            : base(message, innerException)
        {

        }
    }
}
