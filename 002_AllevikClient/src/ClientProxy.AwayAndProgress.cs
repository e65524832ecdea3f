/*
 * Tracks whether the current person is away and sends out the change sets that result.
 * SetUserIsAwayAsync flips the away flag under the entity lock and raises the property
 * notification. It then routes to SetUserIdleAsync or SetUserActiveAsync before firing the left or
 * returned event. SetUserIdleAsync builds a change set for the away period and hands it to
 * ShowChangeSetProgressAsync. That method either sends the change set in parts through an active
 * transactor session while reporting busy progress, or applies it through the listener.
 * StartRealTimeTimerAsync may succeed only once, not after shutdown begins, and seeds the away
 * flag from a snapshot.
 */
using Nito.AsyncEx;
using Nito.AsyncEx.Synchronous;
using Allevik;
using Allevik.Client.Localization;
using Allevik.Entities;
using Allevik.Transport;
using System;
using System.ComponentModel;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Allevik.Client
{
    public sealed partial class ClientProxy : IClientProxy, IWrapped<ClientProxy>, INotifyPropertyChanged
    {
        public async Task SetUserIdleAsync(DateTime? wentAway = null)
        {
            // Any pending change round trip finishes before the away change set is built.
            await this.WaitForChangesRoundtripAsync().ConfigureAwait(false);
            var changeSet = await this.ApplyTimedPeriodsUpdatesDueToReturnFromAwayAsync(wentAway).ConfigureAwait(false);
            // Null when the away time is already recorded.
            if (changeSet == null)
                return;
            // Sending runs on the thread pool, but the caller still awaits it, so failures from
            // ShowChangeSetProgressAsync reach the caller.
            await Task.Run(async delegate {
                await this.ShowChangeSetProgressAsync(
                    changeSet,
                    "Share Preferences with TimeKeeper").ConfigureAwait(false);
            }).ConfigureAwait(false);
        }

        /// <param name="keepAway">An away user stays away: only a return that activity shows marks them present.</param>
        private async Task SetUserIsAwayAsync(bool value, bool keepAway)
        {
            // Returns early when the value is unchanged, so no property notification or change set
            // is produced twice. The read and the set are one step under the entity lock, so a pass
            // applying an away change set can't fall between them and be undone here.
            var changed = false;
            await this.LockEntityAccessAsync(() =>
            {
                // changed is true only when the value differs and the call would not mark an away
                // user present while keepAway is set. For example, an away user with keepAway true
                // and value false leaves changed false.
                if (changed = this._UserIsAway != value && !(this._UserIsAway && keepAway))
                    this._UserIsAway = value;
            }).ConfigureAwait(false);
            if (!changed)
                return;
            this.OnPropertyChanged(nameof(ClientProxy.UserIsAway));
            // Going away backdates the start by AwayOnIdleDuration: with a five-minute duration,
            // the user counts as away from five minutes before now.
            if (value)
                await this.SetUserIdleAsync(DateTime.UtcNow - this.AwayOnIdleDuration).ConfigureAwait(false);
            else
                await this.SetUserActiveAsync().ConfigureAwait(false);
            // The left or returned event is raised only after the change set work has finished.
            if (value)
            {
                OnUserLeft(new EventArgs());
            }
            else
            {
                OnUserReturned(new UserReturnedEventArgs(UserLastReturned));
            }
        }

        private async Task ShowChangeSetProgressAsync(ChangeSet changeSet, string busyStatus)
        {
            var transactor = await this.ChangeApplicationListener.GetRegistrarAsync<TeamAgentTransactor>(null, false).ConfigureAwait(false);
            if (transactor?.IsSessionActive ?? false)
            {
                var changeSets = changeSet.Split(100);
                var step = 0;
                // The extra step keeps progress below 1 while sending: three parts give steps 4
                // and progress 0.25, 0.5 and 0.75.
                var steps = changeSets.Length + 1;
                try
                {
                    foreach (var step_changeSet in changeSets)
                    {
                        this.BusyStatus = string.Format(busyStatus, (object)++step, (object)steps);
                        this.BusyProgress = (double)step / (double)steps;
                        await transactor.SendChangeApplicationAsync(step_changeSet).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    // A send failure is rewrapped with a localized message that names busyStatus,
                    // and the original is kept as the inner exception.
                    throw new FunctionalException(ex.Message, string.Format(Localization.Text.UnexpectedErrorWhile, (object)busyStatus), ex);
                }
                finally
                {
                    // Cleared on success and failure alike, so no stale progress stays shown.
                    this.BusyStatus = null;
                    this.BusyProgress = null;
                }
            }
            else
                await this.ChangeApplicationListener.ApplyChangesAsync(changeSet, false).ConfigureAwait(false);
        }

        public async Task StartRealTimeTimerAsync()
        {
            if (this.RealTimeTimer != null)
                throw new InvalidOperationException(Localization.Text.ClientProxyStartRealTimeTimerAlreadyStartedException);
            if (this.IsShuttingDown)
                throw new InvalidOperationException(Localization.Text.ClientProxyStartRealTimeTimerAfterShutdownException);
            var frame = await this.ChangeApplicationListener.SnapshotAsync().ConfigureAwait(false);
            // Set on the field directly, so no UserIsAway notification is raised for this initial
            // value.
            this._UserIsAway = (frame.People[this.PersonId].WentAway.HasValue);
            // Armed only once the field holds it, since each tick re-arms it through the field.
            this.RealTimeTimer = Entanglement.TimerIntConstructor(RealTimeTimerCallback, null, Timeout.Infinite, Timeout.Infinite);
            // A due time of 0 with an infinite period fires the callback once, right away.
            this.RealTimeTimer.Change(0, Timeout.Infinite);
        }
    }
}
