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

		public static Task Present(Window owner, string tab)
		{
			var dialog = new OptionsDialog { Owner = owner, DataContext = App.Configuration };
			dialog.tabs.SelectedItem = dialog.tabs.Items.OfType<TabItem>().FirstOrDefault(t => (string)t.Header == tab);
			dialog.ShowDialog();
			return Task.CompletedTask;
		}
	}
}
