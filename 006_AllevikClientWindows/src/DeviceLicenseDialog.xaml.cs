/*
 * Runs device activation. Clicking Activate sends the typed email and password, the license type
 * id and the hardware signature to the account service, then stores the product key that comes
 * back. It then reports whether the activation is new or restored. The window stays disabled under
 * a status title for the whole call, and the finally block restores both on every exit path. The
 * dialog closes with a true result only after App.IsDeviceLicenseValid reports a valid license.
 */
using Allevik.Transport;
using System;
using System.Windows;

namespace Allevik.Client.Windows
{
	/// <summary>
	/// Interaction logic for DeviceLicenseDialog.xaml
	/// </summary>
	public partial class DeviceLicenseDialog : Window
	{
		public DeviceLicenseDialog()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// Selecting and focusing the email box once the content renders lets the user type over
		/// any prefilled text straight away.
		/// </summary>
		private void Window_ContentRendered(object sender, EventArgs e) {
			this.email.SelectAll();
			this.email.Focus();
			System.Windows.Input.Keyboard.Focus(this.email);
		}

		private async void Activate_Clicked(object sender, RoutedEventArgs e) {
			string defaultTitle = this.Title;
			this.Title = "Attempting Activation, please wait...";
			this.IsEnabled = false;

			try {
				using (var api = App.GetValdenoApi()) {
					var accountApi = api.GetService<Photon.Web.Api.Client.Account>();
					string productKey;
					bool success;
					try {
						(productKey, success) = await accountApi.Licensing_Devices_EnrollDevice(this.email.Text, this.password.Password, App.DeviceLicenseTypeId.Value, App.ValdenoHardwareSignature);
					}
					catch {
						MessageDialog.Present(this, $"Please try again or contact support.", "Product Activation Failed", MessageBoxImage.Error);
						return;
					}

					// The key is saved before success is checked, so a restored activation stores
					// its key too.
					App.Configuration.DeviceLicenseProductKey = productKey;

					if (success) {
						MessageDialog.Present(this, $"Your license has been used to activate this product on this device.", "Product Activation Succeeded", MessageBoxImage.Information);
					}
					else {
						MessageDialog.Present(this, $"Your license was already used to activate this product on this device.", "Product Activation Restored", MessageBoxImage.Information);
					}

					// If we successfully activate the license, then we should close the dialog.  Try this last in case 
					//  .IsDeviceLicenseValid somehow throws an exception due to bad network connection or whatnot.
					if (!App.IsDeviceLicenseValid) {
						MessageDialog.Present(this, $"Please try again later or contact support.", "Product Activation Failed", MessageBoxImage.Error);
						return;
					}

					this.DialogResult = true;
				}
			}
			finally {
				this.IsEnabled = true;
				this.Title = defaultTitle;
			}
		}
	}
}
