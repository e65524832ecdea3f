/*
 * Provides an exception naming the transactor type that could not be found, with a generic
 * subclass that supplies the type from its type argument. Without an explicit message, the
 * localized resource is formatted with the type's name; an explicit message is kept as given.
 */
using System;
using Allevik.Localization;

namespace Allevik
{
    public class TransactorNotFoundException : Exception
    {
        /// <summary>
        /// Falls back to the literal name "Transactor", leaving TransactorType null.
        /// </summary>
        public TransactorNotFoundException()
            : base(string.Format(Text.TransactorNotFoundException, "Transactor"))
        {
        }

        public TransactorNotFoundException(string message)
            : base(message)
        {
        }

        public TransactorNotFoundException(Type transactorType)
            : base(string.Format(Text.TransactorNotFoundException, transactorType.Name))
        {
            TransactorType = transactorType;
        }

        public TransactorNotFoundException(string message, Type transactorType)
            : base(message)
        {
            TransactorType = transactorType;
        }

        public TransactorNotFoundException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public TransactorNotFoundException(string message, Type transactorType, Exception innerException)
            : base(message, innerException)
        {
            TransactorType = transactorType;
        }

        /// <summary>
        /// Set only by constructors that take a Type, otherwise null.
        /// </summary>
        public Type TransactorType { get; }
    }

    public class TransactorNotFoundException<TTransactor> : TransactorNotFoundException
        where TTransactor : Transactor
    {
        public TransactorNotFoundException()
            : base(typeof(TTransactor))
        {
        }

        /// <summary>
        /// Unlike the base class's message-only constructor, this one still records
        /// typeof(TTransactor).
        /// </summary>
        public TransactorNotFoundException(string message)
            : base(message, typeof(TTransactor))
        {
        }

        public TransactorNotFoundException(string message, Exception innerException)
            : base(message, typeof(TTransactor), innerException)
        {
        }
    }
}
