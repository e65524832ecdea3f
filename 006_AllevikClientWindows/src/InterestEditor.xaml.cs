/*
 * Modal editor for one or more interest records, each pairing people with items. PresentCreateNew
 * starts from an empty set with optional preselected ids, and PresentModify loads the given
 * interests; both show the window modally. The two list boxes mirror their selections into
 * EditableInterests.Items and People. The Set handlers flag a field for inclusion and move focus
 * to its editor. OK commits asynchronously and closes the window only if the commit succeeds.
 * FunctionalException during setup is reported against the owner window.
 */
using Allevik.Client.Management;
using Allevik.Client.Views.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Allevik.Client.Windows
{
  public partial class InterestEditor : Window
  {
    public static readonly DependencyProperty EditableInterestsProperty = DependencyProperty.Register(nameof(EditableInterests), typeof(IEditableInterests), typeof(InterestEditor));     

    public IEditableInterests EditableInterests { get { return (IEditableInterests)GetValue(EditableInterestsProperty); } set { SetValue(EditableInterestsProperty, value); } }

    public InterestEditor() => InitializeComponent();

    /// <summary>
    /// This copies the existing item membership into the list selection before any handler is
    /// attached.
    /// </summary>
    private void ItemsLoaded(object sender, RoutedEventArgs e)
    {
      var listBox = ((ListBox)sender);
      foreach (IBindableGuidEntity item in EditableInterests.Items)
      {
        listBox.SelectedItems.Add(item);
      }

      // The handler is attached only after preselection, so adding those items to SelectedItems
      // does not echo them back into the collection they came from.
      listBox.SelectionChanged += ItemsSelectionChanged;
    }

    private void ItemsSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // Except skips entries the collection already holds and also drops repeats within
      // AddedItems, so an item is never added twice.
      foreach (var item in e.AddedItems.Cast<IBindableGuidEntity>().Except(EditableInterests.Items))
      {
        EditableInterests.Items.Add(item);
      }
      foreach (var item in e.RemovedItems.Cast<IBindableGuidEntity>())
      {
        EditableInterests.Items.Remove(item);
      }
    }

    private void PeopleLoaded(object sender, RoutedEventArgs e)
    {
      var listBox = ((ListBox)sender);
      foreach (IBindableGuidEntity item in EditableInterests.People)
      {
        listBox.SelectedItems.Add(item);
      }

      listBox.SelectionChanged += PeopleSelectionChanged;
    }

    private void PeopleSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      foreach (var item in e.AddedItems.Cast<IBindableGuidEntity>().Except(EditableInterests.People))
      {
        EditableInterests.People.Add(item);
      }
      foreach (var item in e.RemovedItems.Cast<IBindableGuidEntity>())
      {
        EditableInterests.People.Remove(item);
      }
    }

    /// <summary>
    /// Marking the field as set tells the commit to apply it. The input then gets focus so the
    /// value can be typed at once.
    /// </summary>
    private void SetEstimate(object sender, RoutedEventArgs e)
    {
      EditableInterests.EstimateIsSet = true;
      estimate.Focus();
    }

    private void SetDue(object sender, RoutedEventArgs e)
    {
      EditableInterests.DueIsSet = true;
      due.Focus();
    }

    private void SetComplete(object sender, RoutedEventArgs e)
    {
      EditableInterests.CompleteIsSet = true;
      complete.Focus();
    }

    /// <summary>
    /// The window is disabled during the commit to block a second OK. If CommitChangesAsync throws,
    /// DialogResult is never set and the window stays open, while finally re-enables it either way.
    /// </summary>
    private async void OK(object sender, RoutedEventArgs e)
    {
      IsEnabled = false;
      try
      {
        await EditableInterests.CommitChangesAsync();
        DialogResult = true;
      }
      finally
      {
        IsEnabled = true;
      }
    }

    public static async Task PresentCreateNew(Window owner, IViewItem[] preselectItems = null, IViewPerson[] preselectPeople = null)
    {
      try
      {
        // An empty id array puts the editable set into create mode, with nothing loaded.
        var createInterests = await Management.EditableInterests.CreateAsync(App.ClientProxy, Array.Empty<Guid>());
        if (preselectItems != null) createInterests.SelectItems(preselectItems.Select(i => i.Id).ToArray());
        if (preselectPeople != null) createInterests.SelectPeople(preselectPeople.Select(p => p.Id).ToArray());

        new InterestEditor
        {
          Owner = owner,
          Title = "Create New Assignments",
          EditableInterests = createInterests,
        }.ShowDialog();
      }
      catch (FunctionalException e) { App.DisplayFunctionalException(owner,e); }
    }

    public static async Task PresentModify(Window owner, params IViewInterest[] viewInterests)
    {
      try
      {
        // A null or empty selection returns without loading anything or opening a window.
        if (viewInterests == null || viewInterests.Length == 0) return;
        var editableInterest = await Management.EditableInterests.CreateAsync(App.ClientProxy, viewInterests.Select(i => i.Id).ToArray());
        new InterestEditor
        {
          Owner = owner,
          Title = viewInterests.Length == 1
            ? "Modify Assignment: " + viewInterests[0].PersonName + " and " + viewInterests[0].ItemName
            : String.Format("Modify {0:n0} {1}", viewInterests.Length, "Assignments"),
          EditableInterests = editableInterest,
        }.ShowDialog();
      }
      catch (FunctionalException e) { App.DisplayFunctionalException(owner,e); }
    }

    private void WindowLoaded(object sender, RoutedEventArgs e)
    {
      App.AddHelpButton(this, () => App.OpenManualTopic("assignment-editor"));
    }
  }
}
