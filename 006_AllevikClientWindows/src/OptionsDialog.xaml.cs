using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Allevik.Client.Windows
{
	/// <summary>
	/// Edits App.Configuration in place; tab names the page to open on.
	/// </summary>
	public partial class OptionsDialog : Window
	{
		public OptionsDialog() => InitializeComponent();

		/// <summary>
		/// The backup settings reach the running BackupManager at once. It is closed and opened
		/// again around them, so a new backup folder's manifest learns the open database.
		/// </summary>
		public static async Task Present(Window owner, string tab)
		{
			var dialog = new OptionsDialog { Owner = owner, DataContext = App.Configuration };
			dialog.tabs.SelectedItem = dialog.tabs.Items.OfType<TabItem>().FirstOrDefault(t => (string)t.Header == tab);
			dialog.ShowDialog();
			var configuration = App.Configuration;
			var backupManager = App.BackupManager;
			backupManager.Closed();
			backupManager.BackupDirectory = new DirectoryInfo(Environment.ExpandEnvironmentVariables(configuration.BackupDirectory));
			backupManager.BackupFrequency = configuration.BackupFrequency;
			backupManager.BackupsRetainedPerDatabase = configuration.BackupsRetainedPerDatabase;
			if (App.ClientProxy != null)
				await backupManager.OpenedAsync(App.DatabasePath, App.ClientProxy);
		}
	}
}
