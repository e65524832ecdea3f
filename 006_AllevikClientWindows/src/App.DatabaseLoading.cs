/*
 * Opens a database file and returns the connection parameters for it, or null when the user gives
 * up. LoadDatabaseAsync runs on the UI dispatcher and loops. On each pass it locks the file and
 * loads it as XML or JSON. If the database has a team agent, it negotiates a sync session,
 * retrying until a deadline and then falling back to offline mode. On a password or encryption
 * error it re-prompts and calls itself again. Otherwise it offers backups one at a time and copies
 * the chosen one over the file. The static handlers wired to the team agent turn sync events into
 * toasts, throttled manual-resync offers, or a full dismount and later reconnect.
 */
using Allevik.Platform;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Allevik.Transport;
using Allevik;
using Microsoft.Shell;
using Nito.AsyncEx;

namespace Allevik.Client.Windows
{
    /// <summary>
    ///     The client Windows application.
    /// </summary>
    public partial class App : Application, ISingleInstanceApp, INotifyPropertyChanged
    {
        /// <summary>
        ///     Loads a local or remote database from its file location. Returns true if loading was successful.
        /// </summary>
        /// <param name="databasePath"></param>
        /// <param name="password"></param>
        /// <param name="loadingForPrimaryUse">
        ///     If true, this method will set up primary user interface elements. Only specify false if this method
        ///     is being used for programmatic synchronization.
        /// </param>
        public static async Task<ConnectionParameters> LoadDatabaseAsync(string databasePath, SecureString password = null, bool loadingForPrimaryUse = true)
        {
            // Calls from another thread re-enter through the dispatcher, so every later step
            // (splash windows, dialogs, the MRU list) runs on the UI thread. Invoke returns the
            // inner Task, which is then awaited.
            if (!Current.Dispatcher.CheckAccess()) return await Current.Dispatcher.Invoke(() => LoadDatabaseAsync(databasePath, password, loadingForPrimaryUse));

            // Declared outside the loop so the catch blocks can dispose it and the next pass can
            // replace it.
            FileAccessor fileAccessor = null;
            // have to establish this first so that it remains enumerable through reiterations!
            IEnumerable<FileInfo> attemptingBackups = null;
            // Stays null unless a pass reaches the end of the try block with a live client proxy.
            // A null value makes the method fall through to the backup prompts.
            ConnectionParameters result = null;
            while (true)
            {
                // Both flags are reset on every pass. Either one ends the method with a fresh
                // recursive call after the try/catch.
                var retryConnection = false;
                var convertToLocal = false;
                try
                {
                    // Falls back to the same path with ".temp" appended. Later steps, such as the
                    // extension check and the file's write time, still use the plain databasePath.
                    if (File.Exists(databasePath)) fileAccessor = new FileAccessor(databasePath, password);
                    else if (File.Exists(databasePath + ".temp")) fileAccessor = new FileAccessor(databasePath + ".temp", password);
                    else throw new FileNotFoundException("Database not found", databasePath);
                    // The lock is taken before loading. Every failure path below disposes the
                    // accessor, and the next attempt creates a new one.
                    fileAccessor.AcquireLock();
                    // Each pass builds a new transaction stack, so a retry never reuses the one
                    // from a failed pass.
                    Transactor transactor = await new Core().StartFlowStackAsync();
                    var clientProxyConfiguration = CreateClientProxyConfiguration();
                    // The lambda captures the configuration object, so DatabaseSettings is read
                    // whenever the loader invokes the callback, not now.
                    clientProxyConfiguration.ConnectExtensionTransactorsAsync = loadedTransactor => ConnectExtensionTransactorsAsync(loadedTransactor, databasePath, clientProxyConfiguration.DatabaseSettings);
                    LoadDatabaseSplashWindow splash = null;
                    // Programmatic synchronization loads show no splash. Only primary loads get
                    // visual feedback.
                    if (loadingForPrimaryUse)
                    {
                        splash = new LoadDatabaseSplashWindow();
                        splash.Show();
                    }
                    LoadedClientProxy loadedClientProxy;
                    IClientProxy clientProxy;
                    try
                    {
                        // The format is chosen by extension alone: ".gsxdb" in any letter case
                        // loads as XML, and every other extension loads as JSON.
                        if (new FileInfo(databasePath).Extension.Equals(".gsxdb", StringComparison.OrdinalIgnoreCase)) loadedClientProxy = await FlatFile.LoadXmlAsync(fileAccessor, transactor, clientProxyConfiguration);
                        else loadedClientProxy = await FlatFile.LoadJsonAsync(fileAccessor, transactor, clientProxyConfiguration);
                        clientProxy = loadedClientProxy.ClientProxy;
                    }
                    finally
                    {
                        // Runs in finally, so the splash closes even when loading throws into the
                        // outer catch.
                        splash?.Close();
                    }
                    // The team-sync block runs only when the loaded proxy has a
                    // TeamAgentTransactor registered. For a purely local database this lookup
                    // yields no match and the block is skipped.
                    if (await clientProxy.ChangeApplicationListener.GetRegistrarAsync<TeamAgentTransactor>() is TeamAgentTransactor teamAgentTransactor)
                    {
                        if (loadingForPrimaryUse)
                        {
                            // Stays false only when a fatal error ends the loop. An expired
                            // deadline switches to offline mode and sets it true.
                            var connectionSucceeded = false;
                            var teamSplashWindow = new TeamSplashWindow();
                            teamSplashWindow.Show();
                            try
                            {
                                // Set by error cases that the user must resolve. It stops the
                                // retry loop and skips the offline fallback.
                                var fatalAttempt = false;
                                // The retry loop keeps trying until ten seconds have passed since
                                // this point, whatever the number of attempts.
                                var negotiationTimeout = DateTime.UtcNow.AddSeconds(10);
                                var negotiationMessages = new[] { "Still Trying to Connect", "We May Have to Work Offline", "I Will Stop Trying Soon" };
                                var queuedMessages = new[] { "Grindstone Sync is a Little Busy", "We're in a Queue to Log In", "Don't Worry, This Won't Take Long" };
                                // Starts at -1 so the first pre-increment selects index 0. One
                                // counter serves both message arrays: attempts 0 to 3 show
                                // messages 0, 1, 2, 0. A negotiation failure followed by a queue
                                // failure shows negotiation message 0 and then queue message 1.
                                var negotiationAttempts = -1;
                                // The handlers are attached before the first StartSessionAsync
                                // call, so events raised while the session starts already reach
                                // them. They are detached only in the failure teardown below.
                                teamAgentTransactor.ChangesApplicationRejected += TeamAgentTransactor_ChangesApplicationRejected;
                                teamAgentTransactor.CommunicationError += TeamAgentTransactor_CommunicationError;
                                teamAgentTransactor.EnteredTransientOfflineMode += TeamAgentTransactor_EnteredTransientOfflineMode;
                                teamAgentTransactor.ExitedTransientOfflineMode += TeamAgentTransactor_ExitedTransientOfflineMode;
                                teamAgentTransactor.SessionSuperseded += TeamAgentTransactor_SessionSuperseded;
                                teamAgentTransactor.SynchronizationReacquisitionFinished += TeamAgentTransactor_SynchronizationReacquisitionFinished;
                                teamAgentTransactor.SynchronizationReacquisitionStarted += TeamAgentTransactor_SynchronizationReacquisitionStarted;
                                while (!fatalAttempt && DateTime.UtcNow < negotiationTimeout)
                                {
                                    try
                                    {
                                        // The argument is true when the configuration carries no
                                        // BackgroundSaved time.
                                        var agentSessionStarted = await teamAgentTransactor.StartSessionAsync(clientProxyConfiguration.BackgroundSaved is null);
                                        if (agentSessionStarted.ResyncWasRequired)
                                        {
                                            // Resync reports are sent only from non-stable builds,
                                            // and only when a rejection exception exists.
                                            if (!IsStableRelease && agentSessionStarted.RejectionException is not null) await ReportResyncAsync(teamAgentTransactor, agentSessionStarted.RejectionException);
                                            await ShowToastAsync("Grindstone Resynchronized", "I had to renegotiate with Grindstone Sync. Sorry about the delay.", typeof(GrindstoneTeamLogo), null, false);
                                        }
                                        teamSplashWindow.StatusText = "Connected! Catching up...";
                                        if (agentSessionStarted.RejectionException is not null && agentSessionStarted.ResyncWasRequired) LogException(agentSessionStarted.RejectionException);
                                        // Pending changes are processed before the session counts
                                        // as connected. If this throws, the attempt is treated
                                        // like any other failed attempt.
                                        await clientProxy.ProcessPendingChangesAsync();
                                        connectionSucceeded = true;
                                        break;
                                    }
                                    catch (Exception ex)
                                    {
                                        LogException(ex);
                                        // Errors without a ClientErrorException in their chain
                                        // take the else branch, which waits one second.
                                        // ClientError values not listed in the switch set no
                                        // message, no delay and no fatal flag, so the loop tries
                                        // again at once until the deadline.
                                        var clientErrorEx = ex.FindException<ClientErrorException>();
                                        if (clientErrorEx is not null)
                                        {
                                            switch (clientErrorEx.ClientError)
                                            {
                                                case ClientError.Negotiation:
                                                case ClientError.Timeout:
                                                    // Negotiation and timeout failures are transient:
                                                    // the status text rotates and the loop waits three
                                                    // seconds before the next attempt.
                                                    teamSplashWindow.StatusText = negotiationMessages[++negotiationAttempts % negotiationMessages.Length];
                                                    await Task.Delay(3000);
                                                    break;
                                                case ClientError.Queued:
                                                    teamSplashWindow.StatusText = queuedMessages[++negotiationAttempts % queuedMessages.Length];
                                                    await Task.Delay(3000);
                                                    break;
                                                // Each case from here down shows a dialog and sets
                                                // fatalAttempt. No offline fallback follows, and the
                                                // proxy is torn down after the loop.
                                                case ClientError.AccessDenied:
                                                    MessageDialog.Present(teamSplashWindow, "Umm, this is a little embarrassing, but Grindstone Sync and I are no longer on good terms.", "Grindstone Sync Access Denied", MessageBoxImage.Error);
                                                    fatalAttempt = true;
                                                    break;
                                                case ClientError.SubscriptionInoperative:
                                                    MessageDialog.Present(teamSplashWindow, "Umm, this is a little embarrassing, but Grindstone Sync said your subscription has been revoked. Maybe talk to your team's admin about this, or contact Valdeno Support?", "Grindstone Sync Access Denied", MessageBoxImage.Error);
                                                    // If the user says yes, retryConnection is set.
                                                    // After the teardown the whole load starts again
                                                    // from the top, which reopens the file and
                                                    // negotiates again.
                                                    if (MessageDialog.Present(teamSplashWindow, "If your Grindstone Sync subscription was disabled due to non-payment, you will need to enter credit card information on the Valdeno website to reactivate it. Reactivation will occur instantly so you can get right back to work.\r\n\r\nWould you like me to take you to the web page where you can do that?", "Reactivate Subscription?", MessageBoxImage.Question) == MessageBoxResult.Yes)
                                                    {
                                                        OpenDocument("https://www.valdeno.example/account/cardsOnFile");
                                                        MessageDialog.Present(teamSplashWindow, "Click OK when you've got your credit card squared away and you're ready to give connecting to Grindstone Sync another shot.", "Let Me Know You're Done", MessageBoxImage.Asterisk);
                                                        retryConnection = true;
                                                    }
                                                    fatalAttempt = true;
                                                    break;
                                                case ClientError.SubscriptionMismatch:
                                                    MessageDialog.Present(teamSplashWindow, "Umm, this is a little embarrassing, but Grindstone Sync said you specifically have been expressly denied access. Maybe talk to your team's admin about this?", "Grindstone Sync Access Denied", MessageBoxImage.Error);
                                                    fatalAttempt = true;
                                                    break;
                                                case ClientError.SubscriptionLimitMet:
                                                    MessageDialog.Present(teamSplashWindow, "Grindstone Sync just reported that its license from Valdeno won't permit any more people to connect. Maybe talk to your team's admin about this?", "Grindstone Sync Access Denied", MessageBoxImage.Error);
                                                    fatalAttempt = true;
                                                    break;
                                                case ClientError.NonspecificCommunicationFailure:
                                                case ClientError.VersionMismatch:
                                                    MessageDialog.Present(teamSplashWindow, "Something's wrong with my connection to Grindstone Sync. I think you need to let your team's admin know, and maybe even contact Valdeno Support.", "Grindstone Sync Protocol Failure", MessageBoxImage.Error);
                                                    fatalAttempt = true;
                                                    break;
                                            }
                                            // Conversion is not offered when a retry was
                                            // requested. A yes on the reactivation prompt for
                                            // SubscriptionInoperative therefore suppresses this
                                            // question.
                                            if (!retryConnection)
                                            {
                                                var error = clientErrorEx.ClientError;
                                                // Only these three permission errors lead to the
                                                // offer to convert to a local database. Protocol and
                                                // licence-limit errors do not.
                                                if (error is ClientError.SubscriptionMismatch or ClientError.SubscriptionInoperative or ClientError.AccessDenied)
                                                    if (MessageDialog.Present(teamSplashWindow, "Since it would appear we've lost permission to connect to Grindstone Sync, would you like me to convert this database to a local one so that you can still access its data and use it by itself on this device?", "Convert to Local Database?", MessageBoxImage.Question) == MessageBoxResult.Yes)
                                                        convertToLocal = true;
                                            }
                                        }
                                        else
                                        {
                                            teamSplashWindow.StatusText = negotiationMessages[++negotiationAttempts % negotiationMessages.Length];
                                            await Task.Delay(1000);
                                        }
                                    }
                                }
                                // Reached when the deadline ran out without a fatal error. The
                                // database opens offline and the load still counts as a success.
                                if (!connectionSucceeded && !fatalAttempt)
                                {
                                    // The timestamp passed for offline mode is the stored
                                    // BackgroundSaved value or, without one, the file's last write
                                    // time in UTC, rounded by ApplyGranularity.
                                    await teamAgentTransactor.StartOfflineAsync(clientProxy.PersonId, (clientProxyConfiguration.BackgroundSaved ?? new FileInfo(databasePath).LastWriteTimeUtc).ApplyGranularity(TemporalGranularity.SecondDividend), true);
                                    await clientProxy.ProcessPendingChangesAsync();
                                    connectionSucceeded = true;
                                }
                            }
                            finally
                            {
                                // The team splash is closed whether the loop ended by success,
                                // fatal error or exception.
                                teamSplashWindow.Close();
                            }
                            // True only after a fatal error. The proxy and core are disconnected,
                            // every handler attached above is removed, and the file lock is
                            // released.
                            if (!connectionSucceeded)
                            {
                                await clientProxy.DisconnectAsync(true);
                                // Nulling the proxy skips the MRU update and the result below, so
                                // this pass returns null unless a retry or conversion was chosen.
                                clientProxy = null;
                                var coreTransactor = await teamAgentTransactor.GetRegistrarAsync<Core>();
                                await coreTransactor.DisconnectAsync(DisconnectReason.ClientDisconnectingGracefully);
                                teamAgentTransactor.ChangesApplicationRejected -= TeamAgentTransactor_ChangesApplicationRejected;
                                teamAgentTransactor.CommunicationError -= TeamAgentTransactor_CommunicationError;
                                teamAgentTransactor.EnteredTransientOfflineMode -= TeamAgentTransactor_EnteredTransientOfflineMode;
                                teamAgentTransactor.ExitedTransientOfflineMode -= TeamAgentTransactor_ExitedTransientOfflineMode;
                                teamAgentTransactor.SessionSuperseded -= TeamAgentTransactor_SessionSuperseded;
                                teamAgentTransactor.SynchronizationReacquisitionFinished -= TeamAgentTransactor_SynchronizationReacquisitionFinished;
                                teamAgentTransactor.SynchronizationReacquisitionStarted -= TeamAgentTransactor_SynchronizationReacquisitionStarted;
                                fileAccessor.Dispose();
                                // An empty backup sequence makes the backup search after the catch
                                // blocks stop on its first check. A sync refusal therefore never
                                // offers to restore a backup.
                                attemptingBackups = Utilities.CreateEnumerable(Array.Empty<FileInfo>());
                            }
                        }
                        else await teamAgentTransactor.StartOfflineAsync();
                    }
                    if (clientProxy is not null)
                    {
                        if (loadingForPrimaryUse)
                        {
                            // Any existing entry for this path, in any letter case, is removed
                            // before the path is inserted at index 0. The list never holds a
                            // duplicate of the path, and the path moves to the front.
                            Configuration.DatabaseMru.RemoveAll(existing => existing.Equals(databasePath, StringComparison.InvariantCultureIgnoreCase));
                            Configuration.DatabaseMru.Insert(0, databasePath);
                            foreach (var msg in loadedClientProxy.ViewTunerOperations)
                            {
                                await ShowToastAsync("Views Automatically Tuned", msg, typeof(Graphics.Icons.QuickView), 0);
                            }
                        }
                        // The accessor passes to the caller inside the result. The lock is kept,
                        // not disposed, on this success path.
                        result = new ConnectionParameters { ClientProxy = clientProxy, DatabasePassword = password, FileAccessor = fileAccessor, FileAccessorError = FileAccessorError.Success, LocalDatabasePath = databasePath };
                    }
                }
                catch (FileNotFoundException)
                {
                    // A missing file is reported, and control then reaches the backup prompts
                    // below, which may restore a copy to this path.
                    fileAccessor?.Dispose();
                    MessageDialog.Present("There is not a file at that location, or it is at least not currently accessible.", "Cannot Open Database");
                }
                catch (Exception ex)
                {
                    fileAccessor?.Dispose();
                    // Looks for a FileAccessorException in the thrown exception. Other exceptions
                    // get the generic message in the else branch.
                    var fileAccessorEx = ex.FindException<FileAccessorException>();
                    if (fileAccessorEx is not null)
                    {
                        switch (fileAccessorEx.Error)
                        {
                            case FileAccessorError.FatalValidationFailure:
                            case FileAccessorError.NonfatalValidationFailure:
                                // When a visible window exists, it is sized before the password
                                // dialog is shown over it. The two branches differ only in the
                                // owner passed.
                                if (Current.GetVisibleWindow() is Window validationWindow)
                                {
                                    validationWindow.AssumeWindowSize();
                                    var enteredPassword = PasswordDialog.Present(validationWindow, fileAccessorEx.Error == FileAccessorError.NonfatalValidationFailure);
                                    // A cancelled password dialog breaks out of the switch. No
                                    // recursive load happens, and control falls to the backup
                                    // prompts.
                                    if (enteredPassword is null) break;
                                    // Retries by recursion with the newly entered password. That
                                    // call's result is returned directly, leaving this loop and
                                    // its backup state behind.
                                    return await LoadDatabaseAsync(databasePath, enteredPassword, loadingForPrimaryUse);
                                }
                                else
                                {
                                    var enteredPassword = PasswordDialog.Present(null, fileAccessorEx.Error == FileAccessorError.NonfatalValidationFailure);
                                    if (enteredPassword is null) break;
                                    return await LoadDatabaseAsync(databasePath, enteredPassword, loadingForPrimaryUse);
                                }

                            // The file opened without needing the password given. A yes reloads by
                            // recursion with no password, and any other answer falls to the backup
                            // prompts.
                            case FileAccessorError.NoValidationFailureButExpectedEncryption:
                                if (Current.GetVisibleWindow() is Window encryptionWindow)
                                {
                                    encryptionWindow.AssumeWindowSize();
                                    if (MessageDialog.Present(encryptionWindow, "I tried to open this file with the password you gave me, but it looks like it's actually not encrypted. Would you like to try opening it without a password?", "Excpected an Encrypted Database", MessageBoxImage.Question) != MessageBoxResult.Yes) break;
                                    return await LoadDatabaseAsync(databasePath, loadingForPrimaryUse: loadingForPrimaryUse);
                                }
                                else
                                {
                                    if (MessageDialog.Present("I tried to open this file with the password you gave me, but it looks like it's actually not encrypted. Would you like to try opening it without a password?", "Excpected an Encrypted Database", MessageBoxImage.Question) != MessageBoxResult.Yes) break;
                                    return await LoadDatabaseAsync(databasePath, loadingForPrimaryUse: loadingForPrimaryUse);
                                }

                            default:
                                LogException(ex);
                                MessageDialog.Present($"I could not open this database for a reason I do not quite understand. I was given this error code: {fileAccessorEx.Error}{Environment.NewLine}{Environment.NewLine}Technical Details:{Environment.NewLine}{Environment.NewLine}{ex.GetDetails()}", "Cannot Open Database");
                                break;
                        }
                    }
                    else
                    {
                        LogException(ex);
                        MessageDialog.Present($"I could not open this database for a reason I do not quite understand.{Environment.NewLine}{Environment.NewLine}Technical Details:{Environment.NewLine}{Environment.NewLine}{ex.GetDetails()}", "Cannot Open Database");
                    }
                }
                // Conversion runs before the reload, so the recursive call opens the file after
                // conversion.
                if (convertToLocal) await ConvertToLocalDatabaseAsync((databasePath, password));
                if (retryConnection || convertToLocal) return await LoadDatabaseAsync(databasePath, password, loadingForPrimaryUse);
                // A successful pass returns here. Every later line belongs to the recovery path.
                if (result is not null) return result;
                // GetRecoveryOptions is called once per invocation, the first time a pass fails. A
                // null return ends the search.
                if (attemptingBackups is null)
                {
                    attemptingBackups = BackupManager.GetRecoveryOptions(databasePath);
                    if (attemptingBackups is null) break;
                }
                // Reaching the end of the sequence ends the loop, and the method returns the null
                // result.
                var backupForAttempt = attemptingBackups.FirstOrDefault();
                if (backupForAttempt is null) break;
                // Each failed pass wraps the stored sequence in another Skip(1). With three
                // options, the passes offer options 1, 2 and 3 in turn, and then the search stops.
                attemptingBackups = attemptingBackups.Skip(1);
                // Declining a backup stops the search entirely. The options that follow are not
                // offered.
                if (!PromptForBackup(new FileInfo(databasePath), backupForAttempt)) break;
                // The backup overwrites the database file, and the loop opens it again on the next
                // pass.
                backupForAttempt.CopyTo(databasePath, true);
            }
            return result;
        }

