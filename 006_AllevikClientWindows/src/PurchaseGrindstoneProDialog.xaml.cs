/*
 * Shows a modal dialog for buying a Pro licence and turns the chosen option into a ProLicense. The
 * Purchase handler sets DialogResult to true, which closes the dialog. A one-month choice gives a
 * licence running from today's UTC date to the same day next month. A lifetime choice gives a
 * ProLicense left at its defaults. Cancelling, or confirming with neither option checked, returns
 * null.
 */
using System;
using System.Windows;

namespace Allevik.Client.Windows
{
	public partial class PurchaseGrindstoneProDialog : Window
	{
		public static ProLicense Present(Window owner)
		{
			var masterWindow = new PurchaseGrindstoneProDialog()
			{
				Owner = owner,
				WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
			};

			if (masterWindow.ShowDialog() ?? false)
			{
				if (masterWindow.oneMonth.IsChecked ?? false)
				{
					// AddMonths clamps to the month's end, so a purchase on 31 January ends on the
					// last day of February.
					var today = DateTime.UtcNow.Date;
					return new ProLicense
					{
						End = today.AddMonths(1),
						Start = today
					};
				}
				else if (masterWindow.lifetime.IsChecked ?? false)
				{
					return new ProLicense();
				}
			}

			return null;
		}

		public PurchaseGrindstoneProDialog()
		{
			InitializeComponent();
		}

		private void Purchase(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}
	}
}
