/*
 * Shows a modal dialog for creating, duplicating or modifying a view. Each static entry point
 * builds an EditableView through App.ClientProxy and stores it in the EditableView dependency
 * property for the XAML bindings. It then shows the dialog and commits changes only when the
 * dialog returns true. The modify path also picks a title word from the entity type, and for the
 * default attribute or item view it makes the name read-only and disables notify.
 */
namespace Allevik.Client.Windows
{
	using System;
	using System.Threading.Tasks;
	using System.Windows;
	using System.Windows.Input;
	using System.Windows.Interop;

	using Allevik;
	using Allevik.Client;
	using Allevik.Client.Views;
	using Allevik.Client.Views.Entities;

	using Extensions = Allevik.Client.Extensions;

	public partial class ViewEditor : Window
	{
		/// <summary>
		/// Typed as Object so that any EditableView&lt;TEntity&gt; fits in the one property; the
		/// default is null until a presenter sets it.
		/// </summary>
		public static readonly DependencyProperty EditableViewProperty =
			DependencyProperty.Register("EditableView", typeof (Object), typeof (ViewEditor), new PropertyMetadata(null));

		public ViewEditor()
		{
			InitializeComponent();
		}

		public Object EditableView
		{
			get { return this.GetValue(EditableViewProperty); }
			set { this.SetValue(EditableViewProperty, value); }
		}

		public static async Task<IViewBase> PresentCreateNewAsync<TEntity>(Window owner, QuickViewSettings<TEntity> quickViewSettings = null)
		where TEntity : class, IViewEntityBase
		{
			// ConfigureAwait(true) resumes on the UI thread, which creating and showing the Window
			// below requires.
			var editableView = await EditableView<TEntity>.CreateAsync(App.ClientProxy, null, quickViewSettings).ConfigureAwait(true);
			var presenter = new ViewEditor
			                {
				                Owner = owner,
			                	Title = "Create New " + editableView.Name + " View",
			                	EditableView = editableView,
			                };

			// ShowDialog returns a nullable bool; GetValueOrDefault treats null or false as
			// cancel, so nothing is committed and null is returned.
			if(presenter.ShowDialog().GetValueOrDefault())
			{
				return await editableView.CommitChangesAsync().ConfigureAwait(true);
			}

			return null;
		}

		public static async Task PresentModifyAsync<TEntity>(Window owner, IView<TEntity> view, Boolean duplicate = false)
		where TEntity : class, IViewEntityBase
		{
			var editableView = await EditableView<TEntity>.CreateAsync(App.ClientProxy, view).ConfigureAwait(true);

			// This is marked before the dialog opens, so the later CommitChangesAsync call commits
			// the edits as a copy.
			if(duplicate)
				editableView.DuplicateOnCommitChanges();

			var typeName = default(String);
			var topLevel = false;

			// Only these six entity types have a title word; any other type throws before a window
			// is created.
			if(typeof(TEntity) == typeof(IViewAttribute))
			{
				if(view == App.ClientProxy.DefaultAttributeView)
					// can't rename the default view
					topLevel = true;

				typeName = "Properties";
			}
			else if(typeof(TEntity) == typeof(IViewEnumerationValue))
				typeName = "List Values";
			else if(typeof(TEntity) == typeof(IViewInterest))
				typeName = "Assignments";
			else if(typeof(TEntity) == typeof(IViewItem))
			{
				if(view == App.ClientProxy.DefaultItemView)
					// can't rename the default view
					topLevel = true;

				typeName = "Work Items";
			}
			else if(typeof(TEntity) == typeof(IViewPeriod))
				typeName = "Time Slices";
			else if(typeof(TEntity) == typeof(IViewPerson))
				typeName = "People";
			else
				throw new NotSupportedException("Cannot modify view for type " + typeof(TEntity).Name);

			var presenter = new ViewEditor
			                {
				                Owner = owner,
			                	Title = (duplicate ? "Duplicate" : "Modify") + " " + typeName + " View: " + editableView.Name,
			                	EditableView = editableView,
			                };

			// Set after construction but before ShowDialog, so the locks are in place when the
			// dialog first appears.
			if(topLevel)
			{
				// can't rename the default view
				presenter.name.IsReadOnly = true;
				presenter.notify.IsEnabled = false;
			}

			// The modify path commits only on OK and discards the committed result.
			if(presenter.ShowDialog().GetValueOrDefault())
				await editableView.CommitChangesAsync().ConfigureAwait(true);
		}
		private void OK(Object sender, RoutedEventArgs e)
		{
			// Setting DialogResult on a modal window closes it and makes ShowDialog return true.
			this.DialogResult = true; // this closes the window(s)
		}

		private void Window_ContentRendered(Object sender, EventArgs e)
		{
			// Runs after the first render so the name box can take focus; the whole name is
			// selected, so typing replaces it.
			this.name.Focus();
			Keyboard.Focus(this.name);
			this.name.SelectAll();
		}

		private void WindowLoaded(Object sender, RoutedEventArgs e)
		{
			Client.Windows.App.AddHelpButton(this, () => Client.Windows.App.OpenManualTopic("view-editor"));
		}
	}
}
