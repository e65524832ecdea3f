/*
 * A modal dialog that edits the client proxy's period quick-view throttle, a day count where null
 * means off.
 */
using System.Windows;

namespace Allevik.Client.Windows
{
    public partial class DatabaseSettingsDialog : Window
    {
        public DatabaseSettingsDialog() =>
            InitializeComponent();

        void OK(object sender, RoutedEventArgs e) =>
            DialogResult = true;

        public static void Present(Window owner)
        {
            var dialog = new DatabaseSettingsDialog { Owner = owner };
            // The day count is read only when a throttle is set, because Value is unavailable on a
            // null nullable.
            dialog.periodQuickViewThrottle.IsChecked = App.ClientProxy.PeriodQuickViewThrottle.HasValue;
            if (dialog.periodQuickViewThrottle.IsChecked.GetValueOrDefault())
                dialog.periodQuickViewThrottleDays.Value = App.ClientProxy.PeriodQuickViewThrottle.Value;
            if (dialog.ShowDialog().GetValueOrDefault())
                App.ClientProxy.PeriodQuickViewThrottle = !dialog.periodQuickViewThrottle.IsChecked.GetValueOrDefault() || !dialog.periodQuickViewThrottleDays.Value.HasValue ? (int?)null : (int)dialog.periodQuickViewThrottleDays.Value.Value;
        }
    }
}
