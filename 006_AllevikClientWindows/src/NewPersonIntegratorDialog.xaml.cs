/*
 * Integrates another person's database file into the team's data, with properties and work items
 * matched to existing ones before committing. Present creates an integrator from App.ClientProxy
 * and disposes it once the modal dialog closes. SelectDatabase loads a chosen file and passes its
 * proxy to ImportAsync. The Select and Clear handlers edit each match through a popup View. OK
 * confirms with a warning, then runs CommitAsync with the away options switched off and system
 * sleep held off. Both are restored afterwards, whether the commit succeeds or throws.
 */
using Microsoft.Win32;
using Allevik.Client.Management;
using Allevik.Client.Views.Entities;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;

namespace Allevik.Client.Windows
{
	public partial class NewPersonIntegratorDialog : Window
	{
		/// <summary>
		/// Win32 SetThreadExecutionState binding; the flags are combined, with ES_CONTINUOUS making
		/// the request last until the state is set again.
		/// </summary>
		private static class NativeMethods
		{
			[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
			public static extern EXECUTION_STATE SetThreadExecutionState(EXECUTION_STATE esFlags);

			[FlagsAttribute]
			public enum EXECUTION_STATE : uint
			{
				ES_AWAYMODE_REQUIRED = 0x00000040,
				ES_CONTINUOUS = 0x80000000,
				ES_DISPLAY_REQUIRED = 0x00000002,
				ES_SYSTEM_REQUIRED = 0x00000001,
			}
		}

		public static readonly DependencyProperty EditableNewPersonIntegratorProperty = DependencyProperty.Register(nameof(EditableNewPersonIntegrator), typeof(IEditableNewPersonIntegrator), typeof(NewPersonIntegratorDialog));

		public NewPersonIntegratorDialog() => InitializeComponent();

		public IEditableNewPersonIntegrator EditableNewPersonIntegrator
		{
			get => (IEditableNewPersonIntegrator)GetValue(EditableNewPersonIntegratorProperty);
			set => SetValue(EditableNewPersonIntegratorProperty, value);
		}

		private async void SelectDatabase(object sender, RoutedEventArgs e)
		{
			var ofd = new OpenFileDialog
			{
				Filter = "Grindstone Database|*.gsjdb;*.gsxdb|Grindstone Database (JSON)|*.gsjdb|Grindstone Database (XML)|*.gsxdb|All Files|*.*",
				Title = "Select Database",
			};

			if (ofd.ShowDialog() == true)
			{
				// The other person's database is only read: it stays out of the recent list, and its
				// proxy and file are released once imported.
				var p = await App.LoadDatabaseAsync(ofd.FileName, null, false);

				// A null result means nothing was loaded, so there is nothing to import or
				// release.
				if (p != null)
				{
					try
					{
						await EditableNewPersonIntegrator.ImportAsync(p.ClientProxy);
					}
					finally
					{
						// DisconnectAsync yields a task whose result is itself a task. Both are
						// awaited before the file accessor is disposed, and this runs even if
						// ImportAsync throws.
						await await p.ClientProxy.DisconnectAsync();
						p.FileAccessor.Dispose();
					}
				}
			}
		}

		private void SelectAttribute(object sender, RoutedEventArgs e)
		{
			// The clicked Hyperlink and its Popup share a parent Grid. The Popup's DataContext is
			// the match being edited.
			var popup = (sender as Hyperlink)?.FindParent<Grid>()?.FindChild<Popup>();
			var view = popup.Child.FindChild<View>();

			// Preselects the current match so the list opens on it.
			view.SelectedEntity = ((IEditableEntityMatch<IViewAttribute>)popup.DataContext).Match;
			// Removed again in SelectAttributeClosed, so reopening the popup does not stack
			// handlers.
			view.SelectionCommitted += SelectedAttributeChanged;
			// Queued on the dispatcher, so the popup opens after the current click has been
			// handled.
			Dispatcher.BeginInvoke(new Action(() =>
			{
				view.ResetScrolling();
				popup.IsOpen = true;
				view.FocusQuickSearch();
			}));
		}

