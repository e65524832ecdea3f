/*
 * About window code-behind: OK closes it, and clicking the website element opens the product
 * website outside the app.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace Allevik.Client.Windows
{
    /// <summary>
    /// Interaction logic for AboutDialog.xaml
    /// </summary>
    public partial class AboutDialog : Window
    {
        public AboutDialog() => InitializeComponent();

        private void OK_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Shell execution is what lets a URL be handed to the default browser.
        /// </summary>
        private void WebSite_Click(object sender, MouseButtonEventArgs e) => Process.Start(new ProcessStartInfo
        {
            FileName = "http://www.vendor.example",
            UseShellExecute = true,
            Verb = "open"
        });
    }
}
