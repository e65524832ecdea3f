/*
 * Supplies fixed settings: each property getter returns a constant and there are no setters, so
 * the values never change at runtime.
 */
using System;

namespace Allevik.Client.Windows {
	public class DiscussValdenoSettings {
		public Uri ServerUri { get { return new Uri("https://forum.example/"); } }
		public string ApplicationName { get { return "Grindstone/4.0"; } }
		public string ApiKey { get { return null; } }
		public string ApiUsername { get { return null; } }
		public int LogRequest { get { return 0; } }
		public int LogResult { get { return 0; } }
		public int DelayBetweenApiCalls { get { return 0; } }
		/// <summary>
		/// Save has an empty body, so calling it changes or stores nothing.
		/// </summary>
		public void Save() { }
	}
}
