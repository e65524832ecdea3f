/*
 * Opens a modal editor for creating or changing one person. Both entry points await an editable
 * person from App.ClientProxy, passing the person's id when modifying, then show the window
 * modally; a FunctionalException from either step is displayed against the owner. OK commits and
 * closes the dialog only when the commit succeeds.
 */
using Allevik.Client.Management;
using Allevik.Client.Views.Entities;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Allevik.Client.Windows {

    public partial class PersonEditor : Window {

        public PersonEditor() {
            InitializeComponent();
        }

        public IEditablePerson EditablePerson {
            get {
                return (IEditablePerson)GetValue(EditablePersonProperty);
            }
            set {
                SetValue(EditablePersonProperty, value);
            }
        }

        public static readonly DependencyProperty EditablePersonProperty =
            DependencyProperty.Register("EditablePerson", typeof(IEditablePerson), typeof(PersonEditor));

        private async void OK(object sender, RoutedEventArgs e) {
            // The window stays disabled only while the commit is awaited; if it throws,
            // DialogResult is never set, the window is re-enabled and the exception leaves this
            // handler.
            IsEnabled = false;
            try {
                await EditablePerson.CommitChangesAsync();
                DialogResult = true;
            } finally {
                IsEnabled = true;
            }
        }

        public static async Task PresentCreateNew(Window owner) {
            try {
                var dialog = new PersonEditor() {
                    Owner = owner,
                    Title = "Create New Person",
                    EditablePerson = await Management.EditablePerson.CreateAsync(App.ClientProxy)
                };
                dialog.ShowDialog();
            }
            catch (FunctionalException exception) {
                App.DisplayFunctionalException(owner, exception);
            }
        }

        public static async Task PresentModify(Window owner, IViewPerson viewPerson) {
            try {
                var dialog = new PersonEditor() {
                    Owner = owner,
                    Title = "Modify Person: " + viewPerson.Name,
                    EditablePerson = await Management.EditablePerson.CreateAsync(App.ClientProxy, viewPerson.Id)
                };
                dialog.ShowDialog();
            }
            catch (FunctionalException exception) {
                App.DisplayFunctionalException(owner, exception);
            }
        }
    }
}
