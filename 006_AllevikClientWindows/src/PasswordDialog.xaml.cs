/*
 * Prompts for a password in a modal dialog and returns it either as a plain string or as a
 * SecureString. Both public entry points funnel into PresentPrivate, which returns object, and
 * each casts the result to the type its returnInsecure flag selects. A cancelled or closed dialog
 * yields null.
 */
using System.Security;
using System.Windows;
using System.Windows.Controls;

namespace Allevik.Client.Windows {
    public partial class PasswordDialog : Window {

        public PasswordDialog() {
            InitializeComponent();
        }

        public bool TryingAgain {
            get {
                return (bool)GetValue(TryingAgainProperty);
            }
            set {
                SetValue(TryingAgainProperty, value);
            }
        }

        /// <summary>
        /// Registered with a default of false, so the flag stays off unless a caller passes
        /// tryingAgain.
        /// </summary>
        public static readonly DependencyProperty TryingAgainProperty =
            DependencyProperty.Register("TryingAgain", typeof(bool), typeof(PasswordDialog), new PropertyMetadata(false));

        private void OK(object sender, RoutedEventArgs e) {
            DialogResult = true;
        }

        public static string PresentInsecure(Window owner = null, bool tryingAgain = false, string databaseType = null) {
            return (string)PresentPrivate(owner, tryingAgain, true, databaseType);
        }

        public static SecureString Present(Window owner = null, bool tryingAgain = false, string databaseType = null) {
            return (SecureString)PresentPrivate(owner, tryingAgain, false, databaseType);
        }

        /// <summary>
        /// Without an owner the dialog gets its own taskbar entry and centres on the screen; with
        /// one, it centres on the owner and copies the owner's Topmost flag.
        /// </summary>
        private static object PresentPrivate(Window owner, bool tryingAgain, bool returnInsecure, string databaseType) {
            var dialog = new PasswordDialog() {
                Owner = owner,
                ShowInTaskbar = owner == null,
                Topmost = owner != null && owner.Topmost,
                TryingAgain = tryingAgain,
                WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            };
            if (databaseType != null) {
                dialog.Title = "This " + databaseType + " Database is Encrypted";
            }
            // ShowDialog returns a nullable bool, so only an explicit true counts as accepted;
            // false or null falls through to returning null.
            if (dialog.ShowDialog() == true) {
                if (returnInsecure) {
                    return dialog.password.Password;
                }
                else {
                    return dialog.password.SecurePassword;
                }
            }
            else {
                return null;
            }
        }
    }
}