        /// <summary>
        /// An async void event handler, so a throw here is not observed by the code that raised the
        /// event.
        /// </summary>
        private static async void TeamAgentTransactor_ChangesApplicationRejected(object sender, ChangesApplicationRejectedEventArgs e)
        {
            if (e.Exception is not null)
                LogException(e.Exception);
            // Rejections with an empty change set are only logged. The toast shows the reason's
            // enum name turned from Pascal case into a phrase.
            if (!e.ChangeSet.IsEmpty)
                await ShowToastAsync("Grindstone Sync Rejected Your Changes", $"The reason given by the server is: {e.Reason.ToString().FromPascalCaseToPhrase()}.", typeof(GrindstoneTeamLogo), 10000).ConfigureAwait(false);
            // A manual resync is offered only while the sender still has an active session, and
            // OfferManualResetAsync throttles it further.
            if (sender is TeamAgentTransactor { IsSessionActive: true }) await OfferManualResetAsync().ConfigureAwait(false);
        }

        /// <summary>
        ///     Manually re-synchronizes
        /// </summary>
        /// <param name="owner"></param>
        public static Task ManualResyncAsync(Window owner = null) => Current.Dispatcher.SmartInvoke(async () =>
        {
            // Without an explicit owner, the first open MainWindow is used. The owner may be null
            // when none is open.
            owner ??= Current.Windows.OfType<MainWindow>().FirstOrDefault();
            if (owner?.WindowState is WindowState.Minimized) owner.WindowState = WindowState.Normal;
            // The timestamp is set before the dialog appears. A throttled offer arriving while
            // this dialog is open then counts from now and is skipped.
            lastManualResyncOffered = DateTime.UtcNow;
            // require: true is passed to this lookup and to the one before
            // ResetSynchronizationAsync.
            var teamAgentTransactor = await ClientProxy.ChangeApplicationListener.GetRegistrarAsync<TeamAgentTransactor>(require: true);
            // A session that is not active only gets an error dialog. No reset is attempted.
            if (!teamAgentTransactor.IsSessionActive)
                MessageDialog.Present(owner, "This function requires an active session with Grindstone Sync.", "Cannot Resync Now", MessageBoxImage.Error);
            else if (MessageDialog.Present(owner, "Manually resynchronizing your local database might clear up any synchronization issues you have been having. However, changes you have made since any recent synchronization issues started might be lost.\r\n\r\nWould you like to resynchronize your local database now?", "Resynchronize with Grindstone Sync?", MessageBoxImage.Question, allowCancel: true) == MessageBoxResult.Yes)
            {
                await ShowToastAsync("Grindstone Resynchronizing", "Please wait a moment while I reset synchronization.", typeof(GrindstoneTeamLogo));
                var transactor = await ClientProxy.ChangeApplicationListener.GetRegistrarAsync<TeamAgentTransactor>(require: true);
                await transactor.ResetSynchronizationAsync();
                // The method waits until the proxy has processed the changes pending after the
                // reset, then records the time again. The five-minute window below is measured
                // from completion.
                await ClientProxy.WaitForPendingChangesProcessedAsync();
                lastManualResyncOffered = DateTime.UtcNow;
                await HideToastsAsync("Grindstone Resynchronizing");
                MessageDialog.Present(owner, "Please check to see if anything you've done lately didn't seem to stick and do it again. Sorry for the inconvenience.", "Synchronization Reset Complete", MessageBoxImage.Information);
            }
        }, DispatcherPriority.Send);

