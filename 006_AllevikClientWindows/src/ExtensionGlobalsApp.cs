/*
 * Keeps one shared object whose events announce that the database was mounted or is about to
 * dismount; the private constructor leaves the static constructor's instance as the only one.
 */
using System;
using System.Windows;
using Allevik.Platform;

namespace Allevik.Client.Windows
{
	public class ExtensionGlobalsApp
	{
		static ExtensionGlobalsApp()
		{
			Instance = new ExtensionGlobalsApp();
		}

		public event EventHandler DatabaseDismounting;
		public event EventHandler DatabaseMounted;

		internal static ExtensionGlobalsApp Instance { get; }

		internal void RaiseDatabaseDismounting() => DatabaseDismounting?.Invoke(this, new EventArgs());
		internal void RaiseDatabaseMounted() => DatabaseMounted?.Invoke(this, new EventArgs());

		private ExtensionGlobalsApp()
		{
		}
	}
}
