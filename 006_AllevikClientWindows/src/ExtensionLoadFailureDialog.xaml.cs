/*
 * Shows a modal window with an exception's details for one extension and lets the user disable it,
 * open its folder under the storage path's Extensions directory, or restart the application.
 * Present fills the properties, makes the window its own data context so the XAML can bind to
 * them, and blocks until it closes. How the extension is disabled depends on whether a manifest id
 * is known.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;

namespace Allevik.Client.Windows
{
	/// <summary>
	/// Interaction logic for ExtensionLoadFailureDialog.xaml
	/// </summary>
	public partial class ExtensionLoadFailureDialog : Window
	{
		public static void Present(string relativePath, Guid? id, string extensionName, Exception ex)
		{
			var dialog = new ExtensionLoadFailureDialog
			{
				Id = id,
				ExtensionName = extensionName,
				RelativePath = relativePath,
				Text = ex.GetDetails()
			};
			dialog.DataContext = dialog;
			dialog.ShowDialog();
		}

		/// <summary>
		/// Falls back to naming the directory when no extension name was given.
		/// </summary>
		public string Designation => ExtensionName ?? "The extension in directory \"" + RelativePath + "\"";
		public string ExtensionName { get; private set; }
		public Guid? Id { get; private set; }
		public string RelativePath { get; private set; }
		public string Text { get; private set; }

		public ExtensionLoadFailureDialog()
		{
			InitializeComponent();
		}

		private async void DisableExtensionClickHandler(object sender, RoutedEventArgs e)
		{
			// With an id, disabling only removes it from the enabled set; without one, the folder
			// is deleted, but only after the user confirms, and the window closes in every branch.
			if(Id is Guid id)
			{
				App.Configuration.EnabledExtensions.Remove(id);
				MessageDialog.Present(this, "I will not attempt to load this extension again the next time I start.", "Extension Disabled", MessageBoxImage.Information);
			}
			else if (MessageDialog.Present(this, "This extension does not have a valid manifest file, so the only way for me to disable it is to delete it.", "Missing or Damaged Manfiest: Confirm Extension Deletion", MessageBoxImage.Warning, MessageBoxResult.Cancel, true) == MessageBoxResult.OK)
			{
				try
				{
					// Runs the recursive delete off the UI thread so the dialog stays responsive;
					// any failure is shown in a message instead of being thrown.
					await Task.Run(() => System.IO.Directory.Delete(System.IO.Path.Combine(App.StoragePath, "Extensions", RelativePath), true));
					MessageDialog.Present(this, "I will not attempt to load this extension again the next time I start.", "Extension Deleted", MessageBoxImage.Information);
				}
				catch (Exception ex)
				{
					MessageDialog.Present(this, ex.GetDetails(), "Deleting Extension Failed", MessageBoxImage.Error);
				}
			}

			Close();
		}

		private void OpenExtensionDirectory(object sender, RoutedEventArgs e)
		{
			App.OpenDocument(System.IO.Path.Combine(App.StoragePath, "Extensions", RelativePath));
		}

		private void RestartGrindstoneClickHandler(object sender, RoutedEventArgs e)
		{
			App.Quit(true, false);
		}
	}
}
