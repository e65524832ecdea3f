using System;

namespace Allevik
{
	/// <summary>
	/// Background exceptions are exceptions thrown while performing an operation in the
	/// background, such as automatically pulling changes from the farm or pushing a change
	/// set during auto-synchronize.
	/// </summary>
	/// <seealso cref="System.EventArgs" />
	public class BackgroundExceptionEventArgs : EventArgs
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="BackgroundExceptionEventArgs"/> class.
		/// </summary>
		/// <param name="ex">The exception.</param>
		public BackgroundExceptionEventArgs( Exception ex )
		{
			// The argument is stored without a null check, so subscribers should not assume
			// Exception is non-null.
			this.Exception = ex;
		}

		/// <summary>
		/// Gets the exception that occurred in the background.
		/// </summary>
		/// <value>
		/// The exception.
		/// </value>
		public Exception Exception { get; }
	}
}