        private static async Task OfferManualResetAsync()
        {
            // The lock serializes offers. A second error that arrives while the dialog is open
            // waits here and then sees the new timestamp. An offer made at minute 0 skips an error
            // at minute 3 and prompts again for one at minute 6.
            using (await offerManualResyncAccess.LockAsync().ConfigureAwait(false))
                if (lastManualResyncOffered + TimeSpan.FromMinutes(5) < DateTime.UtcNow)
                    await ManualResyncAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// An async void handler, like the rejection handler. It logs the error, shows its message
        /// and type name, and offers a throttled resync while the session is active.
        /// </summary>
        private static async void TeamAgentTransactor_CommunicationError(object sender, CommunicationErrorEventArgs e)
        {
            LogException(e.Exception);
            await ShowToastAsync("Grindstone Sync Communication Error", $"{e.Exception.Message} ({e.Exception.GetType().Name})", typeof(GrindstoneTeamLogo), 10000).ConfigureAwait(false);
            if (sender is TeamAgentTransactor { IsSessionActive: true }) await OfferManualResetAsync().ConfigureAwait(false);
        }

        private static void TeamAgentTransactor_EnteredTransientOfflineMode(object sender, EventArgs e)
        {
            // The toast work is queued on the thread pool so the raising thread is not blocked. It
            // is skipped if a toast with the same title is already visible.
            ThreadPool.QueueUserWorkItem(async state =>
            {
                var toastVisible = await IsToastVisibleAsync("Grindstone Sync Connection Lost").ConfigureAwait(false);
                if (!toastVisible)
                    await ShowToastAsync("Grindstone Sync Connection Lost", "I'm going to try to reestablish our connection. You can continue working.", typeof(GrindstoneTeamLogo), 10000).ConfigureAwait(false);
            });
        }

        private static void TeamAgentTransactor_ExitedTransientOfflineMode(object sender, ExitedTransientOfflineModeEventArgs e)
        {
            // Same pattern as the offline-entered handler. It reports that the connection was
            // restored, unless that toast is already showing.
            ThreadPool.QueueUserWorkItem(async state =>
            {
                var toastVisible = await IsToastVisibleAsync("Grindstone Sync Connection Restored").ConfigureAwait(false);
                if (!toastVisible)
                    await ShowToastAsync("Grindstone Sync Connection Restored", "I have restored our connection and synchronization.", typeof(GrindstoneTeamLogo), 10000).ConfigureAwait(false);
            });
        }

        /// <summary>
        /// Reports whether any visible window's visual tree contains the team-negotiating resource
        /// string. The window search runs through the dispatcher because WPF windows belong to the
        /// UI thread.
        /// </summary>
        private static async Task<bool> IsNegotiatingWithTeamAsync()
        {
            var isNegotiatingWithTeam = false;
            await Current.Dispatcher.SmartInvoke(() => isNegotiatingWithTeam = Current.Windows.OfType<Window>().Any(window => window.IsVisible && window.HasMatchingStringInVisualTree(Current.FindResource(ResourceKeys.TeamNegotiatingString) as string))).ConfigureAwait(false);
            return isNegotiatingWithTeam;
        }

        private static void TeamAgentTransactor_SessionSuperseded(object sender, EventArgs e)
        {
            ThreadPool.QueueUserWorkItem(async threadState =>
            {
                // A superseded session that is reported while negotiation text is on screen is
                // ignored.
                if (await IsNegotiatingWithTeamAsync().ConfigureAwait(false)) return;
                try
                {
                    // The database is dismounted, all windows are closed and the configuration is
                    // saved before the reconnect timer starts, so nothing is left running against
                    // the old session.
                    await DismountDatabaseAsync(true);
                    CloseAllWindows();
                    Configuration.SaveTo(ConfigurationPath);
                    // The timer fires at once and then every 250 ms. Each tick returns early until
                    // the user's idle time is at most a quarter second, so the reconnect question
                    // waits until the user is active again.
                    ReconnectTimer = new Timer(async timerState =>
                    {
                        try
                        {
                            if (GetUserIdleTime() > TimeSpan.FromSeconds(0.25)) return;
                            // The timer is disposed before the dialog opens, so the prompt appears
                            // once. A tick already running can still reach this point.
                            ReconnectTimer?.Dispose();
                            ReconnectTimer = null;
                            var resume = false;
                            await Current.Dispatcher.SmartInvoke(() =>
                            {
                                var splash = new SplashWindow();
                                splash.Show();
                                // MessageBoxResult.No is passed as the default. Only an explicit
                                // yes sets resume.
                                resume = MessageDialog.Present(splash, "You connected to Grindstone Sync from another device, so my connection was suspended.\r\n\r\nWould you like me to reconnect to Grindstone Sync now?", "Grindstone Sync Disconnected", MessageBoxImage.Question, MessageBoxResult.No, true) == MessageBoxResult.Yes;
                                splash.Close();
                            });
                            // The argument is the inverse of resume: true when the user declined
                            // the reconnect.
                            await InitializeInterfaceAsync(!resume);
                        }
                        catch (Exception ex)
                        {
                            DisplayException(ex);
                        }
                    }, null, 0, 250);
                }
                catch (Exception ex)
                {
                    DisplayException(ex);
                }
            });
        }
        
        /// <summary>
        /// The returned task is discarded, so this handler never waits for the toast and never sees
        /// its exceptions.
        /// </summary>
        private static void TeamAgentTransactor_SynchronizationReacquisitionFinished(object sender, EventArgs e) => _ = ShowToastAsync("Grindstone Resynchronized", "I had to renegotiate with Grindstone Sync. You might need to manually resume timing your work.", typeof(GrindstoneTeamLogo), 15000);

        private static async void TeamAgentTransactor_SynchronizationReacquisitionStarted(object sender, SynchronizationReacquisitionStartedEventArgs e)
        {
            // The change-set rejection exception takes priority. The portable one is used only
            // when it is null, and with neither there is nothing to log or report.
            if ((e.ChangeSetRejectionException ?? e.PortableChangeSetRejectionException) is Exception ex)
            {
                LogException(ex);
                if (!IsStableRelease && sender is TeamAgentTransactor teamAgentTransactor) await ReportResyncAsync(teamAgentTransactor, ex);
            }
            // A null duration is passed here. ManualResyncAsync hides a toast with this same title
            // by name once its reset finishes.
            await ShowToastAsync("Grindstone Resynchronizing", "Your last command failed, which has shown that synchronization was lost. Please wait a moment while I reacquire it.", typeof(GrindstoneTeamLogo), null).ConfigureAwait(false);
        }
    }
}
