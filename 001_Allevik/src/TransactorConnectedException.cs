/*
 * Exception whose default message comes from a localized resource, with the usual message and
 * inner-exception constructors.
 */
using System;
using Allevik.Localization;

namespace Allevik
{
    public class TransactorConnectedException : Exception
    {
        /// <summary>
        /// Uses the resource text as is, with no formatting arguments.
        /// </summary>
        public TransactorConnectedException()
            : base(Text.TransactorConnectedException)
        {
        }

        public TransactorConnectedException(string message)
            : base(message)
        {
        }

        public TransactorConnectedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