		private void SelectedAttributeChanged(object sender, EventArgs e)
		{
			var view = (View)sender;
			var popup = view.FindParent<Popup>();

			((IEditableEntityMatch<IViewAttribute>)popup.DataContext).Match = view.SelectedEntity as IViewAttribute;
			popup.IsOpen = false;
		}

		private void SelectAttributeOpened(object sender, EventArgs e) => ((Popup)sender).Child.FindChild<View>().FocusListView();

		private void SelectAttributeClosed(object sender, EventArgs e) => ((Popup)sender).Child.FindChild<View>().SelectionCommitted -= SelectedAttributeChanged;

		private void ClearAttribute(object sender, RoutedEventArgs e) => ((IEditableEntityMatch<IViewAttribute>)((Hyperlink)sender).DataContext).Match = null;

		/// <summary>
		/// Same flow as SelectAttribute, for work item matches through
		/// IEditableEntityMatch&lt;IViewItem&gt;.
		/// </summary>
		private void SelectItem(object sender, RoutedEventArgs e)
		{
			var popup = (sender as Hyperlink)?.FindParent<Grid>()?.FindChild<Popup>();
			var view = popup.Child.FindChild<View>();

			view.SelectedEntity = ((IEditableEntityMatch<IViewItem>)popup.DataContext).Match;
			view.SelectionCommitted += SelectedItemChanged;
			Dispatcher.BeginInvoke(new Action(() =>
			{
				view.ResetScrolling();
				popup.IsOpen = true;
				view.FocusQuickSearch();
			}));
		}

		private void SelectedItemChanged(object sender, EventArgs e)
		{
			var view = (View)sender;
			var popup = view.FindParent<Popup>();

			((IEditableEntityMatch<IViewItem>)popup.DataContext).Match = view.SelectedEntity as IViewItem;
			popup.IsOpen = false;
		}

		private void SelectItemOpened(object sender, EventArgs e) => ((Popup)sender).Child.FindChild<View>().FocusListView();

		private void SelectItemClosed(object sender, EventArgs e) => ((Popup)sender).Child.FindChild<View>().SelectionCommitted -= SelectedItemChanged;

		private void ClearItem(object sender, RoutedEventArgs e) => ((IEditableEntityMatch<IViewItem>)((Hyperlink)sender).DataContext).Match = null;

