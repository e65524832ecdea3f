using System;

namespace Allevik
{
	/// <summary>
	/// Raised before a transactor leaves its registrar.
	/// </summary>
	public class DisconnectingEventArgs : EventArgs
	{
		public DisconnectingEventArgs( DisconnectReason reason ) => this.Reason = reason;

		public DisconnectReason Reason { get; }
	}

	/// <summary>
	/// Raised after a transactor has left its registrar.
	/// </summary>
	public class DisconnectedEventArgs : EventArgs
	{
		public DisconnectedEventArgs( DisconnectReason reason ) => this.Reason = reason;

		public DisconnectReason Reason { get; }
	}
}
