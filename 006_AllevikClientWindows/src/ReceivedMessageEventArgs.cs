/*
 * Event data for a received message: an untyped payload and a Guid for its source, both set once
 * in the constructor.
 */
using System;

namespace Allevik.Client.Windows
{
	public class ReceivedMessageEventArgs : EventArgs
	{
		public ReceivedMessageEventArgs(object data, Guid source)
		{
			Data = data;
			Source = source;
		}

		public object Data { get; }

		public Guid Source { get; }
	}
}
