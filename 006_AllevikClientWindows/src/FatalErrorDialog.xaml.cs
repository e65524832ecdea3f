/*
 * Shows an exception's details in a modal window where the user can close it or send the details
 * with their own notes through App.ContactValdeno. Before the window closes, it runs one update
 * check.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Allevik.Client.Windows
{
	public partial class FatalErrorDialog : Window
	{
		bool CheckedForUpdates;

		public FatalErrorDialog ()
		{
			InitializeComponent ();
		}

		public static void Present (Exception exception)
		{
			// Topmost is copied from any open application window, so the dialog is not hidden
			// behind a topmost one.
			var fatalErrorDialog = new FatalErrorDialog { Topmost = Application.Current.Windows.Cast<Window> ().Any (w => w.Topmost) };
			fatalErrorDialog.errorDetails.Text = exception.GetDetails ();
			fatalErrorDialog.ShowDialog ();
		}

		void OK (object sender, RoutedEventArgs e)
		{
			Close ();
		}

		void ContactValdeno (object sender, RoutedEventArgs e)
		{
			App.ContactValdeno ($"Version: {App.VersionLabel}{Environment.NewLine}{Environment.NewLine}{this.userNotes.Text}{Environment.NewLine}{Environment.NewLine}{this.errorDetails.Text}");
			Close ();
		}

		async void Window_Closing (object sender, CancelEventArgs e)
		{
			if (!CheckedForUpdates)
			{
				updateBusyIndicator.IsBusy = true;
				CheckedForUpdates = true;
				// The first close is cancelled so the update check can run. The later Close finds
				// CheckedForUpdates set and goes through, unless the busy indicator is still on.
				e.Cancel = true;
				await App.CheckForUpdatesNow (false);
				updateBusyIndicator.IsBusy = false;
				await Task.Run (() => Dispatcher.SmartInvoke (() => Close ()));
			}
			if (updateBusyIndicator.IsBusy)
				e.Cancel = true;
		}
	}
}
