/*
 * Completes start-up and owns the database life cycle. InitializeAsync loads the configuration,
 * starts update checks and the idle probe, waits for the hardware signature, and repeats the
 * licence dialog until a licence is valid; it then mounts the interface. InitializeInterfaceAsync
 * opens the most recent or a chosen database on the dispatcher and wires it into the backup
 * manager, graph dialogs and extensions, and DismountDatabaseAsync undoes those steps. Overwrite
 * and rewrite both run between a dismount and a new mount. Quit records how to exit, OnExit
 * dismounts, saves and may relaunch, and system events set the user away or move windows.
 */
using Allevik.Platform;
using Allevik.Transport;
using Microsoft.Shell;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nito.AsyncEx;
using Photon.Web.Api.Client;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Linq;

namespace Allevik.Client.Windows
{
    /// <summary>
    /// The rest of start-up (configuration, licence gate, interface), mounting and dismounting a
    /// database, quitting, toasts and the helpers the windows call.
    /// </summary>
    public partial class App
    {
        private static readonly Guid AppId = new Guid("5535f69c-9725-4840-bc61-2bb93fe4d31d");
        public static readonly Guid? DeviceLicenseTypeId = new Guid("31031466-e1fe-4bb2-ae9b-d4f1e0f4e9f4");
        // The public half of a key pair whose private half was never kept, so no product key passes.
        private static readonly byte[] DeviceLicenseTypePublicKey = Convert.FromBase64String("BgIAAACkAABSU0ExAAfCOVOIFUJD5HwK7g2up1GiAM4RPoRnCpLp9POXy2g2XJslPkxNLafvT4mn0VIpk9nLUU81ndSrfQT+6ZGAcWuaoaOdXGvEH3O9Ga/IW7SiOdFDhL3vvBWpgwv+BN2kU/kFy8aTYhvoHVRVdMP5xAc+N8ukpREr7zl3T59s29Sf9tYtGZIB4/PJJFKgDCje5+Ftzzn24YCyMOK341u2H88CLKmJdJ8NqMoipw1+K9qvabqBQpm/ntXCMoOz1OGZn5/0Fb7l2miLj93BJRbGtG1Xu4W9zY5EuuU+mVJ+Q7CxFexI2v8/sE/bbza9qxPdnx2q+0xLlOW400gNRqPe77NKb4Ydc6Rx");
        private static readonly object ValdenoHardwareSignatureGenerationLock = new object();
        internal static readonly Uri valdenoApiUri = new Uri("https://api.vendor.example/");
        // Answers e.g. {"version": "4.3.1500.0", "installer": "https://updates.vendor.example/windows/setup.exe"}.
        private static readonly Uri updateFeedUri = new Uri("https://updates.vendor.example/windows/latest.json");
        /// <summary>
        /// An AsyncLock from Nito.AsyncEx can be held across awaits, which a C# lock statement
        /// cannot.
        /// </summary>
        private static readonly AsyncLock offerManualResyncAccess = new AsyncLock();
        /// <summary>
        /// Holds the open toasts in the order they were shown. ShowToastAsync uses the count to
        /// stack each new toast, and each toast removes itself when closed. All the helpers that
        /// touch the list go through Current.Dispatcher.
        /// </summary>
        private static readonly List<Window> toasts = new List<Window>();
        private static DateTime lastManualResyncOffered;
        /// <summary>
        /// When true, OnExit calls SingleInstance&lt;App&gt;.Cleanup.
        /// </summary>
        private static bool CleanUpSingleInstance { get; set; }

        /// <summary>
        /// The default team server, used when the configuration names none.
        /// </summary>
        public static string TeamCloudUrl => "https://sync.vendor.example/";

        /// <summary>
        /// The NuGet feed (v2) the packages that extensions reference are installed from.
        /// </summary>
        public static string NuGetFeedUrl => "https://packages.vendor.example/api/v2/";

        /// <summary>
        /// TeamTransportType.Auto, the only setting, gives no type: the team agent chooses.
        /// </summary>
        public static Type TeamTransportType => null;

        /// <summary>
        /// Builds with revision 0 are releases; the others report resynchronizations.
        /// </summary>
        private static bool IsStableRelease => Version.Revision == 0;

