/*
 * Edits a person's login, password and supervision links in a modal dialog. Present loads the
 * security settings for a person id and titles the window with the person's name. The two list
 * boxes mirror their selections into the Supervisors and Supervisees collections of the editable
 * object, and OK copies passwords in, commits, and clears them again.
 */
using Allevik.Client.Management;
using Allevik.Client.Views.Entities;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Allevik.Client.Windows {

    public partial class PersonSecurityEditor : Window {

        public PersonSecurityEditor() {
            InitializeComponent();
        }

        public IEditablePersonSecurity EditablePersonSecurity {
            get {
                return (IEditablePersonSecurity)GetValue(EditablePersonSecurityProperty);
            }
            set {
                SetValue(EditablePersonSecurityProperty, value);
            }
        }

        public static readonly DependencyProperty EditablePersonSecurityProperty =
            DependencyProperty.Register("EditablePersonSecurity", typeof(IEditablePersonSecurity), typeof(PersonSecurityEditor));

        /// <summary>
        /// Current supervisors are selected before the handler is attached, so seeding the list
        /// does not run the sync handler.
        /// </summary>
        private void SupervisorsLoaded(object sender, RoutedEventArgs e) {
            var listBox = sender as ListBox;
            foreach (var supervisor in EditablePersonSecurity.Supervisors) {
                listBox.SelectedItems.Add(supervisor);
            }
            listBox.SelectionChanged += SupervisorsSelectionChanged;
        }

        private void SupervisorsSelectionChanged(object sender, SelectionChangedEventArgs e) {
            // Except keeps already-listed entries from being added twice; removed selections are
            // dropped from the collection. Items must implement IBindableGuidEntity or Cast
            // throws.
            foreach (IBindableGuidEntity addedItem in e.AddedItems.Cast<IBindableGuidEntity>().Except(EditablePersonSecurity.Supervisors)) {
                EditablePersonSecurity.Supervisors.Add(addedItem);
            }
            foreach (IBindableGuidEntity removedItem in e.RemovedItems.Cast<IBindableGuidEntity>()) {
                EditablePersonSecurity.Supervisors.Remove(removedItem);
            }
        }

        private void SuperviseesLoaded(object sender, RoutedEventArgs e) {
            var listBox = sender as ListBox;
            foreach (var supervisee in EditablePersonSecurity.Supervisees) {
                listBox.SelectedItems.Add(supervisee);
            }
            listBox.SelectionChanged += SuperviseesSelectionChanged;
        }

        private void SuperviseesSelectionChanged(object sender, SelectionChangedEventArgs e) {
            // Same mirroring as for supervisors, applied to the supervisee collection.
            foreach (IBindableGuidEntity addedItem in e.AddedItems.Cast<IBindableGuidEntity>().Except(EditablePersonSecurity.Supervisees)) {
                EditablePersonSecurity.Supervisees.Add(addedItem);
            }
            foreach (IBindableGuidEntity removedItem in e.RemovedItems.Cast<IBindableGuidEntity>()) {
                EditablePersonSecurity.Supervisees.Remove(removedItem);
            }
        }

        private void WindowContentRendered(object sender, EventArgs e) {
            login.Focus();
        }

        private async void OK(object sender, RoutedEventArgs e) {
            IsEnabled = false;
            Cursor = Cursors.Wait;
            busyIndicator.IsBusy = true;
            // Password text is copied in from the two password boxes only when SetPassword is on.
            if (EditablePersonSecurity.SetPassword) {
                EditablePersonSecurity.Password = password.Password;
                EditablePersonSecurity.ConfirmPassword = confirmPassword.Password;
            }
            try {
                await EditablePersonSecurity.CommitChangesAsync();
                DialogResult = true;
            } catch (FunctionalException exception) {
                App.DisplayFunctionalException(this, exception);
            } finally {
                IsEnabled = true;
                Cursor = Cursors.Arrow;
                busyIndicator.IsBusy = false;
                // Both password properties are cleared after every attempt, successful or not, so
                // the plaintext is not kept on the editable object.
                EditablePersonSecurity.Password = null;
                EditablePersonSecurity.ConfirmPassword = null;
            }
        }

        public static async Task Present(Window owner, Guid personId) {
            try {
                // The title can only be built after loading, since the person name comes from the
                // loaded settings.
                var editablePersonSecurity = await Management.EditablePersonSecurity.CreateAsync(App.ClientProxy, personId);
                var title = "Security Settings for " + editablePersonSecurity.PersonName;
                var dialog = new PersonSecurityEditor() {
                    Owner = owner,
                    Title = title,
                    EditablePersonSecurity = editablePersonSecurity
                };
                dialog.ShowDialog();
            } catch (FunctionalException exception) {
                App.DisplayFunctionalException(owner, exception);
            }
        }
    }
}
