using System;

namespace Allevik.Client.Windows
{
	/// <summary>
	/// An installed extension as the extensions dialog lists it.
	/// </summary>
	public class BindableExtension
	{
		private readonly Guid id;
		private bool isEnabled;

		public BindableExtension(ExtensionManifest manifest, bool isEnabled)
		{
			id = manifest.Id;
			Name = manifest.Name;
			this.isEnabled = isEnabled;
		}

		/// <summary>
		/// Enabling or disabling changes EnabledExtensions, which the loader reads at the next start.
		/// </summary>
		public bool IsEnabled
		{
			get => isEnabled;
			set
			{
				isEnabled = value;
				if (value)
					App.Configuration.EnabledExtensions.Add(id);
				else
					App.Configuration.EnabledExtensions.Remove(id);
			}
		}

		public string Name { get; }
	}
}
