using System;

namespace Allevik
{
	/// <summary>
	/// An error the user can act on, shown with its title as a message box caption.
	/// </summary>
	public class FunctionalException : Exception
	{
		public FunctionalException( string message, string title, Exception innerException = null )
			: base( message, innerException ) => this.Title = title;

		public string Title { get; }
	}
}
