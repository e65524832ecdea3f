using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace Allevik.Client.Windows
{
    /// <summary>
    /// Start-up check of a copy installed from the app store. The store's licence service is not
    /// served here and answers unpaid, so a store copy does not start; a copy installed otherwise
    /// passes.
    /// </summary>
    internal static class StoreChecks
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern int GetCurrentPackageFullName(ref int packageFullNameLength, StringBuilder packageFullName);

        /// <summary>
        /// Returns whether start-up may go on; if not, says why and shuts down.
        /// </summary>
        public static bool Run()
        {
            var length = 0;
            // APPMODEL_ERROR_NO_PACKAGE: the process does not run from a store package.
            if (GetCurrentPackageFullName(ref length, null) == 15700)
                return true;
            MessageBox.Show("The app store reports no paid licence for this copy.", "Licence Required", MessageBoxButton.OK, MessageBoxImage.Hand);
            Application.Current.Shutdown();
            return false;
        }
    }
}
