namespace Allevik.Client.Windows
{
	/// <summary>
	/// An installed extension as the extensions dialog lists it.
	/// </summary>
	public class BindableExtension
	{
		public BindableExtension(ExtensionManifest manifest, bool isEnabled)
		{
			Name = manifest.Name;
			IsEnabled = isEnabled;
		}

		public bool IsEnabled { get; }

		public string Name { get; }
	}
}
