/*
 * Opens a modal editor for one time slice, creating the editable period through App.ClientProxy
 * before the window is shown. Every entry point passes considerTimingState: true and differs only
 * in which ids it seeds: none for a new slice, the period id for a change, and item and/or person
 * ids for quick adds. The editable period is disposed by a using block once the modal ShowDialog
 * returns. OK commits the changes and sets DialogResult only when the commit succeeds.
 */
using Allevik.Client.Management;
using Allevik.Client.Views.Entities;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Allevik.Client.Windows {

    public partial class PeriodEditor : Window {

        public PeriodEditor() {
            InitializeComponent();
        }

        public IEditablePeriod EditablePeriod {
            get {
                return (IEditablePeriod)GetValue(EditablePeriodProperty);
            }
            set {
                SetValue(EditablePeriodProperty, value);
            }
        }

        public static readonly DependencyProperty EditablePeriodProperty =
            DependencyProperty.Register("EditablePeriod", typeof(IEditablePeriod), typeof(PeriodEditor));

        /// <summary>
        /// Set only by PresentModify; when true, the notes box is focused and its text selected
        /// once the content first renders.
        /// </summary>
        private bool FocusNotes;

        private void Window_ContentRendered(object sender, EventArgs e) {
            if (FocusNotes) {
                notes.Focus();
                notes.SelectAll();
            }
        }

        private async void OK(object sender, RoutedEventArgs e) {
            // Disabling the window blocks a second click while the commit is awaited; finally
            // re-enables it whether or not the commit throws, and a throw leaves DialogResult
            // unset so the dialog stays open.
            IsEnabled = false;
            try {
                await EditablePeriod.CommitChangesAsync();
                DialogResult = true;
            }
            finally {
                IsEnabled = true;
            }
        }

        public static async Task PresentCreateNew(Window owner) {
            try {
                // A FunctionalException from creating the period or from the modal session is
                // shown to the user against the owner instead of escaping.
                using (var editablePeriod = await Management.EditablePeriod.CreateAsync(App.ClientProxy, considerTimingState: true)) {
                    new PeriodEditor() {
                        Owner = owner,
                        Title = "Create New Time Slice",
                        EditablePeriod = editablePeriod,
                    }.ShowDialog();
                }
            }
            catch (FunctionalException exception) {
                App.DisplayFunctionalException(owner, exception);
            }
        }

        public static async Task PresentModify(Window owner, IViewPeriod viewPeriod, bool focusNotes = false) {
            try {
                // considerTimingState is passed as true here as well, alongside periodId.
                using (var editablePeriod = await Management.EditablePeriod.CreateAsync(App.ClientProxy, periodId: viewPeriod.Id, considerTimingState: true)) {
                    new PeriodEditor() {
                        FocusNotes = focusNotes,
                        Owner = owner,
                        Title = viewPeriod.PersonId == App.ClientProxy.PersonId ? "Modify Time Slice In " + viewPeriod.ItemName : "Modify " + viewPeriod.PersonName + "'s Time Slice In " + viewPeriod.ItemName,
                        EditablePeriod = editablePeriod,
                    }.ShowDialog();
                }
            }
            catch (FunctionalException exception) {
                App.DisplayFunctionalException(owner, exception);
            }
        }

        private static void PresentQuickAdd(Window owner, IEditablePeriod editablePeriod, String title) {
            try {
                // FromEnd is set before the window opens, so the editor starts with it already
                // true for every quick add.
                editablePeriod.FromEnd = true;
                new PeriodEditor() {
                    Owner = owner,
                    Title = title,
                    EditablePeriod = editablePeriod,
                }.ShowDialog();
            }
            catch (FunctionalException exception) {
                App.DisplayFunctionalException(owner, exception);
            }
        }

        /// <summary>
        /// As in the other three public overloads, the creation call sits outside any try, so a
        /// FunctionalException from CreateAsync reaches the caller; only failures inside the shared
        /// private overload are caught.
        /// </summary>
        public static async Task PresentQuickAdd(Window owner, IViewInterest interest) {
            using (var editablePeriod = await Management.EditablePeriod.CreateAsync(App.ClientProxy, itemId: interest.ItemId, personId: interest.PersonId, considerTimingState: true)) {
                PresentQuickAdd(owner, editablePeriod, "Create New Time Slice");
            }
        }

        public static async Task PresentQuickAdd(Window owner, IViewItem item) {
            using (var editablePeriod = await Management.EditablePeriod.CreateAsync(App.ClientProxy, itemId: item.Id, considerTimingState: true)) {
                PresentQuickAdd(owner, editablePeriod, "Create New Time Slice");
            }
        }

        public static async Task PresentQuickAdd(Window owner, IViewPeriod period) {
            using (var editablePeriod = await Management.EditablePeriod.CreateAsync(App.ClientProxy, itemId: period.ItemId, personId: period.PersonId, considerTimingState: true)) {
                PresentQuickAdd(owner, editablePeriod, "Create New Time Slice");
            }
        }

        public static async Task PresentQuickAdd(Window owner, IViewPerson person) {
            using (var editablePeriod = await Management.EditablePeriod.CreateAsync(App.ClientProxy, personId: person.Id, considerTimingState: true)) {
                PresentQuickAdd(owner, editablePeriod, "Create New Time Slice");
            }
        }

        private void WindowLoaded(object sender, RoutedEventArgs e) {
            // The help button opens the time-slice-editor manual topic.
            App.AddHelpButton(this, () => { App.OpenManualTopic("time-slice-editor"); });
        }
    }
}
