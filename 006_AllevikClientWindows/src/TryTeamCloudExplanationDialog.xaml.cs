/*
 * Modal dialog whose static Present shows it over the given owner. Present returns true when the
 * OK handler set DialogResult, and false if the dialog closed without a result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Allevik.Client.Windows
{
	public partial class TryTeamCloudExplanationDialog : Window
	{
		public static bool Present (Window owner) => new TryTeamCloudExplanationDialog { Owner = owner }.ShowDialog ().GetValueOrDefault ();

		public TryTeamCloudExplanationDialog ()
		{
			InitializeComponent ();
		}

		void OkClickHandler (object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}
	}
}
