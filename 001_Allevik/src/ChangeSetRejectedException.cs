using Allevik.Entities;
using System;
using System.Collections.Immutable;

namespace Allevik
{
	/// <summary>
	/// An exception reperesenting an invalid change set. This indicates that a logical change cannot be applied to the
	/// application because one or more physical changes are incompatible with the current state of the application. The state
	/// of the application will remain unchanged after a ChangeSetRejectedException is thrown.
	/// </summary>
	public class ChangeSetRejectedException : Exception
	{
		/// <summary>
		/// Gets the offending entity in the form of a physical change is incompatible with a logical change.
		/// </summary>
		/// <value>
		/// The offending entity.
		/// </value>
		public object OffendingEntity { get; }

		/// <summary>
		/// Gets the key of the offending entity.
		/// </summary>
		/// <value>
		/// The offending entity key.
		/// </value>
		public object OffendingEntityKey { get; }

		/// <summary>
		/// Gets the reason describing why the application rejected a logical change.
		/// </summary>
		/// <value>
		/// The reason.
		/// </value>
		public ChangeSetRejectionReason Reason { get; }

		/// <summary>
		/// Gets the rejected change set.
		/// </summary>
		/// <value>
		/// The rejected change set.
		/// </value>
		public ChangeSet RejectedChangeSet { get; internal set; }

		/// <summary>
		/// Gets the transactor that rejected the change set.
		/// </summary>
		/// <value>
		/// The invalid transaction processor.
		/// </value>
		public Transactor Transactor { get; }

		/// <summary>
		/// Initializes a new instance of the <see cref="ChangeSetRejectedException" /> class.
		/// </summary>
		/// <param name="transactor">The transactor that rejected the change set.</param>
		/// <param name="reason">The reason for the change set was rejected.</param>
		/// <param name="message">The message.</param>
		/// <param name="offendingEntityKey">The offending entity key.</param>
		/// <param name="offendingEntity">The offending entity.</param>
		public ChangeSetRejectedException(
			Transactor transactor,
			ChangeSetRejectionReason reason,
			string message,
			object offendingEntityKey = null,
			object offendingEntity = null )
			: base( message )
		{
			// The offending key and entity default to null, so callers handling this exception
			// must allow for either being absent. RejectedChangeSet stays null from this overload
			// unless assembly code sets it later through the internal setter.
			this.OffendingEntity = offendingEntity;
			this.OffendingEntityKey = offendingEntityKey;
			this.Reason = reason;
			this.Transactor = transactor;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ChangeSetRejectedException" /> class.
		/// </summary>
		/// <param name="transactor">The transactor that rejected the change set.</param>
		/// <param name="reason">The reason.</param>
		/// <param name="message">The message.</param>
		/// <param name="innerException">The inner exception.</param>
		/// <param name="offendingEntityKey">The offending entity key.</param>
		/// <param name="offendingEntity">The offending entity.</param>
		public ChangeSetRejectedException(
			Transactor transactor,
			ChangeSetRejectionReason reason,
			string message,
			Exception innerException,
			object offendingEntityKey = null,
			object offendingEntity = null )
			: base( message, innerException )
		{
			// This is the same as the overload without an inner exception, but the underlying
			// cause is kept as InnerException. RejectedChangeSet is left null here as well, to be
			// filled later through the internal setter if needed.
			this.OffendingEntity = offendingEntity;
			this.OffendingEntityKey = offendingEntityKey;
			this.Reason = reason;
			this.Transactor = transactor;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ChangeSetRejectedException" /> class.
		/// </summary>
		public ChangeSetRejectedException(
			ChangeSet rejectedChanges,
			Transactor transactor,
			ChangeSetRejectionReason reason,
			string message,
			object offendingEntityKey = null,
			object offendingEntity = null )
			: base( message )
		{
			// This overload records the rejected change set at construction, so RejectedChangeSet
			// is populated from the start. The key and entity still default to null when not
			// supplied.
			this.OffendingEntity = offendingEntity;
			this.OffendingEntityKey = offendingEntityKey;
			this.Reason = reason;
			this.RejectedChangeSet = rejectedChanges;
			this.Transactor = transactor;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ChangeSetRejectedException" /> class.
		/// </summary>
		/// <param name="rejectedChanges">The rejected change set.</param>
		/// <param name="transactor">The transactor that rejected the change set.</param>
		/// <param name="reason">The reason.</param>
		/// <param name="message">The message.</param>
		/// <param name="innerException">The inner exception.</param>
		/// <param name="offendingEntityKey">The offending entity key.</param>
		/// <param name="offendingEntity">The offending entity.</param>
		public ChangeSetRejectedException(
			ChangeSet rejectedChanges,
			Transactor transactor,
			ChangeSetRejectionReason reason,
			string message,
			Exception innerException,
			object offendingEntityKey = null,
			object offendingEntity = null )
			: base( message, innerException )
		{
			// This overload combines both: the rejected change set is recorded at once and the
			// causing exception is kept as InnerException. Offending key and entity remain
			// optional and may be null.
			this.OffendingEntity = offendingEntity;
			this.OffendingEntityKey = offendingEntityKey;
			this.Reason = reason;
			this.RejectedChangeSet = rejectedChanges;
			this.Transactor = transactor;
		}
	}
}
