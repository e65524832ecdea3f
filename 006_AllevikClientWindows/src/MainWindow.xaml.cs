using Allevik.Client.Views;
using System.Windows;
using System.Windows.Controls;

namespace Allevik.Client.Windows
{
	/// <summary>
	/// Lists the database's views and shows the selected one.
	/// </summary>
	public partial class MainWindow : Window
	{
		public MainWindow()
		{
			InitializeComponent();
			DataContext = App.ClientProxy;
		}

		public void SelectView(IViewBase viewBase) => views.SelectedItem = viewBase;

		// A new View per selection, since a View takes the columns of each ViewBase it is given.
		private void ViewsSelectionChanged(object sender, SelectionChangedEventArgs e) => host.Content = views.SelectedItem is IViewBase viewBase ? new View { ViewBase = viewBase } : null;
	}
}
