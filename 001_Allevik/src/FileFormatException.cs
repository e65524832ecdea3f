/*
 * Plain exception type with the standard message and inner-exception constructors and no members
 * of its own.
 */
using System;

namespace Allevik
{
    public class FileFormatException : Exception
    {
        public FileFormatException()
        {
        }

        public FileFormatException(string message) : base(message)
        {
        }

        public FileFormatException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
