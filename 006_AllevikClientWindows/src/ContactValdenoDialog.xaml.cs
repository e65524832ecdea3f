/*
 * A support-contact dialog that sends a bug report, change request or inquiry through the web API
 * client and prefills the sender's name and email from the configuration. OK builds one
 * CustomerCaseDetails, fills its comment according to the checked radio button, and calls the
 * matching support service. The two static Present methods open the dialog modally and copy the
 * name and email back into the configuration only after a successful send, since DialogResult is
 * set only then.
 */
using Photon.Web.Api.Client;
using System;
using System.Windows;
using System.Windows.Input;

namespace Allevik.Client.Windows
{
    public partial class ContactValdenoDialog : Window
    {
        public ContactValdenoDialog() =>
            InitializeComponent();

        void Window_ContentRendered(object sender, EventArgs e)
        {
            // Pulls the window up to at most 20 units from the top before the position check, so
            // the tall form starts near the top of the screen.
            if (Top > 20.0)
                Top = 20.0;
            App.SafeguardWindowPosition(this);
            var selected = userName;
            // When the bug fields are visible, the cursor goes to the reproduction steps, which is
            // the field PresentGracefulUnexpectedError leaves empty; otherwise it goes to the
            // name.
            if (bugStepsText.IsVisible)
                selected = bugStepsText;
            selected.Focus();
            Keyboard.Focus(selected);
            selected.SelectAll();
        }

        /// <summary>
        /// The window is disabled and a busy indicator is shown for the whole await, so the user
        /// cannot submit twice. The finally block re-enables it whether the send succeeded or
        /// threw.
        /// </summary>
        async void OK(object sender, RoutedEventArgs e)
        {
            IsEnabled = false;
            Cursor = Cursors.Wait;
            busyIndicator.IsBusy = true;
            try
            {
                var details = new CustomerCaseDetails { CustomerEmail = userEmail.Text, CustomerName = userName.Text, Platform = "Windows", Project = "Grindstone 4", Version = App.VersionLabel };
                if (bug.IsChecked.GetValueOrDefault())
                {
                    // The three bug fields are merged into one comment under uppercase headings
                    // separated by blank lines, since the case details carry a single comment
                    // string.
                    details.UserComment = $"WHAT THE USER BELIEVES IS WRONG:{Environment.NewLine}{bugActualText.Text}{Environment.NewLine}{Environment.NewLine}WHAT THE USER EXPECTED:{Environment.NewLine}{bugExpectedText.Text}{Environment.NewLine}{Environment.NewLine}STEPS TO REPRODUCE:{Environment.NewLine}{bugStepsText.Text}";
                    // Each branch creates and disposes its own API client around a single call.
                    using (var api = App.GetValdenoApi())
                        await api.GetService<Support>().BugAsync(details);
                    MessageDialog.Present(this, "We'll touch base with you when we've had a chance to check it out.", "Your Bug Report was Successfully Sent", MessageBoxImage.Information);
                }
                else if (feature.IsChecked.GetValueOrDefault())
                {
                    details.UserComment = featureText.Text;
                    using (var api = App.GetValdenoApi())
                        await api.GetService<Support>().FeatureAsync(details);
                    MessageDialog.Present(this, "No promises! But, either way, we'll let you know if we can accommodate you.", "Your Change Request was Successfully Sent", MessageBoxImage.Information);
                }
                else if (inquiry.IsChecked.GetValueOrDefault())
                {
                    details.UserComment = inquiryText.Text;
                    using (var api = App.GetValdenoApi())
                        await api.GetService<Support>().InquiryAsync(details);
                    MessageDialog.Present(this, "Expect to hear from us shortly. :)", "Your Inquiry was Successfully Sent", MessageBoxImage.Information);
                }
                else
                    throw new InvalidOperationException("Unknown submission type");
                // Set only after a successful send; any failure leaves DialogResult unset, so the
                // dialog stays open and the user can retry.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageDialog.Present(this, ex.Message, "Contacting Valdeno Failed", MessageBoxImage.Error);
            }
            finally
            {
                IsEnabled = true;
                Cursor = Cursors.Arrow;
                busyIndicator.IsBusy = false;
            }
        }

        public static void Present(Window owner)
        {
            var configuration = App.Configuration;
            var dialog = new ContactValdenoDialog { Owner = owner };
            dialog.userName.Text = configuration.ContactSupportName;
            dialog.userEmail.Text = configuration.ContactSupportEmail;
            // A cancelled or closed dialog returns false or null, so the stored name and email are
            // left unchanged.
            if (dialog.ShowDialog().GetValueOrDefault())
            {
                configuration.ContactSupportName = dialog.userName.Text;
                configuration.ContactSupportEmail = dialog.userEmail.Text;
            }
        }

        /// <summary>
        /// Opens the same dialog as a bug report with the actual and expected behaviour already
        /// written, leaving the user to add the reproduction steps.
        /// </summary>
        public static void PresentGracefulUnexpectedError(Window owner, string actualText, string expectedText)
        {
            var configuration = App.Configuration;
            var dialog = new ContactValdenoDialog { Owner = owner };
            dialog.userName.Text = configuration.ContactSupportName;
            dialog.userEmail.Text = configuration.ContactSupportEmail;
            dialog.bug.IsChecked = true;
            dialog.bugActualText.Text = actualText;
            dialog.bugExpectedText.Text = expectedText;
            if (dialog.ShowDialog().GetValueOrDefault())
            {
                configuration.ContactSupportName = dialog.userName.Text;
                configuration.ContactSupportEmail = dialog.userEmail.Text;
            }
        }
    }
}
