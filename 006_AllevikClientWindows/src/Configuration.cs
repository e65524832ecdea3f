/*
 * Holds the application's user settings, fills each one with a default in the constructor, and
 * reads and writes them as indented JSON through one shared serializer that stores dates as UTC.
 * Newtonsoft builds a loaded object with the public constructor and then sets only the properties
 * found in the file, so a setting missing from an older file keeps its default here. SaveTo writes
 * the whole object to a ".temp" sibling first and then moves it over the real file, and LoadFrom
 * falls back to that sibling when the real file is missing. Per-monitor settings live in a
 * dictionary keyed by a hash of the current screen layout, and GetCurrentDisplayConfiguration
 * creates an entry for a new layout on first use.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Allevik.Client.Windows
{
    public class Configuration
    {
        /// <summary>
        /// Shared by every SaveTo and LoadFrom call, so both sides agree on UTC date handling; it
        /// is built once by the static constructor before any instance exists.
        /// </summary>
        static readonly JsonSerializer serializer;

        static Configuration() =>
            serializer = new JsonSerializer { DateTimeZoneHandling = DateTimeZoneHandling.Utc, Formatting = Formatting.Indented };

        public Configuration()
        {
            // Defaults only: a deserialized file overwrites whichever of these it contains, and
            // the properties not set here (lists, dictionaries, strings such as the support
            // contact) start as null.
            ActivateStopwatchAfterLosingFocus = TimeSpan.FromSeconds(15);
            AutomaticallyMergeTimingChanges = true;
            AwayOnDisconnect = true;
            AwayOnIdleDuration = TimeSpan.FromMinutes(5);
            AwayOnLock = true;
            AwayOnClose = true;
            AwayOnQuit = true;
            AwayOnSleep = true;
            AwayOnSwitch = true;
            BackgroundSaveInterval = TimeSpan.FromMinutes(3);
            BackupDirectory = @"%APPDATA%\Grindstone 4\Backups";
            BackupFrequency = TimeSpan.FromHours(3);
            BackupsRetainedPerDatabase = 240;
            BreakTimeThreshold = TimeSpan.FromMinutes(52);
            DelayOnWarnings = true;
            DeviceLicenseProductKey = null;
            EnabledExtensions = new HashSet<Guid>();
            EnterConfirmsDialogsInMultilineTextboxes = true;
            GlobalHotKey = true;
            GPUHardwareAcceleration = true;
            HideStopwatchInTaskbar = true;
            // A fresh identifier is made on every construction, including the one the deserializer
            // performs, so it stays stable only because a saved file replaces it with the stored
            // value.
            InstallationId = Guid.NewGuid();
            InterfaceDark = false;
            InterfaceHue = 0.5833333333333334;
            InterfaceSaturation = 1.0;
            InterfaceUseWindows = true;
            LastNotice = DateTime.UtcNow;
            // Takes the last entry that Enum.GetValues returns, so adding a member to NoticeType
            // changes this default.
            LastNoticeType = ((NoticeType[])Enum.GetValues(typeof(NoticeType))).Last();
            MainAlwaysOnTop = false;
            MinimumTimedPeriodDuration = TimeSpan.FromMinutes(1);
            NotifyOfAnnouncements = true;
            NotifyOfPro = false;
            NotifyOfTeam = false;
            PromptForNotesOnStartTiming = false;
            PromptForNotesOnStopTiming = false;
            ResolveAwayWhenLeftNotTiming = true;
            ShowDiagnosticTools = false;
            ShowInNotificationArea = true;
            ShowWhenLaunched = true;
            SkipWarnings = new List<(string, string)>();
            StopwatchTimingAnimated = true;
            TeamTransportType = TeamTransportType.Auto;
            TimingDisplayRounding = TimeSpan.FromSeconds(1);
            ViewWatermarkBlurRadius = 20.0;
            ViewWatermarkOpacity = 0.2;
            WorkaholicDeterrentDomain = TimeSpan.FromHours(16);
            WorkaholicDeterrentThreshold = TimeSpan.FromHours(8);
        }

        public TimeSpan? ActivateStopwatchAfterLosingFocus { get; set; }
        public bool AutomaticallyMergeTimingChanges { get; set; }
        public bool AwayOnDisconnect { get; set; }
        public TimeSpan AwayOnIdleDuration { get; set; }
        public bool AwayOnLock { get; set; }
        public bool AwayOnClose { get; set; }
        public bool AwayOnQuit { get; set; }
        public bool AwayOnSleep { get; set; }
        public bool AwayOnSwitch { get; set; }
        public TimeSpan BackgroundSaveInterval { get; set; }
        public string BackupDirectory { get; set; }
        public TimeSpan BackupFrequency { get; set; }
        public int BackupsRetainedPerDatabase { get; set; }
        public TimeSpan? BreakTimeThreshold { get; set; }
        public string ContactSupportEmail { get; set; }
        public string ContactSupportName { get; set; }
        /// <summary>
        /// Null until assigned or loaded, because the constructor does not create it.
        /// </summary>
        public List<string> DatabaseMru { get; set; }
        public bool DelayOnWarnings { get; set; }
        public string DeviceLicenseProductKey { get; set; }
        public Dictionary<string, DisplayConfiguration> DisplayConfigurations { get; set; }
        public HashSet<Guid> EnabledExtensions { get; set; }
        public Dictionary<Guid, ConcurrentDictionary<string, string>> ExtensionsStorage { get; set; }
        public bool EnterConfirmsDialogsInMultilineTextboxes { get; set; }
        public bool GlobalHotKey { get; set; }
        public bool GPUHardwareAcceleration { get; set; }
        public bool HideStopwatchInTaskbar { get; set; }
        public Guid InstallationId { get; set; }
        public bool InterfaceDark { get; set; }
        public double InterfaceHue { get; set; }
        public double InterfaceSaturation { get; set; }
        public bool InterfaceUseWindows { get; set; }
        public string LastSaveGraphImageFilteringPattern { get; set; }
        public string LastSaveGraphTableFilteringPattern { get; set; }
        public string LastSaveViewFilteringPattern { get; set; }
        public DateTimeOffset? LastAnnouncementCheck { get; set; }
        public DateTime? LastNotice { get; set; }
        public Version LastVersion { get; set; }
        public NoticeType LastNoticeType { get; set; }
        public bool LastProActive { get; set; }
        public DateTime? LastUpdateCheck { get; set; }
        public bool MainAlwaysOnTop { get; set; }
        public TimeSpan MinimumTimedPeriodDuration { get; set; }
        public bool NotifyOfAnnouncements { get; set; }
        public bool NotifyOfPro { get; set; }
        public bool NotifyOfTeam { get; set; }
        public List<ProLicense> ProLicenses { get; set; }
        public bool PromptForNotesOnStartTiming { get; set; }
        public bool PromptForNotesOnStopTiming { get; set; }
        public string ReportingPalette { get; set; }
        public bool ResolveAwayWhenLeftNotTiming { get; set; }
        public bool ShowDiagnosticTools { get; set; }
        public bool ShowInNotificationArea { get; set; }
        public bool ShowWhenLaunched { get; set; }
        /// <summary>
        /// Tuple element names exist only at compile time, so in the JSON file the pairs appear
        /// under the tuple's positional field names rather than Caption and Message.
        /// </summary>
        public List<(string Caption, string Message)> SkipWarnings { get; set; }
        public bool StopwatchTimingAnimated { get; set; }
        public string TeamCustomCloudUrl { get; set; }
        public TeamTransportType TeamTransportType { get; set; }
        public TimeSpan TimingDisplayRounding { get; set; }
        public double ViewWatermarkBlurRadius { get; set; }
        public double ViewWatermarkOpacity { get; set; }
        public TimeSpan? WorkaholicDeterrentDomain { get; set; }
        public TimeSpan? WorkaholicDeterrentThreshold { get; set; }

        /// <summary>
        /// Returns the live instance stored in the dictionary, so changes the caller makes to it
        /// are kept and saved with the rest of the configuration.
        /// </summary>
        public DisplayConfiguration GetCurrentDisplayConfiguration()
        {
            // Created lazily because a new or older file can leave this property null.
            if (DisplayConfigurations == null)
                DisplayConfigurations = new Dictionary<string, DisplayConfiguration>();
            string id;
            // Hashes the text "XRatio|YRatio|screen|screen|..." with SHA-256; BitConverter writes
            // the 32 bytes as hyphen-separated hex pairs such as "3F-A0-..." and the regex strips
            // the hyphens, leaving a 64-character key. A different monitor count, arrangement or
            // scaling produces a different key and therefore its own settings.
            using (var sha256 = SHA256.Create())
                id = Regex.Replace(BitConverter.ToString(sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(string.Format("{0}|{1}|{2}", Screen.XRatio, Screen.YRatio, string.Join("|", Screen.AllScreens.Select(s => s.ToString())))))), @"[^\da-f]", string.Empty, RegexOptions.IgnoreCase);
            // An unknown layout gets a new default entry that is added before it is returned, so
            // the next call with the same screens finds it.
            if (!DisplayConfigurations.TryGetValue(id, out var configuration))
            {
                configuration = new DisplayConfiguration();
                DisplayConfigurations.Add(id, configuration);
            }
            return configuration;
        }

        public void SaveTo(string path)
        {
            // Writing to a sibling file means an exception during serialization leaves the
            // existing configuration file untouched.
            var tempPath = path + ".temp";
            App.EnsureDirectoryExists(Path.GetDirectoryName(path));
            using (var textWriter = new StreamWriter(tempPath))
                using (var jsonWriter = new JsonTextWriter(textWriter))
                    serializer.Serialize(jsonWriter, this);
            // File.Move throws when the destination exists, hence the delete first. If the process
            // stops between the delete and the move, only the ".temp" file remains, which is the
            // case LoadFrom recovers from.
            if (File.Exists(path))
                File.Delete(path);
            File.Move(tempPath, path);
        }

        /// <summary>
        /// Any failure other than a missing main file, such as malformed JSON or a missing
        /// directory, comes back as a FunctionalException that carries the original exception.
        /// </summary>
        public static Configuration LoadFrom(string path)
        {
            try
            {
                using (var textReader = new StreamReader(path))
                    using (var jsonReader = new JsonTextReader(textReader))
                        return serializer.Deserialize<Configuration>(jsonReader);
            }
            catch (FileNotFoundException) when (!path.EndsWith(".temp", StringComparison.OrdinalIgnoreCase))
            {
                return LoadFrom(path + ".temp");
            }
            catch (Exception ex)
            {
                throw new FunctionalException("I ran into a problem while trying to load my configuration file. I will go back to factory default settings.", "Sorry for the Inconvenience", ex);
            }
        }
    }
}
