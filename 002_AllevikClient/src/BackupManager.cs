/*
 * Keeps periodic backups of the open database in a per-database subfolder of a backup directory,
 * plus a JSON manifest that maps each database id to its last backup time and the file paths it
 * was opened from. Setting BackupDirectory loads the manifest from manifest.json, then
 * manifest.old.json, and failing both rebuilds it from subfolder names. OpenedAsync records the
 * opened path, moves that database to the front of the manifest and stores the proxy and file
 * format. ResetBackupTimer then arms a one-shot timer whose callback writes a backup, prunes old
 * files, stamps the manifest and re-arms itself. Two async locks guard shared state: Access covers
 * the proxy, the format and the backup files, and ManifestAccess covers the manifest list and its
 * files.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nito.AsyncEx;
using Allevik.Client.Localization;
using Allevik.Entities;

namespace Allevik.Client
{
    public class BackupManager : IDisposable
    {

        /// <summary>
        /// Null means backups are off; ResetBackupTimer creates no timer without a directory.
        /// </summary>
        private DirectoryInfo _BackupDirectory;
        /// <summary>
        /// A zero or negative frequency also leaves no timer running.
        /// </summary>
        private TimeSpan _BackupFrequency = TimeSpan.Zero;
        private int _BackupsRetainedPerDatabase;

        /// <summary>
        /// Serializes backup writing against changes to ClientProxy and SerializationType, so a
        /// backup never sees a proxy paired with the wrong format.
        /// </summary>
        private AsyncLock Access = new AsyncLock();
        private ITimer BackupTimer;
        private ClientProxy ClientProxy;
        private Func<string, FileAccessorBase> GetDatabaseFileAccessor;
        private AsyncLock ManifestAccess = new AsyncLock();
        /// <summary>
        /// Holds the ManifestAccess release handle for the current async flow, so code already
        /// inside the lock can call LockManifestAccessAsync again without waiting on itself.
        /// </summary>
        private AsyncLocal<IDisposable> ManifestAccessLock = new AsyncLocal<IDisposable>();
        /// <summary>
        /// Each entry holds a database id, the UTC time of its last backup (null when none is
        /// recorded) and its known paths, most recent first. OpenedAsync keeps the open database at
        /// index 0, and SaveBackupAsync stamps only that entry.
        /// </summary>
        private List<(Guid DatabaseId, DateTime? Local, List<string> Paths)> Manifest;
        private FileInfo ManifestFile;
        private FileInfo OldManifestFile;
        private SerializationType SerializationType;

        public BackupManager(Func<string, FileAccessorBase> getDatabaseFileAccessor)
        {
            BackupsRetainedPerDatabase = 240;
            GetDatabaseFileAccessor = getDatabaseFileAccessor;
        }

        /// <summary>
        /// Runs on every change to BackupDirectory. A directory that can't be created is rethrown
        /// with a localized message; an unreadable manifest file is silently skipped in favour of
        /// the next source.
        /// </summary>
        private void LoadManifest()
        {
            try
            {
                BackupDirectory.Refresh();
                if (!BackupDirectory.Exists)
                {
                    BackupDirectory.Create();
                }
            }
            catch (Exception exception)
            {
                throw new Exception(string.Format(Text.BackupManagerLoadManifestException, BackupDirectory.FullName), exception);
            }

            ManifestFile = new FileInfo(Path.Combine(BackupDirectory.FullName, "manifest.json"));
            OldManifestFile = new FileInfo(Path.Combine(BackupDirectory.FullName, "manifest.old.json"));

            using (ManifestAccess.Lock())
            {
                Manifest = new List<(Guid DatabaseId, DateTime? Local, List<string> Paths)>();

                bool manifestLoaded = false;

                ManifestFile.Refresh();
                if (ManifestFile.Exists)
                {
                    try
                    {
                        ReadManifestFile(ManifestFile);
                        manifestLoaded = true;
                    }
                    catch
                    {
                    }
                }

                if (!manifestLoaded)
                {
                    OldManifestFile.Refresh();
                    if (OldManifestFile.Exists)
                    {
                        try
                        {
                            ReadManifestFile(OldManifestFile);
                            manifestLoaded = true;
                        }
                        catch
                        {
                        }
                    }
                }

                // Neither file could be read, so entries are rebuilt from subfolders whose names
                // parse as GUIDs. They carry no time and no paths, so the next OpenedAsync drops
                // them unless the opened database matches one.
                if (!manifestLoaded)
                {
                    foreach (var directory in BackupDirectory.EnumerateDirectories())
                    {
                        if (Guid.TryParse(directory.Name, out var databaseId))
                        {
                            Manifest.Add((databaseId, null, new List<string>()));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Expects a JSON array of objects with "i" (serialized GUID), optional "l" (timestamp,
        /// parsed with RoundtripKind so its kind is kept) and "p" (array of paths). A non-array
        /// root adds nothing; a missing "p" or "i" throws, which LoadManifest treats as an
        /// unreadable file.
        /// </summary>
        private void ReadManifestFile(FileInfo manifestFile)
        {
            using (var fileStream = manifestFile.OpenRead())
            using (var streamReader = new StreamReader(fileStream))
            using (var jsonTextReader = new JsonTextReader(streamReader))
            {
                var jArray = JToken.ReadFrom(jsonTextReader);
                if (jArray.Type == JTokenType.Array)
                {
                    foreach (var item in jArray.Children())
                    {
                        var dt = default(DateTime?);

                        var t = item["l"];
                        if (t != null)
                        {
                            dt = DateTime.Parse(t.Value<string>(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                        }

                        var paths = new List<string>();
                        var i2 = item["p"];
                        foreach (var item2 in i2.Children())
                        {
                            paths.Add(item2.Value<string>());
                        }

                        Manifest.Add((item["i"].Value<string>().DeserializeValue<Guid>(), dt, paths));
                    }
                }
            }
        }

        /// <summary>
        /// Assigning the same path (compared case-insensitively) does nothing. Otherwise the old
        /// directory is cleared and the timer reset first, so no backup runs against a stale
        /// manifest while the new one loads.
        /// </summary>
        public DirectoryInfo BackupDirectory
        {
            get
            {
                return _BackupDirectory;
            }
            set
            {
                if ((_BackupDirectory != null) && (value != null) && (_BackupDirectory.FullName.Equals(value.FullName, StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }
                if (_BackupDirectory != null)
                {
                    _BackupDirectory = null;
                    ResetBackupTimer();
                }
                _BackupDirectory = value;
                if (_BackupDirectory != null)
                {
                    LoadManifest();
                    ResetBackupTimer();
                }
            }
        }

        /// <summary>
        /// A change re-arms the timer at once, with the delay measured from the last recorded
        /// backup.
        /// </summary>
        public TimeSpan BackupFrequency
        {
            get
            {
                return _BackupFrequency;
            }
            set
            {
                if (_BackupFrequency != value)
                {
                    _BackupFrequency = value;
                    ResetBackupTimer();
                }
            }
        }
        /// <summary>
        /// The number of newest backup files kept in each database folder after a backup.
        /// </summary>
        public int BackupsRetainedPerDatabase
        {
            get
            {
                return _BackupsRetainedPerDatabase;
            }
            set
            {
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException();
                }
                _BackupsRetainedPerDatabase = value;
            }
        }
        public event EventHandler<BackgroundExceptionEventArgs> BackupFailed;

        protected void OnBackupFailed(BackgroundExceptionEventArgs e)
        {
            BackupFailed?.Invoke(this, e);
        }

        ~BackupManager()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the timer is released; the locks hold nothing that needs disposing.
        /// </summary>
        private void Dispose(bool cleanupManagedObjects)
        {
            if (cleanupManagedObjects)
            {
                BackupTimer?.Dispose();
                BackupTimer = null;
            }
        }

        /// <summary>
        /// The lock is taken only if this flow doesn't already hold it, and released only by the
        /// call that took it. SaveManifestAsync takes no lock of its own, so every caller wraps it
        /// in this method.
        /// </summary>
        private async Task LockManifestAccessAsync(Func<Task> action)
        {
            var existingLock = default(bool);
            try
            {
                existingLock = (ManifestAccessLock.Value != null);
                if (!existingLock)
                {
                    ManifestAccessLock.Value = await ManifestAccess.LockAsync().ConfigureAwait(false);
                }

                await action().ConfigureAwait(false);
            }
            finally
            {
                if (!existingLock)
                {
                    ManifestAccessLock.Value?.Dispose();
                    ManifestAccessLock.Value = null;
                }
            }
        }

        /// <summary>
        /// Called only from the timer callback. Creates the directories if they have gone missing,
        /// writes one backup file, prunes, then stamps the manifest under its own lock.
        /// </summary>
        private async Task SaveBackupAsync()
        {
            using (await Access.LockAsync().ConfigureAwait(false))
            {
                BackupDirectory.Refresh();
                if (!BackupDirectory.Exists)
                {
                    BackupDirectory.Create();
                }
                // The folder name is the database GUID in "N" format, upper-cased, the same name
                // GetDatabaseRepositoryPathParts returns.
                var databaseBackupDirectory = new DirectoryInfo(Path.Combine(BackupDirectory.FullName, ClientProxy.DatabaseId.ToString("N").ToUpperInvariant()));
                if (!databaseBackupDirectory.Exists)
                {
                    databaseBackupDirectory.Create();
                }
                // The file name is the UTC time with every non-digit stripped, so names sort in
                // time order; the extension follows the format chosen in OpenedAsync.
                using (var fileAccessor = GetDatabaseFileAccessor(Path.Combine(databaseBackupDirectory.FullName, Regex.Replace(DateTime.UtcNow.SerializeValue(), @"[^\d]", string.Empty) + "." + ((SerializationType == SerializationType.Xml) ? "gsxdb" : "gsjdb"))))
                {
                    if (SerializationType == SerializationType.Xml)
                    {
                        await FlatFile.SaveAsXmlAsync(fileAccessor, ClientProxy, true).ConfigureAwait(false);
                    }
                    else
                    {
                        await FlatFile.SaveAsJsonAsync(fileAccessor, ClientProxy, true).ConfigureAwait(false);
                    }
                }
                // The "*.gs?db" pattern matches both formats. Files are sorted by name, newest
                // first, and all past the retained count are deleted; with 240 retained and 241
                // files, only the oldest goes.
                foreach (var toDelete in databaseBackupDirectory.EnumerateFiles("*.gs?db").OrderByDescending(db => db.Name).Skip(_BackupsRetainedPerDatabase))
                {
                    toDelete.Delete();
                }
            }

            await LockManifestAccessAsync(async () =>
            {
                // An empty manifest yields a default tuple whose id is Guid.Empty, so nothing is
                // stamped. The time is cut to whole seconds before it is saved.
                var first = Manifest.FirstOrDefault();
                if (first.DatabaseId != Guid.Empty)
                {
                    Manifest[0] = (first.DatabaseId, DateTime.UtcNow.ApplyGranularity(TemporalGranularity.EachSecond), first.Paths);
                    await SaveManifestAsync().ConfigureAwait(false);
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// As an async void callback, it reports failures through BackupFailed so they never escape
        /// onto the timer thread.
        /// </summary>
        private async void BackupTimerCallback(object state)
        {
            try
            {
                await SaveBackupAsync().ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                OnBackupFailed(new BackgroundExceptionEventArgs(exception));
            }
            try
            {
                // The timer is one-shot, so it is re-armed only after a backup finishes and runs
                // never overlap. A timer disposed in the meantime throws ObjectDisposedException,
                // which is ignored.
                BackupTimer?.Change(BackupFrequency, Timeout.InfiniteTimeSpan);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Returns the folder name of the database whose known paths include fullPath, or null when
        /// there is no backup directory or the path is unknown.
        /// </summary>
        public string[] GetDatabaseRepositoryPathParts(string fullPath)
        {
            using (ManifestAccess.Lock())
            {
                if (BackupDirectory == null)
                {
                    return null;
                }
                var (DatabaseId, Local, Paths) = Manifest.FirstOrDefault(i => i.Paths.Any(p => p.Equals(fullPath, StringComparison.OrdinalIgnoreCase)));
                if (DatabaseId == Guid.Empty)
                {
                    return null;
                }
                return new [] { DatabaseId.ToString("N").ToUpperInvariant() };
            }
        }

        /// <summary>
        /// Returns NewDatabase for an unknown id, and also when there is no directory or it can't
        /// be created. Example: with A known at [x, y], opening A from y gives KnownDatabase and
        /// [y, x]; opening from z gives KnownDatabaseNewLocation and [z, x, y].
        /// </summary>
        public async Task<BackupManagerOpenedResponse> OpenedAsync(string fullPath, IClientProxy clientProxy)
        {

            var result = BackupManagerOpenedResponse.NewDatabase;

            await LockManifestAccessAsync(async () =>
            {
                // Without a backup folder there is no manifest to keep.
                if (BackupDirectory == null)
                {
                    return;
                }
                BackupDirectory.Refresh();
                if (!BackupDirectory.Exists)
                {
                    try
                    {
                        BackupDirectory.Create();
                    }
                    catch (DirectoryNotFoundException exception)
                    {
                        OnBackupFailed(new BackgroundExceptionEventArgs(exception));
                        return;
                    }
                    catch (UnauthorizedAccessException exception)
                    {
                        OnBackupFailed(new BackgroundExceptionEventArgs(exception));
                        return;
                    }
                }
                if (Manifest != null)
                {
                    var (DatabaseId, Local, Paths) = Manifest.FirstOrDefault(i => i.DatabaseId == clientProxy.DatabaseId);
                    if (DatabaseId == Guid.Empty)
                    {
                        (DatabaseId, Local, Paths) = (clientProxy.DatabaseId, null, new List<string> { fullPath });
                    }
                    else
                    {
                        Manifest.Remove((DatabaseId, Local, Paths));
                        if (Paths.RemoveAll(p => p.Equals(fullPath, StringComparison.OrdinalIgnoreCase)) != 0)
                        {
                            result = BackupManagerOpenedResponse.KnownDatabase;
                        }
                        else
                        {
                            result = BackupManagerOpenedResponse.KnownDatabaseNewLocation;
                        }
                        Paths.Insert(0, fullPath);
                    }
                    Manifest.Insert(0, (DatabaseId, Local, Paths));

                    // A path belongs to one database only, so it is removed from every other
                    // entry; entries left with no paths are then dropped.
                    foreach (var (otherDatabaseId, otherLocal, otherPaths) in Manifest.Skip(1))
                    {
                        otherPaths.RemoveAll(p => p.Equals(fullPath, StringComparison.OrdinalIgnoreCase));
                    }

                    Manifest.RemoveAll(mi => mi.Paths.Count == 0);

                    await SaveManifestAsync().ConfigureAwait(false);
                }
            }).ConfigureAwait(false);

            using (Access.Lock())
            {
                ClientProxy = clientProxy.WrapTarget;
                // Any extension other than .gsxdb selects JSON.
                SerializationType = new FileInfo(fullPath).Extension.Equals(".gsxdb", StringComparison.OrdinalIgnoreCase) ? SerializationType.Xml : SerializationType.Json;
            }

            // Runs after the proxy is set, so the delay uses this database's last backup time.
            ResetBackupTimer();

            return result;
        }

        /// <summary>
        /// Replaces any running timer. Example: with a one-hour frequency and a backup 20 minutes
        /// ago, the first run is due in 40 minutes; an unknown database, a missing time or an
        /// overdue backup runs at once.
        /// </summary>
        private void ResetBackupTimer()
        {
            BackupTimer?.Dispose();
            BackupTimer = null;

            if (this.ClientProxy != null && _BackupDirectory != null && _BackupFrequency > TimeSpan.Zero)
            {
                var (DatabaseId, Local, Paths) = Manifest.FirstOrDefault(i => i.DatabaseId == ClientProxy.DatabaseId);
                BackupTimer = Entanglement.TimerTimeSpanConstructor(BackupTimerCallback, null, ((DatabaseId == Guid.Empty) || (!Local.HasValue) || (((Local.Value + BackupFrequency) <= DateTime.UtcNow)) ? TimeSpan.Zero : (BackupFrequency - (DateTime.UtcNow - Local.Value))), Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// Callers must hold the manifest lock. The current file is first copied to
        /// manifest.old.json so a write that fails midway still leaves a readable fallback for
        /// LoadManifest; if the copy fails, nothing is written.
        /// </summary>
        private async Task SaveManifestAsync()
        {
            ManifestFile.Refresh();
            if (ManifestFile.Exists)
            {
                try
                {
                    ManifestFile.CopyTo(OldManifestFile.FullName, true);
                }
                catch (DirectoryNotFoundException exception)
                {
                    OnBackupFailed(new BackgroundExceptionEventArgs(new Exception(Text.BackupManagerSaveManifestDuplicateException, exception)));
                    return;
                }
                catch (FileNotFoundException exception)
                {
                    OnBackupFailed(new BackgroundExceptionEventArgs(new Exception(Text.BackupManagerSaveManifestDuplicateException, exception)));
                    return;
                }
                catch (UnauthorizedAccessException)
                {
                    return;
                }
            }

            // An IOException, such as the file being in use, is retried every 20 ms up to 500
            // times, about ten seconds in all, before failure is reported.
            var numberOfRetries = 500;
            do
            {
                try
                {
                    using (var fileStream = ManifestFile.Open(FileMode.Create, FileAccess.Write))
                    using (var streamWriter = new StreamWriter(fileStream))
                    using (var jsonTextWriter = new JsonTextWriter(streamWriter))
                    {
                        jsonTextWriter.WriteStartArray();
                        foreach (var (databaseId, local, paths) in Manifest)
                        {
                            jsonTextWriter.WriteStartObject();
                            jsonTextWriter.WritePropertyName("i");
                            jsonTextWriter.WriteValue(databaseId.SerializeValue());
                            if (local.HasValue)
                            {
                                jsonTextWriter.WritePropertyName("l");
                                jsonTextWriter.WriteValue(local.Value.SerializeValue());
                            }
                            jsonTextWriter.WritePropertyName("p");
                            jsonTextWriter.WriteStartArray();
                            foreach (var path in paths)
                            {
                                jsonTextWriter.WriteValue(path);
                            }
                            jsonTextWriter.WriteEndArray();
                            jsonTextWriter.WriteEndObject();
                        }
                        jsonTextWriter.WriteEndArray();
                    }
                    break;
                }
                catch (IOException exception)
                {
                    if (--numberOfRetries <= 0)
                    {
                        OnBackupFailed(new BackgroundExceptionEventArgs(new Exception(Text.BackupManagerSaveManifestSaveException, exception)));
                        return;
                    }
                    await Task.Delay(20).ConfigureAwait(false);
                }
            } while (true);
            // Reached only after a complete write; every earlier return leaves the old copy in
            // place.
            OldManifestFile.Delete();
        }

        /// <summary>
        /// With the proxy cleared, ResetBackupTimer disposes the timer and arms none until the next
        /// OpenedAsync.
        /// </summary>
        public void Closed()
        {
            using (Access.Lock())
            {
                ClientProxy = null;
            }
            ResetBackupTimer();
        }

        /// <summary>
        /// Lists every file in the database folder for the given path, newest creation time first.
        /// A missing folder is created, so the result is empty rather than null; null means no
        /// backup directory or an unknown path.
        /// </summary>
        public IEnumerable<FileInfo> GetRecoveryOptions(string path)
        {
            if (BackupDirectory == null)
            {
                return null;
            }
            var (DatabaseId, Local, Paths) = Manifest.FirstOrDefault(mi => mi.Paths.Any(p => p.Equals(path, StringComparison.OrdinalIgnoreCase)));
            if (DatabaseId != Guid.Empty)
            {
                var databaseBackupDirectory = new DirectoryInfo(Path.Combine(BackupDirectory.FullName, DatabaseId.ToString("N").ToUpperInvariant()));
                if (!databaseBackupDirectory.Exists)
                {
                    databaseBackupDirectory.Create();
                }
                return databaseBackupDirectory.EnumerateFiles().OrderByDescending(f => f.CreationTimeUtc);
            }
            return null;
        }
    }

}