		private async void OK(object sender, RoutedEventArgs e)
		{
			// Only with the user's own data does the warning say their existing assignments and
			// time slices will be deleted. Both warnings pass disableSuppression, so they can
			// never be skipped, and closing the box counts as Cancel.
			if (EditableNewPersonIntegrator.OwnData)
			{
				if (MessageDialog.Present(
					this,
					"This process will integrate your old database into your team's Grindstone Sync data. New Properties and Work Items will be " +
						"created for each Property and Work Item, respectively, which exists in your old database and has no assigned match in your " +
						"Team's data. Be sure that you have reviewed the matches I assigned automatically, just in case I got something wrong.\r\n\r\n" +
						"WARNING: This process will also delete all Assignments and Time Slices directly asssociated with you in your team's Grindstone Sync data.\r\n\r\n" +
						"This process may take a significant amount of time, depending on how much data is in your old database.\r\n\r\n" +
						"While this process is executing, please do not:\r\n" +
						"- disconnect your PC from external power\r\n" +
						"- close your PC's display if it is a laptop or a tablet\r\n" +
						"- disconnect from your LAN or WiFi\r\n" +
						"- turn on Airplane mode\r\n\r\n" +
						"If your connection with Grindstone Sync is interrupted or lost, you will need to start this process again from scratch." +
						"\r\n\r\n" +
						"Are you ABSOLUTELY SURE you want to start this process?",
					"Last Chance to Turn Back",
					MessageBoxImage.Warning,
					MessageBoxResult.Cancel,
					true) == MessageBoxResult.Cancel)
				{
					return;
				}
			}
			else
			{
				if (MessageDialog.Present(
					this,
					$"This process will integrate {EditableNewPersonIntegrator.Name}'s database into your team's Grindstone Sync data. New Properties and Work Items will be " +
						"created for each Property and Work Item, respectively, which exists in " + EditableNewPersonIntegrator.Name + "'s database and has no assigned match in your " +
						$"Team's data. Be sure that you have reviewed the matches I assigned automatically, just in case I got something wrong.\r\n\r\n" +
						$"This process may take a significant amount of time, depending on how much data is in {EditableNewPersonIntegrator.Name}'s database.\r\n\r\n" +
						"While this process is executing, please do not:\r\n" +
						"- disconnect your PC from external power\r\n" +
						"- close your PC's display if it is a laptop or a tablet\r\n" +
						"- disconnect from your LAN or WiFi\r\n" +
						"- turn on Airplane mode\r\n" +
						"\r\n" +
						"If your connection with Grindstone Sync is interrupted or lost, you will need to delete " + EditableNewPersonIntegrator.Name + " in your Team and start " +
						"this process again from scratch.\r\n\r\n" +
						"Are you ABSOLUTELY SURE you want to start this process?",
					"Last Chance to Turn Back",
					MessageBoxImage.Warning,
					MessageBoxResult.Cancel,
					true) == MessageBoxResult.Cancel)
				{
					return;
				}
			}

			// The six away options are saved here and restored in finally.
			var awayOnClose = App.Configuration.AwayOnClose;
			var awayOnDisconnect = App.Configuration.AwayOnDisconnect;
			var awayOnLock = App.Configuration.AwayOnLock;
			var awayOnQuit = App.Configuration.AwayOnQuit;
			var awayOnSleep = App.Configuration.AwayOnSleep;
			var awayOnSwitch = App.Configuration.AwayOnSwitch;

			App.Configuration.AwayOnClose = false;
			App.Configuration.AwayOnDisconnect = false;
			App.Configuration.AwayOnLock = false;
			App.Configuration.AwayOnQuit = false;
			App.Configuration.AwayOnSleep = false;
			App.Configuration.AwayOnSwitch = false;

			// Keeps the system awake during the commit. The returned previous state is passed back
			// in finally to undo it.
			var previousExecutionState = NativeMethods.SetThreadExecutionState(
				NativeMethods.EXECUTION_STATE.ES_CONTINUOUS |
				NativeMethods.EXECUTION_STATE.ES_SYSTEM_REQUIRED);

			try
			{
				// When the commit leaves the client proxy shutting down, the completion text asks
				// for a restart and finally quits the app.
				await EditableNewPersonIntegrator.CommitAsync();
				MessageDialog.Present(
					this,
					$"The integration process is complete{(App.ClientProxy.IsShuttingDown ? ", and Grindstone must now restart" : string.Empty)}." + (EditableNewPersonIntegrator.OwnData ? "\r\n\r\nDon't forget you need to set " + EditableNewPersonIntegrator.Name + "'s password before they can pair with Grindstone Sync." : string.Empty),
					"Integration Complete",
					MessageBoxImage.Information);
			}
			catch (FunctionalException ex)
			{
				// A FunctionalException shows its own title and message. The return skips setting
				// DialogResult, so the dialog stays open, though finally still restores the
				// settings.
				MessageDialog.Present(
					this,
					ex.Message,
					ex.Title,
					MessageBoxImage.Stop);
				return;
			}
			finally
			{
				NativeMethods.SetThreadExecutionState(previousExecutionState);
				App.Configuration.AwayOnClose = awayOnClose;
				App.Configuration.AwayOnDisconnect = awayOnDisconnect;
				App.Configuration.AwayOnLock = awayOnLock;
				App.Configuration.AwayOnQuit = awayOnQuit;
				App.Configuration.AwayOnSleep = awayOnSleep;
				App.Configuration.AwayOnSwitch = awayOnSwitch;
				if (App.ClientProxy.IsShuttingDown)
				{
					App.Quit(true, true);
				}
			}
			// Reached only after a successful commit; closes the dialog with a true result.
			DialogResult = true;
		}

		/// <summary>
		/// The integrator lives only as long as the modal dialog. It is disposed when ShowDialog
		/// returns, however the dialog closed.
		/// </summary>
		public static async Task Present(Window owner)
		{
			using (var npi = await Allevik.Client.Management.EditableNewPersonIntegrator.CreateAsync(App.ClientProxy))
			{
				new NewPersonIntegratorDialog
				{
					EditableNewPersonIntegrator = npi,
					Owner = owner,
				}.ShowDialog();
			}
		}
	}
}
