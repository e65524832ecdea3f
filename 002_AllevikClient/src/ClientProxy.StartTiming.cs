/*
 * Starts timing an item for the proxy's person by building one ChangeSet against an indexed
 * snapshot and applying it through ChangeApplicationListener. The Guid overload first takes timing
 * control if needed and waits for the changes roundtrip. It then either keeps the running period,
 * resumes an adjoining one or creates a new one, and closes the running period in the same
 * ChangeSet. The name overload resolves a name to an item and calls the Guid overload, or creates
 * a new item when none matches.
 */
namespace Allevik.Client
{
    using Entities;
    using JetBrains.Annotations;
    using Nito.AsyncEx;
    using Allevik.Transport;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;

    public sealed partial class ClientProxy
        : IClientProxy, IWrapped<ClientProxy>, INotifyPropertyChanged

    {
        #region IClientProxy Members

        public async Task<Guid> StartTimingAsync([NotNull] Guid itemId, DateTime? overrideStartTime = null)
        {
            if (this.CurrentActionableReturnFromAway != null)
            {
                this.CurrentActionableReturnFromAway.WrapTarget.Dismiss();
            }

            // With no listener, the fallback completed null task lets the await yield null instead
            // of awaiting a null Task.
            var teamAgentTransactor = await (this.ChangeApplicationListener
                    ?.GetRegistrarAsync<TeamAgentTransactor>()
                    ?? Task.FromResult<TeamAgentTransactor>(null))
                    .ConfigureAwait(false);
            // Comparing the nullable bool with false takes control only when a transactor exists
            // and lacks it; a null transactor gives null and skips the call.
            if (teamAgentTransactor?.HasTimingControl == false)
            {
                await teamAgentTransactor.TakeTimingControlAsync().ConfigureAwait(false);
            }

            await WaitForChangesRoundtripAsync().ConfigureAwait(false);

            var now = overrideStartTime
                      ?? DateTime.UtcNow;
            // This one value is both the new period's bounds and the running period's end, so
            // starting and stopping within the same second gives equal Start and End below.
            now = now.ApplyGranularity(TemporalGranularity.Second);

            var newTimedPeriodItemPersonId = default(Guid);
            var changeSet = new ChangeSet();
            var snapshot = await this.ChangeApplicationListener.IndexedSnapshotAsync().ConfigureAwait(false);
            // A missing entry leaves default Guid, read later as nothing running. If the running
            // period already belongs to itemId, its id is returned and no change is applied.
            if (!snapshot.TimingByPersonId.TryGetValue(this.PersonId, out var timingItemPersonId))
            {
                timingItemPersonId = default;
            }
            else if (snapshot.Periods[timingItemPersonId].ItemId == itemId)
            {
                return timingItemPersonId;
            }

            if (this.AutomaticallyMergeTimingChanges)
            {
                // With merging on, an adjoining period for this item at now is reused instead of a
                // new one; default means none was found.
                var previousTimedPeriodItemPersonId =
                    await GetAdjoiningPeriodIdAsync(this.PersonId, itemId, now, frame: snapshot).ConfigureAwait(false);
                if (previousTimedPeriodItemPersonId != default)
                {
                    newTimedPeriodItemPersonId = previousTimedPeriodItemPersonId;
                    if (previousTimedPeriodItemPersonId != timingItemPersonId)
                    {
                        changeSet = ChangeSet.Merge(changeSet, new ChangeSet(
                                                        null, null, null, null, null, null, null,
                                                        null, null, null, null, null, null, null,
                                                        new[] { previousTimedPeriodItemPersonId }));
                    }
                }
            }

            if (newTimedPeriodItemPersonId == default)
            {
                // The new period starts with zero length, from now to now, under a fresh id.
                newTimedPeriodItemPersonId = Guid.NewGuid();
                changeSet = ChangeSet.Merge(changeSet, new ChangeSet(
                                                null, null, null, null, null, null,
                                                new Dictionary<Guid, ItemPersonCorrelation<Period>>
                                                {
                                                    { newTimedPeriodItemPersonId, new ItemPersonCorrelation<Period>(itemId, this.PersonId, new Period(now, now, null)) }
                                                },
                                                null, null, null, null, null, null, null,
                                                new[] { newTimedPeriodItemPersonId }));
            }

            // The running period stops whether a new period starts or an adjoining one resumes.
            if (timingItemPersonId != default)
            {
                // The clone gets the new End, so the snapshot's own period stays unchanged.
                var timedPeriodItemPersonCorrelation = snapshot.Periods[timingItemPersonId].Clone();
                timedPeriodItemPersonCorrelation.CorrelatedEntity.End = now;

                // Example: the running period started at 10:00:05 and now is also 10:00:05. Start
                // equals End, so its id goes into a ChangeSet slot on its own rather than as an
                // updated Period.
                if (timedPeriodItemPersonCorrelation.CorrelatedEntity.Start >= timedPeriodItemPersonCorrelation.CorrelatedEntity.End)
                {
                    changeSet = ChangeSet.Merge(changeSet, new ChangeSet(
                                                    null, null, null, null, null, null, null,
                                                    null, null, null, null, null, null,
                                                    new[] { timingItemPersonId }));
                }
                else
                {
                    // If the running period is shorter than minimumTimedPeriodDuration, the result
                    // of ChangeTimingAsync(itemId) decides. When that is true, the old id is
                    // returned and the ChangeSet built so far, including any new or resumed
                    // period, is never applied.
                    var tooShortForTracking = (timedPeriodItemPersonCorrelation.CorrelatedEntity.End - timedPeriodItemPersonCorrelation.CorrelatedEntity.Start) < this.minimumTimedPeriodDuration;
                    if (tooShortForTracking)
                    {
                        tooShortForTracking = await ChangeTimingAsync(itemId).ConfigureAwait(false);
                    }

                    if (tooShortForTracking)
                    {
                        return timingItemPersonId;
                    }
                    else
                    {
                        changeSet = ChangeSet.Merge(changeSet, new ChangeSet(
                                                        null, null, null, null, null, null,
                                                        new Dictionary<Guid, ItemPersonCorrelation<Period>>
                                                        {
                                                            { timingItemPersonId, timedPeriodItemPersonCorrelation }
                                                        },
                                                        null, null, null, null, null, null, null, null,
                                                        new[] { timingItemPersonId }));
                    }
                }
            }

            await this.ChangeApplicationListener
                .ApplyChangesAsync(changeSet, preventRegistrantNotification: false)
                .ConfigureAwait(continueOnCapturedContext: false);

            return newTimedPeriodItemPersonId;
        }

        public async Task StartTimingAsync(string itemName)
        {
            await WaitForChangesRoundtripAsync().ConfigureAwait(false);

            var frame = await this.ChangeApplicationListener.SnapshotAsync().ConfigureAwait(false);

            // The trimmed name is escaped so it matches literally. The pattern is anchored to the
            // whole item name, allows whitespace around it and ignores case, so " design " matches
            // an item named "Design".
            var itemPattern = new Regex(string.Concat(@"^\s*", Regex.Escape(itemName.Trim()), @"\s*$"), RegexOptions.IgnoreCase);
            var itemIdForPattern =
                frame.Items
                    .Where(kv => itemPattern.IsMatch(kv.Value.Name))
                    .Select(kv =>
                            kv.Key)
                    .FirstOrDefault();
            // FirstOrDefault yields Guid.Empty when nothing matches, which leads to the creation
            // path; with several matches the first one enumerated wins.
            if (itemIdForPattern != default)
            {
                await StartTimingAsync(itemIdForPattern).ConfigureAwait(false);
                return;
            }

            // It might be weird to have this more involved "green field creation" path in the ClientProxy, but we don't have confidence now in where else to put it.
            if (!string.IsNullOrWhiteSpace(itemName))
            {
                // A whitespace-only name creates nothing. Otherwise StartTimingOnCreate makes
                // committing the new item start timing, and the using block disposes the editor
                // after the commit.
                using (var editableItems = await Management.EditableItems.CreateAsync(this))
                {
                    editableItems.Name = itemName;
                    editableItems.StartTimingOnCreate = true;
                    await editableItems.CommitChangesAsync();
                }
            }
        }
        #endregion
    }
}
