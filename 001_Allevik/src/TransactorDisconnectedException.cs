/*
 * Provides an exception that can record which transactor type was disconnected, plus a generic
 * subclass that fills that type in from its type argument. Without a message, the localized
 * resource is formatted with the type's name; a given message is kept verbatim.
 */
using System;
using Allevik.Localization;

namespace Allevik
{
    public class TransactorDisconnectedException : Exception
    {
        /// <summary>
        /// No type is known here, so the resource is formatted with the literal "Transactor" and
        /// TransactorType stays null.
        /// </summary>
        public TransactorDisconnectedException()
            : base(string.Format(Text.TransactorDisconnectedException, "Transactor"))
        {
        }

        public TransactorDisconnectedException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Uses Type.Name, so the message omits the namespace; a null type fails in the base call
        /// before the property is set.
        /// </summary>
        public TransactorDisconnectedException(Type transactorType)
            : base(string.Format(Text.TransactorDisconnectedException, transactorType.Name))
        {
            TransactorType = transactorType;
        }

        public TransactorDisconnectedException(string message, Type transactorType)
            : base(message)
        {
            TransactorType = transactorType;
        }

        public TransactorDisconnectedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public TransactorDisconnectedException(string message, Type transactorType, Exception innerException)
            : base(message, innerException)
        {
            TransactorType = transactorType;
        }

        public Type TransactorType { get; }
    }

    public class TransactorDisconnectedException<TTransactor> : TransactorDisconnectedException
        where TTransactor : Transactor
    {
        public TransactorDisconnectedException()
            : base(typeof(TTransactor))
        {
        }

        public TransactorDisconnectedException(string message)
            : base(message, typeof(TTransactor))
        {
        }

        public TransactorDisconnectedException(string message, Exception innerException)
            : base(message, typeof(TTransactor), innerException)
        {
        }
    }
}