        /// <summary>
        /// Mirrors the Win32 LASTINPUTINFO structure: a size field and the tick count of the last
        /// input, both 32-bit, for a total of 8 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO { public uint Size; public uint Time; }

        /// <summary>
        /// This Win32 call fills info.Time with the tick count of the session's last keyboard or
        /// mouse input.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

        /// <summary>
        /// Runs after OnStartup's set-up, with the splash showing.
        /// </summary>
        private static async Task InitializeAsync(SplashWindow splash)
        {
            // The configuration is stored in the parent of the exception log directory.
            StoragePath = ExceptionLogsDirectory.Parent.FullName;
            ConfigurationPath = Path.Combine(StoragePath, "Configuration.json");
            // If either the configuration file or its .temp companion exists, this is not a first
            // run.
            FirstRun = !File.Exists(ConfigurationPath) && !File.Exists(ConfigurationPath + ".temp");
            // A configuration that fails to load is reported, except on a first run where no file
            // is expected. Either way, start-up continues with defaults.
            try { Configuration = Configuration.LoadFrom(ConfigurationPath); }
            catch (FunctionalException ex) { if (!FirstRun) DisplayFunctionalException(splash, ex); }
            // Each ??= fills in a part the file lacked, so later code can use these collections
            // without null checks.
            Configuration ??= new Configuration();
            Configuration.DatabaseMru ??= new List<string>();
            Configuration.ExtensionsStorage ??= new Dictionary<Guid, ConcurrentDictionary<string, string>>();
            Configuration.ProLicenses ??= new List<ProLicense>();
            // Updates are checked now, then whenever a day has passed since the last check.
            _ = Task.Run(CheckForUpdatesAsync);
            // The timer fires every hour, the first time one hour after start. It checks only once
            // LastUpdateCheck is more than a day old: with a last check at 09:00 yesterday, the
            // tick at 10:00 today runs a check.
            UpdateCheckTimer = new Timer(async state =>
            {
                if (!(Configuration.LastUpdateCheck + TimeSpan.FromDays(1) >= DateTime.UtcNow))
                    await CheckForUpdatesAsync();
            }, null, TimeSpan.FromHours(1), TimeSpan.FromHours(1));
            GetUserIdleTime = () =>
            {
                // Size must be set to the structure's size, 8, before the call.
                var info = new LASTINPUTINFO { Size = 8 };
                GetLastInputInfo(ref info);
                // Both counters are 32-bit millisecond counts that wrap about every 49.7 days.
                // Casting TickCount to uint and subtracting unchecked keeps the difference right
                // across a wrap: a current tick of 5 and a last input at uint.MaxValue - 4 give
                // 10.
                return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.Time));
            };
            // The licence check needs the hardware signature, which a background task generates.
            while (ValdenoHardwareSignature == null)
                await Task.Delay(100);
            // A rejected dialog quits, and the return stops the rest of start-up. An accepted
            // dialog leads to a new check of IsDeviceLicenseValid, so the dialog repeats until the
            // licence is valid or the user cancels.
            while (!IsDeviceLicenseValid)
                if (new DeviceLicenseDialog().ShowDialog() != true)
                {
                    Quit(false);
                    return;
                }
            // Extensions load before any database is mounted, because mounting calls
            // ExtensionLoader.SetDatabaseStorage.
            await ExtensionLoader.LoadAsync();
            // The factory reads DatabasePassword each time it runs, not now, so backups use the
            // password of the database mounted at that moment. ExpandEnvironmentVariables lets the
            // directory setting contain %VARIABLE% parts.
            BackupManager = new BackupManager(path => new FileAccessor(path, DatabasePassword))
            {
                BackupDirectory = new DirectoryInfo(Environment.ExpandEnvironmentVariables(Configuration.BackupDirectory)),
                BackupFrequency = Configuration.BackupFrequency,
                BackupsRetainedPerDatabase = Configuration.BackupsRetainedPerDatabase
            };
            await InitializeInterfaceAsync(false);
            // The splash closes only after the interface has been mounted.
            splash.Close();
        }

        /// <summary>
        /// Opens the last database (unless told not to) or the one the user selects, mounts it and
        /// opens the main window. Quits when the user selects none.
        /// </summary>
        private static Task InitializeInterfaceAsync(bool withoutDatabase) => Current.Dispatcher.InvokeAsync(async () =>
        {
            // InvokeAsync with an async lambda yields a task of a task. The Unwrap at the end
            // makes callers wait for the whole body, not just up to its first await.
            ConnectionParameters connection = null;
            // The most recent database is tried first with the saved password. If that gives null,
            // or withoutDatabase is set, the selection dialog asks, and it is told whether this is
            // a first run.
            if (!withoutDatabase && Configuration.DatabaseMru.FirstOrDefault() is string path)
                connection = await LoadDatabaseAsync(path, PersistedDatabasePassword);
            connection ??= await SelectDatabaseDialog.Present(FirstRun);
            if (connection == null)
            {
                Quit(false);
                return;
            }
            // The connection's parts become the current database for the whole app.
            // PersistedDatabasePassword is set too, so the next mount of the most recent database
            // can pass it to LoadDatabaseAsync.
            ClientProxy = connection.ClientProxy;
            DatabaseFileAccessor = connection.FileAccessor;
            DatabasePassword = PersistedDatabasePassword = connection.DatabasePassword;
            DatabasePath = connection.LocalDatabasePath;
            // The backup manager, graph dialogs and extension storage all receive the new proxy
            // before the mounted event is raised. The configuration is saved before the main
            // window opens.
            await BackupManager.OpenedAsync(DatabasePath, ClientProxy);
            GraphDialog.RegisterClientProxy();
            LightGraphDialog.RegisterClientProxy();
            ExtensionLoader.SetDatabaseStorage(ClientProxy);
            ExtensionGlobalsApp.Instance.RaiseDatabaseMounted();
            Configuration.SaveTo(ConfigurationPath);
            await OpenMainWindow(Configuration.ShowWhenLaunched);
            // Background saves start only after the main window is open, and the first tick comes
            // one interval later. A failed save is logged so that the exception does not escape
            // the async timer callback.
            BackgroundSaveTimer = new Timer(async state =>
            {
                try { await SaveDatabaseAsync(true); }
                catch (Exception ex) { LogException(ex); }
            }, null, Configuration.BackgroundSaveInterval, Configuration.BackgroundSaveInterval);
            // Launching a pending update failed at start.
            if (UpdateFailedMessage != null)
            {
                // The message is cleared before it is shown, so it appears only once even if the
                // interface is mounted again.
                var message = UpdateFailedMessage;
                UpdateFailedMessage = null;
                MessageDialog.Present(Current.GetVisibleWindow(), $"I could not start the update: {message}", "Update Failed", MessageBoxImage.Error);
            }
        }).Task.Unwrap();

        /// <summary>
        /// The file extension picks the format: .gsxdb in any letter case saves as XML, and
        /// anything else as JSON.
        /// </summary>
        private static Task SaveDatabaseAsync(bool backgroundSave) => DatabasePath.EndsWith(".gsxdb", StringComparison.OrdinalIgnoreCase)
            ? FlatFile.SaveAsXmlAsync(DatabaseFileAccessor, ClientProxy, backgroundSave)
            : FlatFile.SaveAsJsonAsync(DatabaseFileAccessor, ClientProxy, backgroundSave);

        /// <summary>
        /// Saves and closes the mounted database; with setUserIdle the user is first set away.
        /// </summary>
        private static async Task DismountDatabaseAsync(bool setUserIdle)
        {
            // The proxy is copied to a local so every step below uses the same one while
            // ClientProxy is cleared at the end. A null proxy means nothing is mounted, which
            // makes a repeated dismount do nothing.
            var clientProxy = ClientProxy;
            if (clientProxy == null)
                return;
            // Extensions are told first, while the database is still mounted.
            ExtensionGlobalsApp.Instance.RaiseDatabaseDismounting();
            // This stops further timed saves before the final save below.
            BackgroundSaveTimer?.Dispose();
            BackgroundSaveTimer = null;
            // The user is set idle before the final save, while the proxy is still connected.
            if (setUserIdle)
                await clientProxy.SetUserIdleAsync();
            await SaveDatabaseAsync(false);
            GraphDialog.UnregisterClientProxy();
            LightGraphDialog.UnregisterClientProxy();
            // DisconnectAsync returns a task of a task, so the double await waits for the inner
            // task as well. Disconnection has finished before the file accessor is disposed.
            await await clientProxy.DisconnectAsync();
            BackupManager.Closed();
            DatabaseFileAccessor.Dispose();
            ClientProxy = null;
            DatabaseFileAccessor = null;
        }

        public static async Task OverwriteCurrentDatabaseAsync(FileInfo backup)
        {
            // The path is read before dismounting. The backup is then copied over that file, and a
            // full mount runs as it does at start.
            var path = DatabasePath;
            await DismountDatabaseAsync(false);
            // Windows are closed before the file is replaced.
            CloseAllWindows();
            backup.CopyTo(path, true);
            await InitializeInterfaceAsync(false);
        }

        /// <summary>
        /// Dismounts the database while rewrite changes its file, then mounts it again, also when
        /// rewrite fails.
        /// </summary>
        public static async Task RewriteCurrentDatabaseAsync(Func<Task> rewrite)
        {
            await DismountDatabaseAsync(false);
            CloseAllWindows();
            // If rewrite throws, the finally block still mounts, and the exception reaches the
            // caller after the mount.
            try { await rewrite(); }
            finally { await InitializeInterfaceAsync(false); }
        }

        /// <summary>
        /// Makes a team database local: its user mode becomes single and its team agent parameters
        /// go, so the next load opens it without the team.
        /// </summary>
        private static async Task ConvertToLocalDatabaseAsync((string Path, SecureString Password) database)
        {
            // The whole file is read through the accessor with the given password, and the edited
            // text is written back through the same accessor.
            using (var fileAccessor = new FileAccessor(database.Path, database.Password))
            {
                string content;
                using (var reader = new StreamReader(await fileAccessor.GetReadStreamAsync()))
                    content = await reader.ReadToEndAsync();
                if (database.Path.EndsWith(".gsxdb", StringComparison.OrdinalIgnoreCase))
                {
                    var document = XDocument.Parse(content);
                    // In the XML form, the root attribute "u" holds the user mode, and the team
                    // agent parameters sit in a child element in the team agent namespace; Remove
                    // is skipped when that element is absent. SetAttributeValue writes the enum's
                    // name, the same text the JSON branch writes.
                    document.Root.SetAttributeValue("u", UserMode.Single);
                    document.Root.Element(XName.Get("teamAgentParameters", TeamAgentTransactorParameters.XmlNamespaceUri))?.Remove();
                    content = document.ToString(SaveOptions.DisableFormatting);
                }
                else
                {
                    var json = JObject.Parse(content);
                    // In the JSON form the same data lives under "u" and "ta", with the mode
                    // stored by name, e.g. "Single".
                    json["u"] = nameof(UserMode.Single);
                    json.Remove("ta");
                    // Formatting.None writes compact JSON, as DisableFormatting does for XML.
                    content = json.ToString(Formatting.None);
                }
                using (var writer = new StreamWriter(await fileAccessor.GetWriteStreamAsync()))
                    await writer.WriteAsync(content);
            }
        }

        /// <summary>
        /// Yes means restore the backup and try again; any other answer returns false. The backup's
        /// creation time is shown in the "g" general short date and time format.
        /// </summary>
        private static bool PromptForBackup(FileInfo database, FileInfo backup) =>
            MessageDialog.Present(Current.GetVisibleWindow(), $"I could not open {database.Name}. Would you like me to restore the backup made {backup.CreationTime:g} and try again?", "Restore a Backup?", MessageBoxImage.Question) == MessageBoxResult.Yes;

        /// <summary>
        /// Bundles the configuration's timing and away settings, the idle-time probe built in
        /// InitializeAsync and the team transport type with the app's SynchronizationContext.
        /// </summary>
        public static ClientProxyConfiguration CreateClientProxyConfiguration() => new ClientProxyConfiguration(SynchronizationContext)
        {
            AutomaticallyMergeTimingChanges = Configuration.AutomaticallyMergeTimingChanges,
            AwayOnIdleDuration = Configuration.AwayOnIdleDuration,
            BreakTimeThreshold = Configuration.BreakTimeThreshold,
            GetUserIdleTime = GetUserIdleTime,
            MinimumTimedPeriodDuration = Configuration.MinimumTimedPeriodDuration,
            ResolveAwayWhenLeftNotTiming = Configuration.ResolveAwayWhenLeftNotTiming,
            TeamAgentTransactorTransportType = TeamTransportType,
            TimingDisplayRounding = Configuration.TimingDisplayRounding,
            WorkaholicDeterrentDomain = Configuration.WorkaholicDeterrentDomain,
            WorkaholicDeterrentThreshold = Configuration.WorkaholicDeterrentThreshold
        };

        /// <summary>
        /// Connects the transactors the loaded extensions add, between the given transactor and the proxy.
        /// </summary>
        private static Task<Transactor> ConnectExtensionTransactorsAsync(Transactor transactor, string databasePath, Dictionary<string, string> databaseSettings) =>
            ExtensionLoader.ConnectTransactorsAsync(transactor, databasePath, databaseSettings);

        /// <summary>
        /// Files a support case that carries the version label, whether the team session was active
        /// and the exception's details.
        /// </summary>
        private static Task ReportResyncAsync(TeamAgentTransactor teamAgentTransactor, Exception ex)
        {
            using (var api = GetValdenoApi())
                return api.GetService<Support>().BugAsync(new CustomerCaseDetails { Platform = "Windows", Version = VersionLabel, UserComment = $"Resynchronization required (session active: {teamAgentTransactor.IsSessionActive}){Environment.NewLine}{ex.GetDetails()}" });
        }

        public static Task OpenMainWindow(bool activate) => Current.Dispatcher.SmartInvoke(() =>
        {
            // An open MainWindow is reused if there is one, so a later call only shows it again.
            var mainWindow = Current.Windows.OfType<MainWindow>().FirstOrDefault() ?? new MainWindow();
            mainWindow.Show();
            if (activate)
            {
                // Activate alone does not restore a minimized window, so its state is set to
                // Normal first.
                if (mainWindow.WindowState == WindowState.Minimized)
                    mainWindow.WindowState = WindowState.Normal;
                mainWindow.Activate();
            }
        });

        private static void CloseAllWindows() => Current.Dispatcher.BlockingInvoke(() =>
        {
            // ToList takes a snapshot, because closing a window removes it from Current.Windows
            // while the loop runs.
            foreach (var window in Current.Windows.Cast<Window>().ToList())
                window.Close();
        });

        /// <summary>
        /// Set once a quit has begun, so the windows it closes do not quit again.
        /// </summary>
        public static bool Quitting { get; private set; }

        public static void Quit(bool restart, bool overrideSetUserIdle = false)
        {
            // Quitting and the two OnExit flags are set before shutdown is requested, so OnExit
            // and any handlers that run during shutdown see them.
            Quitting = true;
            OnExitRestart = restart;
            OnExitOverrideSetUserIdle = overrideSetUserIdle;
            Current.Dispatcher.SmartInvoke(() => Current.Shutdown());
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // The user is set away during the dismount only when AwayOnQuit is on and the quit did
            // not override it. Errors from dismounting or from saving the configuration are logged
            // so the rest of the exit still runs.
            try
            {
                // Run off the dispatcher, which this wait blocks.
                Task.Run(() => DismountDatabaseAsync(Configuration?.AwayOnQuit == true && !OnExitOverrideSetUserIdle)).GetAwaiter().GetResult();
                Configuration?.SaveTo(ConfigurationPath);
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
            BackupManager?.Dispose();
            // Cleanup and disposal happen before the relaunch below. Process.Start then runs the
            // same executable again.
            if (CleanUpSingleInstance)
                SingleInstance<App>.Cleanup();
            if (OnExitRestart)
                Process.Start(Environment.ProcessPath);
            base.OnExit(e);
        }

        /// <summary>
        /// Another start passed its command line here: this instance comes forward instead.
        /// </summary>
        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            // Without a mounted database nothing is brought forward, and true is returned either
            // way.
            if (ClientProxy != null)
                _ = OpenMainWindow(true);
            return true;
        }

        /// <summary>
        /// The change is raised again as a change of this App's WindowsTheme property, so bindings
        /// on it refresh.
        /// </summary>
        private void WindowsTheme_PropertyChanged(object sender, PropertyChangedEventArgs e) => OnPropertyChanged(nameof(WindowsTheme));

        /// <summary>
        /// Menus drop to the right of their header even when Windows is set for right-handed
        /// tablet use.
        /// </summary>
        private static void EnsureMenuDropAlignment()
        {
            // When Windows reports right-hand drop alignment, this static field is set to false;
            // SetValue with a null target writes a static field. If the field was not found,
            // nothing changes.
            if (SystemParameters.MenuDropAlignment && MenuDropAlignmentField != null)
                MenuDropAlignmentField.SetValue(null, false);
        }

        /// <summary>
        /// The current culture with the long time pattern as its short one.
        /// </summary>
        private void ResetShortDateLongTimeFormattingCulture()
        {
            // ClearCachedData makes CurrentCulture pick up the new regional settings. The clone is
            // edited because the current culture cannot be changed. Example: a culture with short
            // time HH:mm and long time HH:mm:ss then formats "g" with seconds.
            CultureInfo.CurrentCulture.ClearCachedData();
            var culture = (CultureInfo)CultureInfo.CurrentCulture.Clone();
            culture.DateTimeFormat.ShortTimePattern = culture.DateTimeFormat.LongTimePattern;
            _ShortDateLongTimeFormattingCulture = culture;
        }

        private static void SetAwayIf(bool awaySetting)
        {
            // The pattern test also skips the call when no database is mounted. The task is not
            // awaited, so the event handler returns at once.
            if (awaySetting && ClientProxy is IClientProxy clientProxy)
                _ = clientProxy.SetUserIdleAsync();
        }

        private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            // After a display change, each window is pulled back inside the new screen bounds.
            foreach (Window window in Windows)
                SafeguardWindowPosition(window);
        }

        private void SystemEvents_PowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            if (e.Mode == Microsoft.Win32.PowerModes.Suspend)
                SetAwayIf(Configuration?.AwayOnSleep == true);
        }

        /// <summary>
        /// Ending the Windows session quits without a restart, and OnExit then dismounts and saves.
        /// </summary>
        private void SystemEvents_SessionEnding(object sender, Microsoft.Win32.SessionEndingEventArgs e) => Quit(false);

        private void SystemEvents_SessionSwitch(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
        {
            switch (e.Reason)
            {
                // Each switch reason has its own setting. Other reasons, such as unlock, do
                // nothing.
                case Microsoft.Win32.SessionSwitchReason.SessionLock: SetAwayIf(Configuration?.AwayOnLock == true); break;
                case Microsoft.Win32.SessionSwitchReason.ConsoleDisconnect: SetAwayIf(Configuration?.AwayOnSwitch == true); break;
                case Microsoft.Win32.SessionSwitchReason.RemoteDisconnect: SetAwayIf(Configuration?.AwayOnDisconnect == true); break;
            }
        }

        /// <summary>
        /// Only records that the system clock changed; the handler does no other work.
        /// </summary>
        private void SystemEvents_TimeChanged(object sender, EventArgs e) => TimeChanged = true;

        private void SystemEvents_UserPreferenceChanged(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
        {
            // Only locale changes rebuild the culture.
            if (e.Category == Microsoft.Win32.UserPreferenceCategory.Locale)
                ResetShortDateLongTimeFormattingCulture();
        }

        /// <summary>
        /// Asks the update feed for the latest version. A newer one is downloaded to TempPackagePath
        /// and the updater shipped beside the program is put at TempUpdaterPath, so the next start
        /// hands over to it. Interactive, the outcome is shown and a restart offered.
        /// </summary>
        public static async Task CheckForUpdatesNow(bool interactive)
        {
            // The check time is stored before the request, so a failed check also waits a day
            // before the timer tries again.
            if (Configuration != null)
                Configuration.LastUpdateCheck = DateTime.UtcNow;
            try
            {
                Version latestVersion;
                using (var httpClient = new HttpClient())
                {
                    var latest = JObject.Parse(await httpClient.GetStringAsync(updateFeedUri));
                    // The feed must be a JSON object whose "version" string parses as a Version. A
                    // missing or bad value throws and ends in the catch.
                    latestVersion = Version.Parse((string)latest["version"]);
                    if (latestVersion <= Version)
                    {
                        if (interactive)
                            MessageDialog.Present(Current.GetVisibleWindow(), $"You have the latest version, {VersionLabel}.", "Check for Updates", MessageBoxImage.Information);
                        return;
                    }
                    // The package first: a start finding the updater without it only deletes the updater.
                    using (var installer = await httpClient.GetStreamAsync((string)latest["installer"]))
                    using (var package = File.Create(TempPackagePath))
                        await installer.CopyToAsync(package);
                }
                // The updater is copied from the program's own folder under the same file name,
                // overwriting any earlier copy.
                File.Copy(Path.Combine(ExecutablePath, Path.GetFileName(TempUpdaterPath)), TempUpdaterPath, true);
                // A non-interactive check leaves the download for the next start without asking.
                if (interactive && MessageDialog.Present(Current.GetVisibleWindow(), $"Version {latestVersion} will be installed when I restart. Would you like to restart now?", "Update Downloaded", MessageBoxImage.Question) == MessageBoxResult.Yes)
                    Quit(true);
            }
            catch (Exception ex)
            {
                LogException(ex);
                if (interactive)
                    MessageDialog.Present(Current.GetVisibleWindow(), ex.Message, "Check for Updates Failed", MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// This silent form is what the start-up task and the hourly timer use, so errors are only
        /// logged.
        /// </summary>
        private static Task CheckForUpdatesAsync() => CheckForUpdatesNow(false);

        /// <summary>
        /// The active window of the app becomes the owner, or none if no window is active.
        /// </summary>
        public static void ContactValdeno(string details) =>
            ContactValdenoDialog.PresentGracefulUnexpectedError(Current.Windows.Cast<Window>().FirstOrDefault(window => window.IsActive), details, null);

        /// <summary>
        /// UseShellExecute lets Windows open files with their associated program and web addresses
        /// in the default browser.
        /// </summary>
        public static void OpenDocument(string path) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });

        public static void OpenManualTopic(string topic) => OpenDocument("https://www.vendor.example/manual/" + topic);

        /// <summary>
        /// F1 (the Help command) runs the help action.
        /// </summary>
        public static void AddHelpButton(Window window, Action help) =>
            window.CommandBindings.Add(new CommandBinding(ApplicationCommands.Help, (sender, e) => help()));

        /// <summary>
        /// Opens the clicked element's context menu below it.
        /// </summary>
        public static void DropDownButtonClick(object sender, RoutedEventArgs e)
        {
            // Does nothing if the sender is not a FrameworkElement or has no context menu.
            if (sender is FrameworkElement element && element.ContextMenu is ContextMenu menu)
            {
                menu.PlacementTarget = element;
                menu.Placement = PlacementMode.Bottom;
                menu.IsOpen = true;
            }
        }

        /// <summary>
        /// Lets the dispatcher run the work queued above background priority, e.g. layout.
        /// </summary>
        public static void DoEvents() => Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));

        /// <summary>
        /// Renders the visual at its device pixel size, with an optional background painted
        /// underneath. Example: 100 by 50 at 150% scaling gives a 150 by 75 pixel bitmap.
        /// </summary>
        public static BitmapSource GetRenderedVisual(Visual visual, Brush background = null)
        {
            var bounds = VisualTreeHelper.GetDescendantBounds(visual);
            var dpi = VisualTreeHelper.GetDpi(visual);
            var drawing = new DrawingVisual();
            using (var context = drawing.RenderOpen())
            {
                if (background != null)
                    context.DrawRectangle(background, null, new Rect(bounds.Size));
                // The VisualBrush paints the visual into a rectangle of its own size, starting at
                // the origin of the new drawing.
                context.DrawRectangle(new VisualBrush(visual), null, new Rect(bounds.Size));
            }
            // Math.Ceiling rounds up so that fractional sizes are not cut off.
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(bounds.Width * dpi.DpiScaleX), (int)Math.Ceiling(bounds.Height * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            bitmap.Render(drawing);
            return bitmap;
        }

        /// <summary>
        /// Every character the file system forbids in names is dropped, e.g. "a/b:c" becomes "abc".
        /// </summary>
        public static string RemoveReservedFileSystemChars(string name) => string.Concat(name.Where(c => !Path.GetInvalidFileNameChars().Contains(c)));

        /// <summary>
        /// CreateDirectory does nothing if the directory already exists.
        /// </summary>
        public static void EnsureDirectoryExists(string path) => Directory.CreateDirectory(path);

        /// <summary>
        /// Moves the window back inside the screens if it lies partly outside them.
        /// </summary>
        public static void SafeguardWindowPosition(Window window)
        {
            // Left is clamped between the virtual screen's left edge and the last position where
            // the whole width fits. With a virtual screen from 0 to 1920 wide, a 400-wide window
            // at Left 1700 moves to 1520. A window wider than the screen ends at the left edge,
            // because Max is applied last.
            window.Left = Math.Max(SystemParameters.VirtualScreenLeft, Math.Min(window.Left, SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - window.ActualWidth));
            window.Top = Math.Max(SystemParameters.VirtualScreenTop, Math.Min(window.Top, SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - window.ActualHeight));
        }

        /// <summary>
        /// Shows a small window at the bottom right of the screen for duration ms (5000 if null, until
        /// clicked if 0). Clicking it closes it and runs onClick.
        /// </summary>
        public static Task ShowToastAsync(string title, object content, Type iconControlType = null, int? duration = null, bool playSound = false, Action onClick = null) => Current.Dispatcher.SmartInvoke(() =>
        {
            var panel = new DockPanel { Margin = new Thickness(8) };
            if (iconControlType != null)
            {
                var icon = (FrameworkElement)Activator.CreateInstance(iconControlType);
                icon.Width = icon.Height = 32;
                panel.Children.Add(icon);
            }
            // String content is shown in a wrapping TextBlock; any other content is shown as
            // given.
            panel.Children.Add(new ContentControl { Margin = new Thickness(8, 0, 0, 0), Content = content is string text ? new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap } : content });
            // ShowActivated false keeps the keyboard focus where it was.
            var toast = new Window { Title = title, Content = panel, Width = 320, SizeToContent = SizeToContent.Height, WindowStyle = WindowStyle.ToolWindow, ResizeMode = ResizeMode.NoResize, Topmost = true, ShowActivated = false, ShowInTaskbar = false };
            // A click closes the toast first and then runs onClick.
            toast.MouseLeftButtonUp += (sender, e) => { toast.Close(); onClick?.Invoke(); };
            toast.Closed += (sender, e) => toasts.Remove(toast);
            toasts.Add(toast);
            toast.Show();
            // The position is set after Show, because ActualWidth and ActualHeight are known only
            // after layout. Each toast sits its own height times the number of open toasts above
            // the work area's bottom: the third open toast, 100 high, sits 300 above it.
            toast.Left = SystemParameters.WorkArea.Right - toast.ActualWidth;
            toast.Top = SystemParameters.WorkArea.Bottom - toast.ActualHeight * toasts.Count;
            // A duration of 0 starts no timer. This DispatcherTimer constructor starts the timer
            // at once, and the timer stops itself before closing the toast.
            if (duration != 0)
                new DispatcherTimer(TimeSpan.FromMilliseconds(duration ?? 5000), DispatcherPriority.Normal, (sender, e) => { ((DispatcherTimer)sender).Stop(); toast.Close(); }, toast.Dispatcher);
            if (playSound)
                SystemSounds.Asterisk.Play();
        });

        private static Task HideToastsAsync(string title) => Current.Dispatcher.SmartInvoke(() =>
        {
            // ToList takes a snapshot, because each Close removes the toast from the list through
            // its Closed handler.
            foreach (var toast in toasts.Where(toast => toast.Title == title).ToList())
                toast.Close();
        });

        /// <summary>
        /// The list is read on the dispatcher, where it is changed.
        /// </summary>
        private static Task<bool> IsToastVisibleAsync(string title) => Current.Dispatcher.SmartInvoke(() => toasts.Any(toast => toast.Title == title));
    }
}
