/*
 * Window for managing API access grants through an IApiAccessGrantsManager built from the app's
 * client proxy. Create and rename open ApiAccessGrantDialog and forward a confirmed result to the
 * manager asynchronously, while delete acts on the current selection.
 */
using System;
using System.Windows;
using static Allevik.Client.Windows.App;

namespace Allevik.Client.Windows
{
    /// <summary>
    /// Interaction logic for ApiAccessGrantsDialog.xaml
    /// </summary>
    public partial class ApiAccessGrantsDialog : Window
    {
        public ApiAccessGrantsDialog() => InitializeComponent();

        public IApiAccessGrantsManager ApiAccessGrantsManager
        {
            get => (IApiAccessGrantsManager)GetValue(ApiAccessGrantsManagerProperty);
            set => SetValue(ApiAccessGrantsManagerProperty, value);
        }

        public static readonly DependencyProperty ApiAccessGrantsManagerProperty = DependencyProperty.Register(nameof(ApiAccessGrantsManager), typeof(IApiAccessGrantsManager), typeof(ApiAccessGrantsDialog));

        public Transport.ApiAccessGrantDescription SelectedApiAccessGrantDescription
        {
            get => (Transport.ApiAccessGrantDescription)GetValue(SelectedApiAccessGrantDescriptionProperty);
            set => SetValue(SelectedApiAccessGrantDescriptionProperty, value);
        }

        public static readonly DependencyProperty SelectedApiAccessGrantDescriptionProperty = DependencyProperty.Register(nameof(SelectedApiAccessGrantDescription), typeof(Transport.ApiAccessGrantDescription), typeof(ApiAccessGrantsDialog));

        /// <summary>
        /// Guid.Empty from PresentCreate means the user cancelled, so nothing is sent to the
        /// manager.
        /// </summary>
        private async void CreateNew(object sender, RoutedEventArgs e)
        {
            var result = ApiAccessGrantDialog.PresentCreate(this);
            if (result.id != Guid.Empty)
                await ApiAccessGrantsManager.CreateApiAccessGrantAsync(result.id, result.name);
        }

        /// <summary>
        /// With no selection the handler does nothing; a null name from the editor means cancel.
        /// </summary>
        private async void ModifySelected(object sender, RoutedEventArgs e)
        {
            if (SelectedApiAccessGrantDescription != null)
            {
                var newName = ApiAccessGrantDialog.PresentModify(this, SelectedApiAccessGrantDescription);
                if (newName != null)
                    await ApiAccessGrantsManager.RenameApiAccessGrantAsync(SelectedApiAccessGrantDescription, newName);
            }
        }

        /// <summary>
        /// Deletes repeatedly until the selection becomes null, re-reading the property before each
        /// call, so it stops only once the selected description is cleared after a deletion.
        /// </summary>
        private async void DeleteSelected(object sender, RoutedEventArgs e)
        {
            while (SelectedApiAccessGrantDescription != null)
                await ApiAccessGrantsManager.DeleteApiAccessGrantAsync(SelectedApiAccessGrantDescription);
        }

        /// <summary>
        /// Each call creates a new manager over App.ClientProxy and blocks until the window closes.
        /// </summary>
        public static void Present(Window owner) => new ApiAccessGrantsDialog
        {
            Owner = owner,
            ApiAccessGrantsManager = Allevik.Client.ApiAccessGrantsManager.Create(App.ClientProxy)
        }.ShowDialog();

        /// <summary>
        /// Adds a help button once the window has loaded, linked to the manual topic on API keys.
        /// </summary>
        private void WindowLoaded(object sender, RoutedEventArgs e) => AddHelpButton(this, () => OpenManualTopic("managing-api-keys"));
    }
}
