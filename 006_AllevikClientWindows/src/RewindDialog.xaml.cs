/*
 * Lets the user roll the database back to a backup. PresentAsync asks the backup manager for
 * recovery files for the current database path and shows them in a dialog with the first one
 * preselected. On confirmation it overwrites the current database with the selected file. A null
 * or empty set of options shows an error message instead.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Allevik.Client.Windows
{
	public partial class RewindDialog : Window
	{
		public RewindDialog()
		{
			InitializeComponent();
		}

		private void Rewind(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}

		public static async Task PresentAsync(Window owner)
		{
			var recoveryOptions = App.BackupManager.GetRecoveryOptions(App.DatabasePath);
			if (recoveryOptions != null)
			{
				// Copies the options into an immutable array, so the sequence is enumerated only
				// once and its Count is known before the dialog is built.
				IReadOnlyList<FileInfo> resolved = recoveryOptions.ToImmutableArray();
				if (resolved.Count > 0)
				{
					var dataContext = new RewindDialogDataContext(resolved);
					var dialog = new RewindDialog()
					{
						DataContext = dataContext,
						Owner = owner,
						WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
					};
					// Without an owner, the product name is added to the title so the standalone
					// window can be recognised.
					if (owner == null) dialog.Title = $"Grindstone: {dialog.Title}";

					if (dialog.ShowDialog() ?? false)
					{
						await App.OverwriteCurrentDatabaseAsync(dataContext.SelectedRecoveryOption);
					}
					// Returning here skips the error message even when the user cancels the
					// dialog.
					return;
				}
			}

			MessageDialog.Present(owner, $"There are no recovery options for this database... somehow. Sorry about that.", "Rewind Cannot Work", MessageBoxImage.Error, MessageBoxResult.None, false);
		}

		private async void BackupOptions(object sender, RoutedEventArgs e)
		{
			// Passes "Backup" to OptionsDialog.Present, which is awaited.
			await OptionsDialog.Present(this, "Backup");
		}
	}

	public class RewindDialogDataContext
	{
		public RewindDialogDataContext(IReadOnlyList<FileInfo> recoveryOptions)
		{
			RecoveryOptions = recoveryOptions;
			// Starts with the first option selected, or null when the list is null or empty.
			SelectedRecoveryOption = recoveryOptions?.FirstOrDefault();
		}

		public IReadOnlyList<FileInfo> RecoveryOptions { get; }

		public FileInfo SelectedRecoveryOption { get; set; }
	}
}
