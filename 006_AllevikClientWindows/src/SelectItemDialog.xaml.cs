using Allevik.Client.Views.Entities;
using System;
using System.Windows;

namespace Allevik.Client.Windows
{
	public partial class SelectItemDialog : Window
	{
		public SelectItemDialog() => InitializeComponent();

		private void Commit(object sender, EventArgs e)
		{
			if (view.SelectedEntity is IViewItem) DialogResult = true;
		}

		/// <summary>
		/// Returns the chosen work item, or null when the dialog is closed without one.
		/// </summary>
		public static IViewItem Present(Window owner, string instructions, IViewItem item = null)
		{
			var dialog = new SelectItemDialog { Owner = owner };
			dialog.instructions.Text = instructions;
			dialog.view.SelectedEntity = item;
			return dialog.ShowDialog() == true ? dialog.view.SelectedEntity as IViewItem : null;
		}
	}
}
