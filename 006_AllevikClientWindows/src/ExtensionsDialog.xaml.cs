/*
 * Shows the extensions dialog after its context has loaded the installed extensions, and calls
 * App.Quit(true) when the dialog closes with a true result. Its buttons open an external page or
 * the Extensions folder under App.StoragePath, creating the folder first if it is missing.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Immutable;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Allevik.Client.Windows
{
    partial class ExtensionsDialog
    {
        public static async Task PresentAsync(Window owner)
        {
            var context = new ExtensionsDialogContext();
            await context.InitializeAsync();
            var wnd = new ExtensionsDialog { DataContext = context, Owner = owner };
            if (wnd.ShowDialog() == true)
                App.Quit(true);
        }

        public ExtensionsDialog()
        {
            InitializeComponent();
        }

        void OpenExtensionsDirectory(object sender, RoutedEventArgs e)
        {
            var directoryInfo = new DirectoryInfo(Path.Combine(App.StoragePath, "Extensions"));
            if (!directoryInfo.Exists)
                directoryInfo.Create();
            App.OpenDocument(directoryInfo.FullName);
        }

        void OpenExtensionsForum(object sender, RoutedEventArgs e) => App.OpenDocument("https://discuss.example/c/extension-gallery/8");

        /// <summary>
        /// Setting DialogResult to true closes the dialog, and ShowDialog then returns true to
        /// PresentAsync.
        /// </summary>
        void RestartGrindstoneClickHandler(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}
