/*
 * Applies a change set to the transactor and tells registrants the outcome. ApplyChangesAsync
 * checks the set, then runs HandleApplyChangesAsync under the stability lock. That method
 * processes the changes under a data write lock. It then either passes the set to the registrar
 * or, when there is none, announces it through ChangesAppliedAsync. Any failure becomes a
 * ChangeSetRejectedException, is reported through ChangeApplicationRejectedAsync, and is rethrown.
 * The shared PreventRegistrantNotificationOnNextChangesetApplication flag turns off the fan-out to
 * registrants in both announcing methods.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Nito.AsyncEx;
using Allevik.Entities;
using Allevik.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Allevik
{
    public abstract partial class Transactor
    {
        public async Task ApplyChangesAsync(ChangeSet changeSet, bool preventRegistrantNotification = false)
        {
            if (changeSet.IsEmpty)
                return;

            // Picks the first period that stops timing without also updating its end. For example,
            // stop-timing {A, B} with end-updated {A} yields B. A null stop-timing list yields the
            // default Guid, so nothing is rejected.
            var stoppedPeriodId = changeSet.PeriodsStopTiming?.FirstOrDefault(_ => !changeSet.PeriodsEndUpdated.Contains(_)) ?? default(Guid);
            if (stoppedPeriodId != default(Guid))
                throw new ChangeSetRejectedException(this, ChangeSetRejectionReason.CannotStopTimingAPeriodAndNotUpdateEnd,
                                                           message: string.Format(Text.CannotStopTimingAPeriodAndNotUpdateEnd, stoppedPeriodId),
                                                           offendingEntityKey: stoppedPeriodId);

            await this.StabilityLockFlowStackAsync(async () =>
            {
                // The flag is set inside the lock and cleared in the finally block, so suppression
                // covers only this application, even when handling throws.
                if (preventRegistrantNotification)
                    this.PreventRegistrantNotificationOnNextChangesetApplication = true;

                try
                {
                    await this.HandleApplyChangesAsync(changeSet).ConfigureAwait(false);
                }
                finally
                {
                    if (preventRegistrantNotification)
                        this.PreventRegistrantNotificationOnNextChangesetApplication = false;
                }
            }).ConfigureAwait(false);
        }

        internal async Task HandleApplyChangesAsync(ChangeSet changeSet)
        {
            IndexedFrame originalState = null;

            // A snapshot is taken only when there is no registrar, because only then does this
            // transactor announce the changes itself and need the state from before them.
            if (this._Registrar == null)
                originalState = await this.IndexedSnapshotAsync().ConfigureAwait(false);

            try
            {
                // A false result means processing chose to drop the change set without rejection,
                // so nothing is forwarded or announced. The data write lock keeps readers out while
                // the data changes.
                if (!await this.WriteLockDataAsync(() => this.ProcessChangesBeforeApplicationAsync(changeSet)).ConfigureAwait(false))
                    return;
            }
            catch (Exception ex)
            {
                // Exceptions that are not already rejections are wrapped with reason Unknown.
                // Either way, the rejected set is attached.
                ChangeSetRejectedException exChangesetRejected = ex as ChangeSetRejectedException;

                if (exChangesetRejected == null)
                    exChangesetRejected = new ChangeSetRejectedException(changeSet, transactor: this, reason: ChangeSetRejectionReason.Unknown, message: Text.ChangeSetRejectionReasonUnknown, innerException: ex) { RejectedChangeSet = changeSet };
                else
                    exChangesetRejected.RejectedChangeSet = changeSet;

                // The rejection is reported to this transactor and its registrants before the
                // caller sees it.
                await this.ChangeApplicationRejectedAsync(exChangesetRejected).ConfigureAwait(false);

                // The rethrown exception keeps the reported one as its inner exception and copies
                // its reason, message and offending entity.
                throw new ChangeSetRejectedException(exChangesetRejected.Transactor,
                                                     exChangesetRejected.Reason,
                                                     message: exChangesetRejected.Message,
                                                     innerException: exChangesetRejected,
                                                     offendingEntityKey: exChangesetRejected.OffendingEntityKey,
                                                     offendingEntity: exChangesetRejected.OffendingEntity)
                { RejectedChangeSet = changeSet };
            }

            // Processing may have removed every change, and an empty set is neither forwarded nor
            // announced.
            if (changeSet.IsEmpty)
                return;

            // With a registrar, announcing is left to the registrar's own handling of the same
            // set.
            if (this._Registrar == null)
                await this.ChangesAppliedAsync(originalState, changeSet, changeSet).ConfigureAwait(false);
            else
                await this._Registrar.HandleApplyChangesAsync(changeSet).ConfigureAwait(false);
        }

        internal async Task ChangeApplicationRejectedAsync(ChangeSetRejectedException ex)
        {
            await this.ProcessChangeApplicationRejectedAsync(ex).ConfigureAwait(false);

            // Zero registrants means no calls. One is awaited directly, and several are notified
            // concurrently and awaited together.
            if (!this.PreventRegistrantNotificationOnNextChangesetApplication)
                if (this._Registrants.Count == 1)
                    await this._Registrants[0].ChangeApplicationRejectedAsync(ex).ConfigureAwait(false);
                else if (this._Registrants.Count > 1)
                    await Task.WhenAll(this._Registrants.Select(_ => _.ChangeApplicationRejectedAsync(ex))).ConfigureAwait(false);
        }

        internal async Task ChangesAppliedAsync(IndexedFrame originalState, ChangeSet changeSet, ChangeSet inScopeChangeSet)
        {
            // The processed in-scope set replaces the argument and is what registrants receive,
            // while the original state and the full change set pass through unchanged.
            inScopeChangeSet = await this.ProcessAppliedChangesAsync(originalState, changeSet, inScopeChangeSet).ConfigureAwait(false);

            if (!this.PreventRegistrantNotificationOnNextChangesetApplication)
                if (this._Registrants.Count == 1)
                    await this._Registrants[0].ChangesAppliedAsync(originalState, changeSet, inScopeChangeSet).ConfigureAwait(false);
                else if (this._Registrants.Count > 1)
                    await Task.WhenAll(this._Registrants.Select(_ => _.ChangesAppliedAsync(originalState, changeSet, inScopeChangeSet))).ConfigureAwait(false);
        }
    }
}
