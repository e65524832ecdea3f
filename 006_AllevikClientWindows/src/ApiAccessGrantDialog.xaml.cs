/*
 * Modal editor for an API access grant's ID and name, held in dependency properties so the XAML
 * can bind to them. Static helpers build it over an owner window, show it, and turn a cancel into
 * empty results.
 */
using System;
using System.Windows;

namespace Allevik.Client.Windows
{
    /// <summary>
    /// Interaction logic for ApiAccessGrantDialog.xaml
    /// </summary>
    public partial class ApiAccessGrantDialog : Window
    {
        public ApiAccessGrantDialog() => InitializeComponent();

        public Guid ApiAccessGrantId
        {
            get => (Guid)GetValue(ApiAccessGrantIdProperty);
            set => SetValue(ApiAccessGrantIdProperty, value);
        }

        /// <summary>
        /// Registered without metadata, so the value is Guid.Empty until a helper sets it.
        /// </summary>
        public static readonly DependencyProperty ApiAccessGrantIdProperty = DependencyProperty.Register(nameof(ApiAccessGrantId), typeof(Guid), typeof(ApiAccessGrantDialog));

        public string ApiAccessGrantName
        {
            get => (string)GetValue(ApiAccessGrantNameProperty);
            set => SetValue(ApiAccessGrantNameProperty, value);
        }

        public static readonly DependencyProperty ApiAccessGrantNameProperty = DependencyProperty.Register(nameof(ApiAccessGrantName), typeof(string), typeof(ApiAccessGrantDialog));

        /// <summary>
        /// Setting DialogResult closes the modal window and makes ShowDialog return true.
        /// </summary>
        private void OK(object sender, RoutedEventArgs e) => DialogResult = true;

        /// <summary>
        /// The ID is generated before showing, so the caller gets it together with the name; a
        /// cancel returns (Guid.Empty, null), which callers detect through the ID.
        /// </summary>
        public static (Guid id, string name) PresentCreate(Window owner)
        {
            var dialog = new ApiAccessGrantDialog
            {
                Owner = owner,
                ApiAccessGrantId = Guid.NewGuid()
            };
            if (dialog.ShowDialog() == true)
                return (dialog.ApiAccessGrantId, dialog.ApiAccessGrantName);
            else
                return (Guid.Empty, null);
        }

        /// <summary>
        /// Only the name comes back here; null signals a cancel.
        /// </summary>
        public static string PresentModify(Window owner, Transport.ApiAccessGrantDescription apiAccessGrantDescription)
        {
            var dialog = new ApiAccessGrantDialog
            {
                Owner = owner,
                ApiAccessGrantId = apiAccessGrantDescription.Id,
                ApiAccessGrantName = apiAccessGrantDescription.Name
            };
            if (dialog.ShowDialog() == true)
                return dialog.ApiAccessGrantName;
            else
                return null;
        }
    }
}
