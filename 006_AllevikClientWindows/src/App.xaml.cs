/*
 * Bootstraps the desktop client. OnStartup runs platform checks, installs global exception
 * handlers, applies a pending update, enforces a single running instance, starts periodic timers
 * and hands a splash window to InitializeAsync. A background task builds a hardware signature from
 * WMI values, hashed and encoded as a hyphenated key. IsDeviceLicenseValid checks an RSA signature
 * in the configured product key against that signature, and both share a lock so readers wait for
 * generation to finish. Unhandled exceptions from the AppDomain, unobserved tasks, the dispatcher
 * and InitializeAsync all flow into DisplayException, which filters known cases through
 * IgnoreException, logs the rest and picks a dialog by exception type.
 */
using Microsoft.Shell;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Photon.Web.Api.Client;
using System;
using System.ComponentModel;
using System.Data.SqlServerCe;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
#pragma warning disable IDE1006
#pragma warning disable CS0472
#pragma warning disable CS0162

namespace Allevik.Client.Windows
{
    public partial class App : Application, ISingleInstanceApp, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private static Timer BackgroundSaveTimer;

        /// <summary>
        /// Written by the startup background task while it holds
        /// ValdenoHardwareSignatureGenerationLock, and read through the ValdenoHardwareSignature
        /// property under the same lock.
        /// </summary>
        private static string _ValdenoHardwareSignature;
        private CultureInfo _ShortDateLongTimeFormattingCulture;
        private static bool? LastDark;
        private static double? LastHue;
        private static double? LastSaturationMultiplier;
        private double _ViewWatermarkOpacity;
        private double _ViewWatermarkBlurRadius;

        private static Timer ClockTimer { get; set; }
        private static string[] CommandLineArguments { get; set; }
        private static Func<TimeSpan> GetUserIdleTime { get; set; }
        /// <summary>
        /// UTC time of the previous ClockTimer tick. The tick after a clock change compares the
        /// current time against this value plus one second to measure how far the clock jumped.
        /// </summary>
        private static DateTime LastTime { get; set; }
        /// <summary>
        /// Non-public static field of SystemParameters looked up by reflection in OnStartup;
        /// GetField yields null when the running framework has no such field.
        /// </summary>
        private static FieldInfo MenuDropAlignmentField { get; set; }
        private static bool OnExitOverrideSetUserIdle { get; set; }
        private static bool OnExitRestart { get; set; }
        private static SecureString PersistedDatabasePassword { get; set; }
        private static Timer ReconnectTimer { get; set; }
        private static bool ReinitializeInterfaceOnWake { get; set; }
        private static Guid SleepingToken { get; set; }
        private static Guid SleepToken { get; set; }
        /// <summary>
        /// UI synchronization context, captured at the top of OnStartup before any background work
        /// is started.
        /// </summary>
        private static SynchronizationContext SynchronizationContext { get; set; }
        private static Timer NoticeTimer { get; set; }
        /// <summary>
        /// Fixed temp-folder paths for a downloaded installer and the updater program; whether
        /// these files exist at startup decides if an update is applied.
        /// </summary>
        private static string TempPackagePath { get; set; }
        private static string TempUpdaterPath { get; set; }
        /// <summary>
        /// Cleared by ClockTimer once it has reported a clock change; while it is false, ticks only
        /// record LastTime.
        /// </summary>
        private static bool TimeChanged { get; set; }
        private static Timer UpdateCheckTimer { get; set; }
        /// <summary>
        /// Holds the exception message and type name when launching the updater failed during
        /// startup.
        /// </summary>
        private static string UpdateFailedMessage { get; set; }

        public static BackupManager BackupManager { get; private set; }
        public static IClientProxy ClientProxy { get; private set; }
        public static Configuration Configuration { get; private set; }
        public static string ConfigurationPath { get; private set; }
        public static Platform.FileAccessor DatabaseFileAccessor { get; private set; }
        public static SecureString DatabasePassword { get; private set; }
        public static string DatabasePath { get; private set; }
        public static Telerik.Windows.Controls.RadDesktopAlertManager DesktopAlertManager { get; private set; }
        public static string ExecutablePath { get; private set; }
        public static DirectoryInfo ExceptionLogsDirectory { get; private set; }
        public static bool FirstRun { get; private set; }
        public static bool OldVersionsDetected { get; private set; }
        public static bool Onboarding { get; set; }
        public static bool KeepMainWindowLoaded { get; private set; }
        public static CultureInfo StartupCulture { get; private set; }
        public static string StoragePath { get; private set; }
        public static WindowsTheme WindowsTheme { get; private set; }

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
          => PropertyChanged?.Invoke(this, e);

