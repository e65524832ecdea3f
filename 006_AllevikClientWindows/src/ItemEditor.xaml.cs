/*
 * Modal editor for one or more work items. It follows the same create and modify pattern as the
 * assignment editor, but the editable set is disposed once the dialog closes. The Set handlers
 * flag a field, including per-attribute values, and focus its input. The people list mirrors its
 * selection into EditableItems.People, which may be null. OK commits asynchronously and closes the
 * window only on success.
 */
using Allevik.Client.Management;
using Allevik.Client.Views.Entities;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Allevik.Client.Windows
{
  public partial class ItemEditor : Window
  {
    public static readonly DependencyProperty EditableItemsProperty = DependencyProperty.Register(nameof(EditableItems), typeof(IEditableItems), typeof(ItemEditor));

    public IEditableItems EditableItems { get { return (IEditableItems)GetValue(EditableItemsProperty); } set { SetValue(EditableItemsProperty, value); } }

    public ItemEditor() => InitializeComponent();

    private void SetName(object sender, RoutedEventArgs e)
    {
      EditableItems.NameIsSet = true;
      name.Focus();
    }

    private void SetEstimate(object sender, RoutedEventArgs e)
    {
      EditableItems.EstimateIsSet = true;
      estimate.Focus();
    }

    private void SetDue(object sender, RoutedEventArgs e)
    {
      EditableItems.DueIsSet = true;
      due.Focus();
    }

    private void SetComplete(object sender, RoutedEventArgs e)
    {
      EditableItems.CompleteIsSet = true;
      complete.Focus();
    }

    private void SetNotes(object sender, RoutedEventArgs e)
    {
      EditableItems.NotesAreSet = true;
      notes.Focus();
    }

    /// <summary>
    /// The button sits inside an attribute row whose DataContext is the attribute value. Enumerated
    /// attributes are edited in a RadComboBox and all others in a TextBox, and the matching sibling
    /// under the button's parent gets focus.
    /// </summary>
    private void SetAttributeValue(object sender, RoutedEventArgs e)
    {
      var button = sender as Button;
      var attributeValue = button.DataContext as IEditableAttributeValue;
      attributeValue.IsSet = true;
      if (attributeValue.IsEnumeration) button.Parent.FindChild<Telerik.Windows.Controls.RadComboBox>().Focus();
      else                              button.Parent.FindChild< TextBox                             >().Focus();
    }

    private void PeopleLoaded(object sender, RoutedEventArgs e)
    {
      var listBox = ((ListBox)sender);
      // A null People collection is treated as empty, so nothing is preselected and later
      // selection changes are not recorded.
      foreach (IBindableGuidEntity item in EditableItems.People ?? Enumerable.Empty<IBindableGuidEntity>())
      {
        listBox.SelectedItems.Add(item);
      }

      listBox.SelectionChanged += PeopleSelectionChanged;
    }

    private void PeopleSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      foreach (var item in e.AddedItems.Cast<IBindableGuidEntity>().Except(EditableItems.People ?? Enumerable.Empty<IBindableGuidEntity>()))
      {
        EditableItems.People?.Add(item);
      }
      foreach (var item in e.RemovedItems.Cast<IBindableGuidEntity>())
      {
        EditableItems.People?.Remove(item);
      }
    }

    private async void OK(object sender, RoutedEventArgs e)
    {
      // OK does nothing unless GetIsVisibleActiveModal returns true for this window.
      if (!this.GetIsVisibleActiveModal()) return;
      IsEnabled = false;
      try
      {
        await EditableItems.CommitChangesAsync();
        DialogResult = true;
      }
      finally
      {
        IsEnabled = true;
      }
    }

    public static async Task PresentCreateNew(Window owner)
    {
      try
      {
        // ShowDialog blocks until the window closes, so the using block disposes the editable set
        // only after editing ends.
        using (var createItems = await Management.EditableItems.CreateAsync(App.ClientProxy, new Guid[0]))
        {
          new ItemEditor
          {
            Owner = owner,
            Title = "Create New Work Item",
            EditableItems = createItems,
          }.ShowDialog();
        }
      }
      catch (FunctionalException e) { App.DisplayFunctionalException(owner,e); }
    }

    public static async Task PresentModify(Window owner, params IViewItem[] viewItems)
    {
      try
      {
        // A null or empty selection returns without opening an editor.
        if (viewItems == null || viewItems.Length == 0) return;
        using (var editableItems = await Management.EditableItems.CreateAsync(App.ClientProxy, viewItems.Select(i => i.Id).ToArray()))
        {
          new ItemEditor
          {
            Owner = owner,
            Title = viewItems.Length == 1
              ? "Modify Work Item: " + viewItems[0].Name
              : String.Format("Modify {0:n0} {1}", viewItems.Length, "Work Items"),
            EditableItems = editableItems,
          }.ShowDialog();
        }
      }
      catch (FunctionalException e) { App.DisplayFunctionalException(owner,e); }
    }

    private void WindowLoaded(object sender, RoutedEventArgs e)
    {
      // This attaches a help button to the window that opens the manual topic for this editor.
      App.AddHelpButton(this, () => App.OpenManualTopic("work-item-editor"));
    }
  }
}
