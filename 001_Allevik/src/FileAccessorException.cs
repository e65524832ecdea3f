/*
 * Exception for file access failures that can carry a FileAccessorError value alongside the usual
 * message and inner exception.
 */
using System;

namespace Allevik
{
    public class FileAccessorException : Exception
    {
        public FileAccessorException()
        {
        }

        public FileAccessorException(string message) : base(message)
        {
        }

        public FileAccessorException(FileAccessorError error)
        {
            this.Error = error;
        }

        public FileAccessorException(string message, FileAccessorError error) : base(message)
        {
            this.Error = error;
        }

        public FileAccessorException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public FileAccessorException(string message, Exception innerException, FileAccessorError error) : base(message, innerException)
        {
            this.Error = error;
        }

        /// <summary>
        /// Constructors without an error argument leave this at the enum's default value, and the
        /// private setter means only the constructors assign it.
        /// </summary>
        public FileAccessorError Error { get; private set; }
    }
}
