using Allevik.Localization;
using System;

namespace Allevik
{
	/// <summary>
	/// Exception thrown when a function is called that might cause a deadlock, rather than permitting
	/// the deadlock to occur.
	/// </summary>
	public class AvertingDeadlockException : Exception
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="AvertingDeadlockException" /> class.
		/// </summary>
		public AvertingDeadlockException() : base(Text.AvertingDeadlockException) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="AvertingDeadlockException" /> class.
		/// </summary>
		/// <param name="message">The message.</param>
		public AvertingDeadlockException(string message) : base(message) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="AvertingDeadlockException" /> class.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="innerException">The inner exception.</param>
		public AvertingDeadlockException(string message, Exception innerException) : base(message, innerException) { }
	}
}
