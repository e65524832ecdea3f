namespace Allevik.Client.Windows
{
	/// <summary>
	/// Holds a reference to an extension's globals.
	/// </summary>
	public class ExtensionGlobalsContainer
	{
		/// <summary>The contained extension globals.</summary>
		public ExtensionGlobals Extension { get; }

		/// <summary>
		/// Wraps the globals so they can be handed around as a single object.
		/// </summary>
		public ExtensionGlobalsContainer(ExtensionGlobals extension)
		{
			this.Extension = extension;
		}
	}
}
