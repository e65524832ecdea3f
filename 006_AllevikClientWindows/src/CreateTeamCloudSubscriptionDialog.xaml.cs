/*
 * Shows a modal form for a new team cloud subscription and returns the filled entry, or null when
 * the user does not continue. The two link handlers open web pages for managing subscriptions and
 * reading the terms of use.
 */
using System;
using System.Windows;

namespace Allevik.Client.Windows
{
    public partial class CreateTeamCloudSubscriptionDialog : Window
    {
        public static TeamCloudSubscriptionEntry Present(Window owner, bool arePreexistingSubscriptions, TeamCloudSubscriptionEntry previousEntry = null)
        {
            // Passing back an earlier entry keeps what the user typed when the form has to be
            // shown again; a new entry starts with the machine name as the device name.
            var dataContext = previousEntry ?? new TeamCloudSubscriptionEntry {
                DeviceName = Environment.MachineName
            };
            var dialog = new CreateTeamCloudSubscriptionDialog { Owner = owner, DataContext = dataContext };
            dialog.manageSubscriptions.Visibility = arePreexistingSubscriptions ? Visibility.Visible : Visibility.Collapsed;
            if (!arePreexistingSubscriptions)
            {
                // Collapsing the button alone would leave its spacing row behind, so the row
                // height is also set to zero.
                dialog.manageSubscriptionsMargin.Height = new GridLength(0);
            }
            if (dialog.ShowDialog().GetValueOrDefault())
            {
                // PasswordBox.Password cannot be data-bound in WPF, so both passwords are copied
                // into the entry by hand, and only when the user continued.
                dataContext.ConfirmPersonalPassword = dialog.personalConfirmPassword.Password;
                dataContext.PersonalPassword = dialog.personalPassword.Password;
                return dataContext;
            }
            return null;
        }

        public CreateTeamCloudSubscriptionDialog() =>
            InitializeComponent();

        void ContinueClickHandler(object sender, RoutedEventArgs e) =>
            DialogResult = true;

        void ManageSubscriptionsClickHandler(object sender, RoutedEventArgs e) =>
            App.OpenDocument("https://www.vendor.example/account/grindstoneSyncCloud");

        void TermsOfUseLinkClickHandler(object sender, RoutedEventArgs e) =>
            App.OpenDocument("https://www.vendor.example/legal/grindstoneSyncTermsOfUse");
    }
}
