using Allevik.Client.Management;
using Allevik.Client.Views.Entities;
using System;
using System.Threading.Tasks;
using System.Windows;
using Allevik.Client.Views;

namespace Allevik.Client.Windows
{
	public partial class EnumerationValueEditor : Window
	{

		public static readonly DependencyProperty EditableEnumerationValueProperty =
			 DependencyProperty.Register("EditableEnumerationValue", typeof(IEditableEnumerationValue), typeof(EnumerationValueEditor));

		/// <summary>
		/// True when the attribute is fixed by the caller, so the focus goes straight to the value
		/// box.
		/// </summary>
		private bool AttributeSelected;

		public EnumerationValueEditor()
		{
			this.InitializeComponent();
		}

		public IEditableEnumerationValue EditableEnumerationValue
		{
			get => (IEditableEnumerationValue)this.GetValue(EditableEnumerationValueProperty);
			set => this.SetValue(EditableEnumerationValueProperty, value);
		}

		void WindowContentRendered(object sender, EventArgs e)
		{
			if (this.AttributeSelected)
			{
				this.enumerationValue.Focus();
				return;
			}
			this.attribute.Focus();
		}

		async void OK(object sender, System.Windows.RoutedEventArgs e)
		{
			this.IsEnabled = false;
			try {
				// If committing throws, DialogResult is never set and the dialog stays open with
				// the input kept; the window is re-enabled either way.
				await this.EditableEnumerationValue.CommitChangesAsync();
				this.DialogResult = true;
			}
			finally {
				this.IsEnabled = true;
			}
		}

		/// <summary>
		/// Opens the enumeration value editor for a new value.
		/// </summary>
		/// <param name="owner">A window used to set ownership of the editor, and where functional exceptions will be rendered.</param>
		/// <param name="enumerationValueView">An existing view for which the new list value defines an attribute, or <c>null</c> to require the user to select the attribute.</param>
		public static async Task PresentCreateNew(Window owner, IView<IViewEnumerationValue> enumerationValueView = null)
		{
			try {
				// With a null view the new value has no preset attribute and the user must pick
				// one.
				var editableEnumerationValue = await Allevik.Client.Management.EditableEnumerationValue.CreateAsync(App.ClientProxy, enumerationValueView);
				var editor = new EnumerationValueEditor {
					Owner = owner,
					Title = "Create New List Value",
					EditableEnumerationValue = editableEnumerationValue,
					AttributeSelected = enumerationValueView != null,
				};
				editor.ShowDialog();
			}
			catch (FunctionalException e) {
				App.DisplayFunctionalException(owner, e);
			}
		}

		/// <summary>
		/// Opens the enumeration value editor for an existing value.
		/// </summary>
		/// <param name="owner">A window used to set ownership of the editor, and where functional exceptions will be rendered.</param>
		/// <param name="viewEnumerationValue">The existing view to be edited.</param>
		public static async Task PresentModify(Window owner, IViewEnumerationValue viewEnumerationValue)
		{
			try {
				// Loads a fresh editable copy by id rather than editing the passed view directly.
				var editableEnumerationValue = await Allevik.Client.Management.EditableEnumerationValue.CreateAsync(App.ClientProxy, viewEnumerationValue.Id);
				var editor = new EnumerationValueEditor {
					Owner = owner,
					Title = "Modify List Value: " + viewEnumerationValue.Name,
					EditableEnumerationValue = editableEnumerationValue,
					AttributeSelected = true,
				};
				editor.ShowDialog();
			}
			catch (FunctionalException e) {
				App.DisplayFunctionalException(owner, e);
			}
		}

		private void WindowLoaded(object sender, RoutedEventArgs e)
		{
			App.AddHelpButton(this, () => App.OpenManualTopic("list-value-editor"));
		}
	}
}
