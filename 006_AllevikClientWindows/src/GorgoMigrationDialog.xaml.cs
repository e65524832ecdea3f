/*
 * Runs a one-way data migration from a modal dialog that collects a password. Present builds the
 * dialog with a converter made from the client proxy. The migrate handler asks for a final
 * confirmation and then runs the conversion. During the run it turns off the six away settings in
 * the shared App.Configuration and keeps the system awake, restoring both in a finally block.
 * Closing is refused while the converter has a non-null Status.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Allevik.Client.Legacy;

namespace Allevik.Client.Windows
{
    public partial class GorgoMigrationDialog: Window
    {
        #region Fields

        #region GorgoConverter

        /// <summary>
        /// Converter that performs the migration; Present sets it, and the migrate and closing
        /// handlers both read it.
        /// </summary>
        public static readonly DependencyProperty GorgoConverterProperty = DependencyProperty.Register(
          nameof(GorgoConverter),
          typeof(IGorgoConverter),
          typeof(GorgoMigrationDialog),
          new PropertyMetadata(default(IGorgoConverter))
        );
        #endregion
        #region PasswordLength

        /// <summary>
        /// Length of the entered password, bindable without exposing the text; it stays 0 until the
        /// box first changes.
        /// </summary>
        public static readonly DependencyProperty PasswordLengthProperty = DependencyProperty.Register(
          nameof(PasswordLength),
          typeof(int),
          typeof(GorgoMigrationDialog),
          new PropertyMetadata(0)
        );
        #endregion

        #endregion
        #region Properties

        #region GorgoConverter

        public IGorgoConverter GorgoConverter
        {
          get => (IGorgoConverter) GetValue(GorgoConverterProperty);
          set => SetValue(GorgoConverterProperty, value);
        }
        #endregion
        #region PasswordLength

        public int PasswordLength
        {
          get => (int) GetValue(PasswordLengthProperty);
          set => SetValue(PasswordLengthProperty, value);
        }
        #endregion

        #endregion
        #region Constructors

        public GorgoMigrationDialog()
        {
          InitializeComponent();
        }
        #endregion
        #region Methods

        private void PasswordChanged(object sender, RoutedEventArgs e)
        {
          PasswordLength = password.SecurePassword.Length;
        }

        private async void Migrate(object sender, RoutedEventArgs e)
        {
          // Continues unless the answer is Cancel, which is also the default result passed here.
          if (MessageDialog.Present(this, @"This process will DELETE ALL of your team's current Grindstone Sync data and replace it with data from Task Force. It may also take a significant amount of time, depending on how much data you have in Task Force.

While this process is executing, please do not:
- disconnect your PC from external power
- close your PC's display if it is a laptop or a tablet
- disconnect from your LAN or WiFi
- turn on Airplane mode

If your connection with Task Force or Grindstone Sync is interrupted or lost, you will need to complete the migration process from scratch.

Are you ABSOLUTELY SURE you want to start this process?", "Last Chance to Turn Back", MessageBoxImage.Exclamation, MessageBoxResult.Cancel, true) == MessageBoxResult.Cancel)
          {
            return;
          }

          // Saves the six away settings so the finally block restores exactly what the user had.
          var awayOnClose = App.Configuration.AwayOnClose;
          var awayOnDisconnect = App.Configuration.AwayOnDisconnect;
          var awayOnLock = App.Configuration.AwayOnLock;
          var awayOnQuit = App.Configuration.AwayOnQuit;
          var awayOnSleep = App.Configuration.AwayOnSleep;
          var awayOnSwitch = App.Configuration.AwayOnSwitch;

          // These stay off for the whole run and are switched back on whether the conversion
          // succeeds or fails.
          App.Configuration.AwayOnClose = false;
          App.Configuration.AwayOnDisconnect = false;
          App.Configuration.AwayOnLock = false;
          App.Configuration.AwayOnQuit = false;
          App.Configuration.AwayOnSleep = false;
          App.Configuration.AwayOnSwitch = false;

          // ES_CONTINUOUS with ES_SYSTEM_REQUIRED keeps the system from sleeping until the state
          // is set again; the returned previous state is kept for that reset.
          var previousExecutionState = NativeMethods.SetThreadExecutionState(NativeMethods.EXECUTION_STATE.ES_CONTINUOUS | NativeMethods.EXECUTION_STATE.ES_SYSTEM_REQUIRED);

          try
          {
            // Reads the password as plain text at the moment the run starts.
            await GorgoConverter.ConvertAsync(password.Password);

            // Adds a restart note when the client proxy is already shutting down; the finally
            // block quits in that case.
            MessageDialog.Present(this, "The migration process is complete" + (App.ClientProxy.IsShuttingDown ? ", and Grindstone must now restart" : string.Empty) + ".\r\n\r\nDon't forget you need to set people's passwords before they can pair with Grindstone Sync.", "Migration Complete", MessageBoxImage.Information);
          }
          catch (FunctionalException ex)
          {
            // Only FunctionalException is caught, and its message is the whole report shown.
            MessageDialog.Present(this, ex.Message, "Migration Process Failed", MessageBoxImage.Error);
          }
          finally
          {
            NativeMethods.SetThreadExecutionState(previousExecutionState);

            App.Configuration.AwayOnClose = awayOnClose;
            App.Configuration.AwayOnDisconnect = awayOnDisconnect;
            App.Configuration.AwayOnLock = awayOnLock;
            App.Configuration.AwayOnQuit = awayOnQuit;
            App.Configuration.AwayOnSleep = awayOnSleep;
            App.Configuration.AwayOnSwitch = awayOnSwitch;

            if (App.ClientProxy.IsShuttingDown)
            {
              // Quits only after the saved settings are back in place.
              App.Quit(true, true);
            }
          }

          // Reached when the conversion finished or failed with a FunctionalException, closing the
          // dialog with a true result.
          DialogResult = true;
        }

        public static void Present(Window owner)
        {
          var dialog = new GorgoMigrationDialog
          {
            GorgoConverter = Allevik.Client.Legacy.GorgoConverter.Create(App.ClientProxy),
            Owner = owner
          };

          dialog.ShowDialog();
        }

        private void WindowClosing(object sender, CancelEventArgs e)
        {
          // A null converter or null Status lets the window close; any other Status keeps it open.
          if (GorgoConverter?.Status != null)
          {
            e.Cancel = true;
          }
        }
        #endregion
        #region Types

        private static class NativeMethods
        {
          [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
          public static extern EXECUTION_STATE SetThreadExecutionState(EXECUTION_STATE esFlags);

          [FlagsAttribute]
          public enum EXECUTION_STATE : uint
          {
            ES_AWAYMODE_REQUIRED = 0x00000040,
            ES_CONTINUOUS = 0x80000000,
            ES_DISPLAY_REQUIRED = 0x00000002,
            ES_SYSTEM_REQUIRED = 0x00000001
          }
        }

        #endregion
    }
}