        protected void OnPropertyChanged(string propertyName)
          => OnPropertyChanged(new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Encodes bytes 2 through 17 of the hash as a base-24 number, written right to left into a
        /// 29-character key. Positions 5, 11, 17 and 23 (every sixth, counting from 1) get hyphens,
        /// which leaves 25 digits in five groups of five. Each digit is the remainder of one long
        /// division by 24 over the working list, which also leaves the quotient in place for the
        /// next digit.
        /// </summary>
        private static string GenerateKeyFromHash(byte[] hash)
        {
            // Alphabet of 24 characters indexed by a remainder from 0 to 23; for example,
            // remainder 17 yields '2'.
            char[] digits = { 'B', 'C', 'D', 'F', 'G', 'H', 'J', 'K', 'M', 'P', 'Q', 'R', 'T', 'V', 'W', 'X', 'Y', '2', '3', '4', '6', '7', '8', '9' };
            var block = new char[29];
            var workList = new System.Collections.ArrayList();
            // Requires a hash of at least 18 bytes; a SHA-1 hash has 20.
            for (int i = 2; i <= 17; i++)
                workList.Add(hash[i]);
            for (int i = 28; i >= 0; i--)
            {
                if ((i + 1) % 6 == 0) // Hyphens
                    block[i] = '-';
                else
                {
                    int remainder = 0;
                    // One pass of long division, with the most significant byte at index 14. The
                    // remainder is carried into the next lower byte and the quotient is stored
                    // back. Example: with bytes 1 at index 1 and 0 at index 0 and the rest zero,
                    // the value is 256. That gives quotient 10 and remainder 16, so the digit is
                    // 'Y'.
                    for (int j = 14; j >= 0; j--)
                    {
                        int value = (remainder << 8) | (byte)workList[j];
                        workList[j] = (byte)(value / 24);
                        remainder = value % 24;
                        // Overwritten on each inner step, so only the final remainder, at j = 0,
                        // survives as this position's digit.
                        block[i] = digits[remainder];
                    }
                }
            }
            return new string(block);
        }

        /// <summary>
        /// Returns the chosen property of the first WMI instance whose flag property reads as the
        /// string "True". Instances whose chosen property cannot be turned into a string are
        /// skipped. COM, WMI and access failures end the search and give an empty string.
        /// </summary>
        private static string GetWmiIdentifier(string wmiClass, string wmiProperty, string wmiMustBeTrue)
        {
            var result = "";
            try
            {
                var mc = new ManagementClass(wmiClass);
                var moc = mc.GetInstances();
                foreach (ManagementObject mo in moc)
                {
                    if (mo[wmiMustBeTrue].ToString() == "True")
                    {
                        if (result == "")
                        {
                            try
                            {
                                result = mo[wmiProperty].ToString();
                                break;
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            catch (COMException)
            {
            }
            catch (ManagementException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            return result;
        }

        /// <summary>
        /// Same as the overload above but without the flag test: the first instance whose property
        /// converts to a string wins. With no instances, or after one of the handled failures, the
        /// result stays empty.
        /// </summary>
        private static string GetWmiIdentifier(string wmiClass, string wmiProperty)
        {
            var result = "";

            try
            {
                var mc = new ManagementClass(wmiClass);
                var moc = mc.GetInstances();
                foreach (ManagementObject mo in moc)
                {
                    if (result == "")
                    {
                        try
                        {
                            result = mo[wmiProperty].ToString();
                            break;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (COMException)
            {
            }
            catch (ManagementException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            return result;
        }

        /// <summary>
        /// Takes the generation lock, so a caller arriving while the startup task is generating the
        /// signature waits for the finished value.
        /// </summary>
        public static string ValdenoHardwareSignature { get { lock (ValdenoHardwareSignatureGenerationLock) return _ValdenoHardwareSignature; } }

        /// <summary>
        /// Counts as valid when no license type id, public key or configuration is available.
        /// Otherwise the configured product key is read as hex pairs, so "0AFF" becomes bytes 0x0A
        /// and 0xFF. Those bytes must form a PKCS#1 RSA signature over the SHA-256 hash of the
        /// UTF-8 hardware signature.
        /// </summary>
        public static bool IsDeviceLicenseValid
        {
            get
            {
                if (!DeviceLicenseTypeId.HasValue || DeviceLicenseTypePublicKey == null || Configuration == null)
                    return true;
                var deviceLicenseProductKey = Configuration.DeviceLicenseProductKey;
                // A configured license scheme with no product key counts as invalid.
                if (deviceLicenseProductKey == null)
                    return false;
                using (var rsaProvider = new RSACryptoServiceProvider())
                using (var sha256Provider = new SHA256CryptoServiceProvider())
                {
                    // The public key must be in the CryptoAPI blob format that ImportCspBlob
                    // reads.
                    rsaProvider.ImportCspBlob(DeviceLicenseTypePublicKey);
                    var rsaPKCS1SignatureDeformatter = new RSAPKCS1SignatureDeformatter(rsaProvider);
                    rsaPKCS1SignatureDeformatter.SetHashAlgorithm("SHA256");
                    return rsaPKCS1SignatureDeformatter.VerifySignature(sha256Provider.ComputeHash(Encoding.UTF8.GetBytes(ValdenoHardwareSignature)), Enumerable.Range(0, deviceLicenseProductKey.Length / 2).Select(i => Convert.ToByte(deviceLicenseProductKey.Substring(i * 2, 2), 16)).ToArray());
                }
            }
        }

        public static Proxy GetValdenoApi() => new Proxy(valdenoApiUri);

        public static Version Version => Assembly.GetEntryAssembly().GetName().Version;

        /// <summary>
        /// Shows all four version parts; for example, version 4.2.1234.5 gives "4.2 (Build
        /// 1234.5)".
        /// </summary>
        public static string VersionLabel => string.Format("{0}.{1} (Build {2}.{3})", Version.Major, Version.Minor, Version.Build, Version.Revision);

        public static string PrefixedVersionLabel => "Version " + VersionLabel;

        /// <summary>
        /// Writes each exception to its own file, named by the UTC time to the microsecond plus the
        /// exception type name, and creates the folder on demand. Any failure while logging is
        /// swallowed, so logging inside the exception handlers cannot raise a second exception.
        /// </summary>
        public static void LogException(Exception ex)
        {
            try
            {
                if (!ExceptionLogsDirectory.Exists)
                    ExceptionLogsDirectory.Create();
                using (var sw = new StreamWriter(Path.Combine(ExceptionLogsDirectory.FullName, $"{DateTime.UtcNow:yyyyMMddHHmmssffffff} - {ex.GetType().Name}.log")))
                    sw.Write(ex.GetDetails());
            }
            catch { }
        }

        public static void DisplayFunctionalException(Window owner, FunctionalException ex) => MessageDialog.Present(owner, ex.Message, ex.Title, MessageBoxImage.Hand);

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            try
            {
                // A false result from StoreChecks stops startup here, before any handler, timer or
                // window is set up. The two caught exception types let startup continue as if the
                // checks passed.
                if (!StoreChecks.Run())
                    return;
            }
            catch (PlatformNotSupportedException)
            {
            }
            catch (TypeLoadException)
            {
            }
            SynchronizationContext = SynchronizationContext.Current;
            WindowsTheme = new WindowsTheme();
            WindowsTheme.PropertyChanged += WindowsTheme_PropertyChanged;
            CommandLineArguments = e.Args;
            StartupCulture = CultureInfo.CurrentCulture;
            // Makes WPF elements format bindings and text with the user's current culture instead
            // of the default en-US language.
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));
            Telerik.Windows.Controls.Animation.AnimationManager.IsGlobalAnimationEnabled = false;
            var palette = Telerik.Windows.Controls.GreenPalette.Palette;
            // Applies to the Telerik Green theme across the app: Roboto Light from the app's font
            // resources and square corners on every side.
            Telerik.Windows.Controls.GreenPalette.Palette.FontFamily = new System.Windows.Media.FontFamily(new Uri("pack://application:,,,/fonts/"), "./#Roboto Light");
            Telerik.Windows.Controls.GreenPalette.Palette.CornerRadius = new CornerRadius(0, 0, 0, 0);
            Telerik.Windows.Controls.GreenPalette.Palette.CornerRadiusBottom = new CornerRadius(0, 0, 0, 0);
            Telerik.Windows.Controls.GreenPalette.Palette.CornerRadiusLeft = new CornerRadius(0, 0, 0, 0);
            Telerik.Windows.Controls.GreenPalette.Palette.CornerRadiusRight = new CornerRadius(0, 0, 0, 0);
            Telerik.Windows.Controls.GreenPalette.Palette.CornerRadiusTop = new CornerRadius(0, 0, 0, 0);
            ExecutablePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var executableFile = new FileInfo(Path.Combine(ExecutablePath, "GS4.exe"));
            // Per-user data folder under LocalApplicationData; exception logs go in its Exceptions
            // subfolder.
            var applicationData = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Grindstone 4"));
            if (!applicationData.Exists)
                applicationData.Create();
            ExceptionLogsDirectory = new DirectoryInfo(Path.Combine(applicationData.FullName, "Exceptions"));
            // Exceptions that terminate the process are not shown, because the process is ending
            // anyway.
            AppDomain.CurrentDomain.UnhandledException += (acuSender, acuE) =>
            {
                if (!acuE.IsTerminating)
                    DisplayException((Exception)acuE.ExceptionObject);
            };
            // Marking the exception observed keeps the runtime's unobserved-exception escalation
            // from applying to it.
            TaskScheduler.UnobservedTaskException += (tsuSender, tsuE) =>
            {
                if (!tsuE.Observed)
                {
                    tsuE.SetObserved();
                    DisplayException(tsuE.Exception);
                }
            };
            // Marked handled so the dispatcher keeps running; DisplayException then decides
            // whether the application quits.
            Application.Current.DispatcherUnhandledException += (dueSender, dueE) =>
            {
                dueE.Handled = true;
                DisplayException(dueE.Exception);
            };
            // EnsureMenuDropAlignment runs once now and again after every change to a
            // SystemParameters static property.
            MenuDropAlignmentField = typeof(SystemParameters).GetField("_menuDropAlignment", BindingFlags.NonPublic | BindingFlags.Static);
            SystemParameters.StaticPropertyChanged += (spcSender, spcE) => EnsureMenuDropAlignment();
            EnsureMenuDropAlignment();
            var tempPath = Path.GetTempPath();
            TempUpdaterPath = Path.Combine(tempPath, "GS4Update.exe");
            TempPackagePath = Path.Combine(tempPath, "grindstone4-setup.exe");
            // Updater and installer both present means an update is pending: the updater is
            // started with the quoted installer path and this instance shuts down. Updater present
            // without the installer means a leftover, so a background loop keeps trying to delete
            // the updater every second.
            if (File.Exists(TempUpdaterPath))
            {
                if (File.Exists(TempPackagePath))
                {
                    try
                    {
                        var updater = new Process();
                        updater.StartInfo.FileName = TempUpdaterPath;
                        updater.StartInfo.Arguments = $"\"{TempPackagePath}\"";
                        updater.Start();
                        Application.Current.Shutdown();
                        return;
                    }
                    catch (Exception ex)
                    {
                        // A failed launch does not stop startup; the rest of OnStartup runs as
                        // usual.
                        UpdateFailedMessage = $"{ex.Message} ({ex.GetType().Name})";
                    }
                }
                else
                {
                    Task.Run(() =>
                    {
                        // Retries while deletion fails, for example while the updater file is
                        // still in use. File.Delete does not throw for a missing file, so the loop
                        // also ends if the file is already gone.
                        while (true)
                        {
                            try
                            {
                                Thread.Sleep(TimeSpan.FromSeconds(1));
                                File.Delete(TempUpdaterPath);
                                break;
                            }
                            catch { continue; }
                        }
                    });
                }
            }
            Allevik.Entanglement.DbNullValue = DBNull.Value;
            // Up to 40 attempts 250 ms apart, roughly ten seconds in total, with Cleanup between
            // attempts. The final failure throws a message that IgnoreException recognises, so no
            // dialog is produced for it.
            var initializeRetryCount = 40;
            bool firstInstance;
            while (true)
            {
                try { firstInstance = SingleInstance<App>.InitializeAsFirstInstance(AppId.ToString("B")); break; }
                catch (Exception ex) { SingleInstance<App>.Cleanup(); Thread.Sleep(250); if (--initializeRetryCount <= 0) throw new Exception("An error occurred while initializing single instance", ex); }
            }
            // Another instance already owns the registration, so this one exits.
            if (!firstInstance)
            {
                Application.Current.Shutdown();
                return;
            }
            CleanUpSingleInstance = true;
            var splash = new SplashWindow();
            splash.Show();
            ResetShortDateLongTimeFormattingCulture();
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;
            Microsoft.Win32.SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
            Microsoft.Win32.SystemEvents.SessionEnding += SystemEvents_SessionEnding;
            Microsoft.Win32.SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
            Microsoft.Win32.SystemEvents.TimeChanged += SystemEvents_TimeChanged;
            Microsoft.Win32.SystemEvents.UserPreferenceChanged += SystemEvents_UserPreferenceChanged;
            // Ticks every second, starting immediately. On a tick after TimeChanged is set, the
            // jump is the current time minus LastTime + 1 s. Example: if the previous tick was at
            // T and the clock moved ahead an hour, the next tick reads about T + 3601 s and
            // reports 3600 s.
            ClockTimer = new Timer(state =>
            {
                if (TimeChanged)
                {
                    ClientProxy?.ClockChangedAsync(DateTime.UtcNow - (LastTime + TimeSpan.FromSeconds(1)));
                    TimeChanged = false;
                }
                LastTime = DateTime.UtcNow;
            }, null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
            DesktopAlertManager = new Telerik.Windows.Controls.RadDesktopAlertManager(Telerik.Windows.Controls.AlertScreenPosition.BottomRight);
            // True when either of two older-version data folders exists under roaming AppData.
            OldVersionsDetected = Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Grindstone 2")) || Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Grindstone 3"));
#pragma warning disable CS4014
            Task.Run(() =>
            {
                // The lock is held for the whole generation, so readers of
                // ValdenoHardwareSignature wait for the finished value.
                lock (ValdenoHardwareSignatureGenerationLock)
                {
                    // The JSON property order and names fix the hashed text. Reordering, renaming
                    // or adding a field changes the signature, and product keys verified by
                    // IsDeviceLicenseValid then no longer match. WMI values that could not be read
                    // serialize as empty strings.
                    _ValdenoHardwareSignature = $"EPHS-{GenerateKeyFromHash(new SHA1CryptoServiceProvider().ComputeHash(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
                    {
                        OS = "WinNT",
                        ProcessorIdentifierUnique = GetWmiIdentifier("Win32_Processor", "UniqueId"),
                        ProcessorIdentifierReusable = GetWmiIdentifier("Win32_Processor", "ProcessorId"),
                        ProcessorName = GetWmiIdentifier("Win32_Processor", "Name"),
                        ProcessorManufacturer = GetWmiIdentifier("Win32_Processor", "Manufacturer"),
                        ProcessorMaximumSpeed = GetWmiIdentifier("Win32_Processor", "MaxClockSpeed"),
                        MotherboardModel = GetWmiIdentifier("Win32_BaseBoard", "Model"),
                        MotherboardManufacturer = GetWmiIdentifier("Win32_BaseBoard", "Manufacturer"),
                        MotherboardProduct = GetWmiIdentifier("Win32_BaseBoard", "Name"),
                        MotherboardSerial = GetWmiIdentifier("Win32_BaseBoard", "SerialNumber")
                    }))))}";
                }
            });
#pragma warning restore CS4014
            // First runs one minute after startup, then every minute. ClientProxy and
            // Configuration are copied into locals once, so both stay the same for the whole tick.
            NoticeTimer = new Timer(async state =>
            {
                var clientProxy = ClientProxy;
                var config = Configuration;
                if (config is object && clientProxy is object)
                {
                    // A check time in the future, for example after the clock was set back, is
                    // cleared so the time test below lets a check run.
                    if (config.LastAnnouncementCheck > DateTimeOffset.UtcNow)
                        config.LastAnnouncementCheck = null;
                    // A null last check makes the sum null and the comparison false, so a
                    // configuration that was never checked passes the time test. Otherwise a check
                    // runs only once 24 hours have passed, for example 30 hours after the last
                    // one, and only while NotifyOfAnnouncements is on.
                    if (!(config.LastAnnouncementCheck + TimeSpan.FromDays(1) >= DateTimeOffset.UtcNow) && config.NotifyOfAnnouncements)
                    {
                        (long Id, string Slug, string Title)? announcement = null;
                        try
                        {
                            announcement = await GetMostRecentAnnouncementAsync(config.LastAnnouncementCheck).ConfigureAwait(false);
                            if (announcement != null)
                            {
                                await ShowToastAsync(announcement.Value.Title, "Click here to check out and discuss the latest Grindstone 4 related news.", typeof(GrindstoneLogo), null, true, () => OpenDocument($"https://forum.vendor.example/t/{announcement.Value.Slug}/{announcement.Value.Id}")).ConfigureAwait(false);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogException(ex);
                        }
                        // Recorded even after a failed request, so a failure is retried after a
                        // day rather than every minute.
                        config.LastAnnouncementCheck = DateTimeOffset.UtcNow;
                    }
                }
            }, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
            InitializeAsync(splash).ContinueWith(t => DisplayException(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Returns the newest visible, unpinned topic that has an id, slug, title and creation time
        /// and is not older than since. A null since excludes nothing, because comparisons with
        /// null are false. Null is returned when the response has no topic list or no topic
        /// qualifies.
        /// </summary>
        private static async Task<(long Id, string Slug, string Title)?> GetMostRecentAnnouncementAsync(DateTimeOffset? since)
        {
            using (var httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("Grindstone/4.0");
                var latestPostsResponseString = await httpClient.GetStringAsync("https://forum.vendor.example/c/11.json").ConfigureAwait(false);
                // DateTimeOffset parsing lets created_at be cast to DateTimeOffset? below;
                // MaxDepth limits how deeply the response may nest.
                var latestPostsResponse = JsonConvert.DeserializeObject<JObject>(latestPostsResponseString, new JsonSerializerSettings { DateParseHandling = DateParseHandling.DateTimeOffset, MaxDepth = 64 });
                if (!(latestPostsResponse?["topic_list"]?["topics"] is JArray topicsArray))
                    return null;
                return topicsArray.OfType<JObject>().Select(topic => (id: (long?)topic["id"], slug: (string)topic["slug"], title: (string)topic["title"], createdAt: (DateTimeOffset?)topic["created_at"], visible: (bool?)topic["visible"] ?? false, pinned: (bool?)topic["pinned"] ?? false)).Where(topic => topic.id != null && !string.IsNullOrWhiteSpace(topic.slug) && !string.IsNullOrWhiteSpace(topic.title) && topic.createdAt != null && topic.visible && !topic.pinned && !(topic.createdAt < since)).OrderByDescending(topic => topic.createdAt).Select(topic => ((long Id, string Slug, string Title)?)(topic.id.Value, topic.slug, topic.title)).FirstOrDefault();
            }
        }

        /// <summary>
        /// Does nothing when the application has no dispatcher; otherwise the work runs on the
        /// dispatcher at Send priority. Ignored exceptions end there. For the rest, the dialog
        /// depends on the exception type, and only the default branch quits the application.
        /// </summary>
        internal static void DisplayException(Exception ex)
        {
            var dispatcher = Application.Current.Dispatcher;
            if (dispatcher == null)
                return;
            dispatcher.SmartInvoke(() =>
            {
                if (IgnoreException(ex))
                    return;
                // May be null when no window is active.
                var activeWindow = Application.Current.Windows.Cast<Window>().FirstOrDefault(wnd => wnd.IsActive);
                switch (ex)
                {
                    // Matched only when the message contains this exact identifier string; a plain
                    // MessageBox is shown with no owner window.
                    case BadImageFormatException biEx when biEx.Message.Contains("{56FDF344-FD6D-11D0-958A-006097C9A090}"):
                        MessageBox.Show("Something appears to be wrong with your installation of Windows.", "Grindstone: COM System Failure - Bad Image Format", MessageBoxButton.OK, MessageBoxImage.Hand);
                        break;

                    case Allevik.ChangeSetRejectedException virEx:
                        switch (virEx.Reason)
                        {
                            case Allevik.ChangeSetRejectionReason.PermissionDenied:
                                MessageDialog.Present(activeWindow, "If you believe this is in error, please speak with your team's administrator or contact Valdeno Support.", "Grindstone Sync Rejected Your Changes", MessageBoxImage.Hand);
                                break;

                            default:
                                // The reason code is printed in hex; for example, reason value 26
                                // prints as 0x1A.
                                var errorDetails = $"Message: {virEx.Message}\r\n\r\nOffending Entity Key: {virEx.OffendingEntityKey}\r\nError Code: 0x{((int)virEx.Reason).ToString("X")}\r\nVersion: {VersionLabel}\r\n\r\nStack Trace:\r\n{ex.StackTrace}";
                                // The collected details reach ContactValdeno only when the dialog
                                // returns OK.
                                if (MessageDialog.Present(activeWindow, "An illegal operation was just halted inside the Allevik engine. Would you like to copy the details and contact Valdeno about it?", "Grindstone Allevik Engine: " + virEx.Message, MessageBoxImage.Exclamation, MessageBoxResult.Cancel) == MessageBoxResult.OK)
                                    ContactValdeno(errorDetails);
                                break;
                        }
                        break;

                    case FunctionalException fnxEx:
                        LogException(fnxEx);
                        DisplayFunctionalException(activeWindow, fnxEx);
                        break;

                    default:
                        LogException(ex);
                        FatalErrorDialog.Present(ex);
                        bool restart;
                        // If the question dialog cannot be shown, the resulting
                        // InvalidOperationException counts as declining the restart.
                        try { restart = MessageDialog.Present(activeWindow, "Grindstone has to quit now. Would you like to restart?", "Restart Grindstone?", MessageBoxImage.Question) == MessageBoxResult.Yes; }
                        catch (InvalidOperationException) { restart = false; }
                        Quit(restart);
                        break;
                }
            }, DispatcherPriority.Send);
        }

        /// <summary>
        /// Walks the InnerException chain until it reaches null, which ends the recursion with
        /// false. An AggregateException that has inner exceptions is decided by those alone, and
        /// its InnerException is not checked separately. Matches rely on exact message text or
        /// stack-trace substrings, so renamed framework or library methods stop matching.
        /// </summary>
        private static bool IgnoreException(Exception ex)
        {
            if (ex == null)
                return false;
            switch (ex)
            {
                case AggregateException aEx when aEx.InnerExceptions?.Any() ?? false:
                    return aEx.InnerExceptions.Any(iex => IgnoreException(iex));

                // Exact message of the exception thrown by the single-instance retry loop in
                // OnStartup.
                case Exception _ when ex.Message == "An error occurred while initializing single instance":
                    return true;

                case InvalidOperationException ioEx when ioEx.StackTrace.Contains("System.Windows.Media.Animation.BeginStoryboard"):
                    return true;

                case NotImplementedException nxEx when nxEx.StackTrace.Contains("MS.Internal.AppModel.ITaskbarList.HrInit"):
                    return true;

                case NullReferenceException nrEx when nrEx.StackTrace.Contains("MS.Internal.Data.PropertyPathWorker.DetermineWhetherDBNullIsValid") || nrEx.StackTrace.Contains("Telerik.Windows.Controls.RadComboBox.RadComboBoxKeyDown"):
                    return true;

                case OutOfMemoryException oomEx when oomEx.StackTrace.Contains("Telerik.Windows.Controls.RadSlider.UpdateTicks"):
                    return true;
            }
            return IgnoreException(ex.InnerException);
        }
    }
}
