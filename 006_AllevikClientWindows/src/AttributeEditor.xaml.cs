/*
 * Edits one attribute in a modal window. Both Present methods build the editable attribute with
 * CreateAsync (a null id for a new one) before showing the dialog, and a FunctionalException from
 * that step goes to App.DisplayFunctionalException. OK commits, then closes the dialog with
 * DialogResult true.
 */
using Allevik.Client.Management;
using Allevik.Client.Views.Entities;
using System.Threading.Tasks;
using System.Windows;

namespace Allevik.Client.Windows
{
	public partial class AttributeEditor : Window
	{
		public static readonly DependencyProperty EditableAttributeProperty = DependencyProperty.Register(nameof(EditableAttribute), typeof(IEditableAttribute), typeof(AttributeEditor));

		public AttributeEditor() => InitializeComponent();

		public IEditableAttribute EditableAttribute
		{
			get => (IEditableAttribute)GetValue(EditableAttributeProperty);
			set => SetValue(EditableAttributeProperty, value);
		}

		private async void OK(object sender, RoutedEventArgs e)
		{
			// Disabling the window stops a second OK while the commit awaits. The finally
			// re-enables it even if the commit throws, in which case DialogResult stays unset.
			IsEnabled = false;
			try
			{
				await EditableAttribute.CommitChangesAsync();
				DialogResult = true;
			}
			finally
			{
				IsEnabled = true;
			}
		}

		public static Task PresentCreateNew(Window owner) => PresentAsync(owner, "Create New Property", null);

		public static Task PresentModify(Window owner, IViewAttribute viewAttribute) => PresentAsync(owner, "Modify Property: " + viewAttribute.Name, viewAttribute.Id);

		/// <summary>
		/// The attribute is built before ShowDialog, so the window never opens when building it
		/// fails.
		/// </summary>
		private static async Task PresentAsync(Window owner, string title, System.Guid? attributeId)
		{
			try
			{
				new AttributeEditor
				{
					Owner = owner,
					Title = title,
					EditableAttribute = await Management.EditableAttribute.CreateAsync(App.ClientProxy, attributeId),
				}.ShowDialog();
			}
			catch (FunctionalException e) { App.DisplayFunctionalException(owner, e); }
		}
	}
}
