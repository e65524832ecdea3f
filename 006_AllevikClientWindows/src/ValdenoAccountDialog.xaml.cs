/*
 * Shows the account form as a modal dialog over the given entry, or over a new one. It returns
 * that same entry when Continue is clicked, and null when the dialog closes any other way. The
 * passwords are copied from the password boxes afterwards because PasswordBox.Password cannot be
 * data-bound.
 */
using System.Windows;

namespace Allevik.Client.Windows
{
	/// <summary>
	/// Interaction logic for ValdenoAccountDialog.xaml
	/// </summary>
	public partial class ValdenoAccountDialog : Window
	{
		public static ValdenoAccountEntry Present(Window owner, ValdenoAccountEntry previousEntry = null, WindowStartupLocation? startupLocation = null)
		{
			var entry = previousEntry ?? new ValdenoAccountEntry();
			var window = new ValdenoAccountDialog {
				Owner = owner,
				DataContext = entry,
			};
			if (startupLocation.HasValue)
			{
				window.WindowStartupLocation = startupLocation.Value;
			}
			if (window.ShowDialog() == true)
			{
				entry.ConfirmPassword = window.confirmPassword.Password;
				entry.Password = window.password.Password;
				return entry;
			}
			return null;
		}

		public ValdenoAccountDialog()
		{
			this.InitializeComponent();
		}

		private void ContinueClickHandler(object sender, RoutedEventArgs e) {
			this.DialogResult = true;
		}
	}
}
