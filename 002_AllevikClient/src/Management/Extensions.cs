namespace Allevik.Client.Management
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Allevik.Entities;

    /// <summary>Provides extension methods for collections of <see cref="IBindableGap"/>.</summary>
    public static class Extensions
    {
        /// <summary>Carries out the operation to assign all time gaps that are input to an item.</summary>
        /// <param name="gaps">The collection of gaps we want to assign to an item.</param>
        /// <param name="gapDetector">The <see cref="IBindableGapDetector"/> from which the <paramref name="gaps"/> are sourced.</param>
        /// <param name="itemId">The <see cref="Guid"/> of the item to assign all time gaps to.</param>
        /// <returns>A <see cref="Task"/> that you can use to check for success or failure.</returns>
        public static async Task AssignToItemAsync(this IEnumerable<IBindableGap> gaps, IBindableGapDetector gapDetector, Guid itemId)
        {
            var gapDetectorTarget = gapDetector.WrapTarget;
            var transactor = gapDetectorTarget.ClientProxy.ChangeApplicationListener;
            var personId = gapDetectorTarget.PersonId;
            // With merging on, gaps are joined to touching periods of the same item. Otherwise
            // each gap becomes its own record.
            if (gapDetectorTarget.ClientProxy.AutomaticallyMergeTimingChanges)
            {
                // The snapshot is read once, and every adjacency lookup below runs against it.
                // Edits made in this loop go only into the update and delete collections, not into
                // the snapshot.
                var snapshot = await transactor.IndexedSnapshotAsync().ConfigureAwait(false);
                // A person with no periods gets an empty map, so every gap falls through to the
                // new-record branch.
                var itemPersonCorrelations = snapshot.PeriodIdsByPersonId.TryGetValue(personId, out var ids) ? ids.ToDictionary(id => id, id => snapshot.Periods[id]) : new Dictionary<Guid, ItemPersonCorrelation<Period>>();

                // modify one or more records such that we create one continuous gap that we can then assign to the item...
                var currentGuid = snapshot.TimingByPersonId.TryGetValue(personId, out var guid) ? guid : Guid.Empty;
                var itemPersonCorrelationsToUpdate = new Dictionary<Guid, ItemPersonCorrelation<Period>>();
                var itemPersonCorrelationsToDeleteIds = new List<Guid>();
                // This stays Guid.Empty unless a deleted record is the person's current timing. A
                // person with no timing has currentGuid of Guid.Empty, which never equals a real
                // key, so no reassignment happens.
                var newlyAssignedTiming = Guid.Empty;
                // Gaps are handled in start order so a gap that begins where an earlier gap ended
                // can find the record that earlier gap already extended. That lookup goes through
                // itemPersonCorrelationsToUpdate, not the snapshot.
                foreach (var gap in gaps.OrderBy(g => g.Start))
                {
                    // is there an updated record whose end time matches the gap's start time?
                    var previousPersonCorrelationPair = itemPersonCorrelationsToUpdate.FirstOrDefault(p => p.Value.CorrelatedEntity.End == gap.Start);

                    // was there a previous correlation?
                    if (previousPersonCorrelationPair.Key != Guid.Empty)
                    {
                        // yes - is there a correlation whose start date is equal to the gap's end date?
                        var nextPersonCorrelationPair = itemPersonCorrelations.FirstOrDefault(p => p.Value.ItemId == itemId && p.Value.CorrelatedEntity.Start == gap.End);

                        // was there a next correlation?
                        if (nextPersonCorrelationPair.Key != Guid.Empty)
                        {
                            // adjust the end time of the current record and remove the next record
                            previousPersonCorrelationPair.Value.CorrelatedEntity.End = nextPersonCorrelationPair.Value.CorrelatedEntity.End;
                            // Blank notes on the absorbed record are dropped. Non-blank notes are
                            // kept, separated by an empty line, so its text survives the deletion.
                            if (!string.IsNullOrWhiteSpace(nextPersonCorrelationPair.Value.CorrelatedEntity.Notes))
                            {
                                if (string.IsNullOrWhiteSpace(previousPersonCorrelationPair.Value.CorrelatedEntity.Notes))
                                    previousPersonCorrelationPair.Value.CorrelatedEntity.Notes = nextPersonCorrelationPair.Value.CorrelatedEntity.Notes;
                                else
                                    previousPersonCorrelationPair.Value.CorrelatedEntity.Notes += Environment.NewLine + Environment.NewLine + nextPersonCorrelationPair.Value.CorrelatedEntity.Notes;
                            }

                            // For example, records 09:00–10:00 and 10:30–12:00 with a gap of
                            // 10:00–10:30 become one record 09:00–12:00, and the 10:30 record is
                            // deleted.
                            itemPersonCorrelationsToDeleteIds.Add(nextPersonCorrelationPair.Key);
                            // If the deleted record was the person's current timing, the timing
                            // moves to the surviving record so it does not point at a removed
                            // period.
                            if (nextPersonCorrelationPair.Key == currentGuid)
                                newlyAssignedTiming = previousPersonCorrelationPair.Key;
                        }
                        else
                        {
                            // no next correlation - so just adjust the record's end time
                            previousPersonCorrelationPair.Value.CorrelatedEntity.End = gap.End;
                        }
                    }
                    else
                    {
                        // there was no previous correlation - get another one for the current item whose end date is equal to this gap's start date
                        var currentPersonCorrelationPair = itemPersonCorrelations.FirstOrDefault(p => p.Value.ItemId == itemId && p.Value.CorrelatedEntity.End == gap.Start);

                        // is there a match whose end time is equal to the gap's start time?
                        if (currentPersonCorrelationPair.Key != Guid.Empty)
                        {
                            // yes - make a copy of the correlation - we're going to modify this next
                            var correlationToModify = currentPersonCorrelationPair.Value.Clone();
                            // A clone is stored so the snapshot's instance is not changed before
                            // commit. Add throws if this key is already in the dictionary.
                            itemPersonCorrelationsToUpdate.Add(currentPersonCorrelationPair.Key, correlationToModify);

                            // see if there's a next one with the right start time...
                            var nextPersonCorrelationPair = itemPersonCorrelations.FirstOrDefault(p => p.Value.ItemId == itemId && p.Value.CorrelatedEntity.Start == gap.End);

                            // was there a next correlation?
                            if (nextPersonCorrelationPair.Key != Guid.Empty)
                            {
                                // yes - adjust the end time of the current record and remove the next record
                                correlationToModify.CorrelatedEntity.End = nextPersonCorrelationPair.Value.CorrelatedEntity.End;
                                // Same note-joining rule as for an already-updated record: blank
                                // notes are skipped, and non-blank notes are appended after an
                                // empty line.
                                if (!string.IsNullOrWhiteSpace(nextPersonCorrelationPair.Value.CorrelatedEntity.Notes))
                                {
                                    if (string.IsNullOrWhiteSpace(correlationToModify.CorrelatedEntity.Notes))
                                        correlationToModify.CorrelatedEntity.Notes = nextPersonCorrelationPair.Value.CorrelatedEntity.Notes;
                                    else
                                        correlationToModify.CorrelatedEntity.Notes += Environment.NewLine + Environment.NewLine + nextPersonCorrelationPair.Value.CorrelatedEntity.Notes;
                                }

                                itemPersonCorrelationsToDeleteIds.Add(nextPersonCorrelationPair.Key);
                                if (nextPersonCorrelationPair.Key == currentGuid)
                                    newlyAssignedTiming = currentPersonCorrelationPair.Key;
                            }
                            else
                            {
                                // no next correlation - so just adjust the record's end time
                                correlationToModify.CorrelatedEntity.End = gap.End;
                            }
                        }
                        else
                        {
                            // no matches at all - create a new record & correlation
                            var newGuid = Guid.NewGuid();
                            // A new record gets a fresh key and null notes. It is kept in the
                            // update dictionary like an edited record, so a later adjacent gap can
                            // extend it.
                            var newPersonCorrelation = new ItemPersonCorrelation<Period>(itemId, personId, new Period(gap.End, gap.Start, null));
                            itemPersonCorrelationsToUpdate.Add(newGuid, newPersonCorrelation);

                            // see if there's a next one with the right start time...
                            var nextPersonCorrelationPair = itemPersonCorrelations.FirstOrDefault(p => p.Value.ItemId == itemId && p.Value.CorrelatedEntity.Start == gap.End);

                            // was there a next correlation?
                            if (nextPersonCorrelationPair.Key != Guid.Empty)
                            {
                                // yes- adjust the end time of the current record and remove the next record
                                newPersonCorrelation.CorrelatedEntity.End = nextPersonCorrelationPair.Value.CorrelatedEntity.End;
                                // The new record has no notes yet, so the absorbed record's notes
                                // are copied as they are rather than appended.
                                if (!string.IsNullOrWhiteSpace(nextPersonCorrelationPair.Value.CorrelatedEntity.Notes))
                                    newPersonCorrelation.CorrelatedEntity.Notes = nextPersonCorrelationPair.Value.CorrelatedEntity.Notes;
                                itemPersonCorrelationsToDeleteIds.Add(nextPersonCorrelationPair.Key);
                                if (nextPersonCorrelationPair.Key == currentGuid)
                                    newlyAssignedTiming = newGuid;
                            }
                        }
                    }
                }

                // Each part is merged in only when it has content. If no gap produced any change,
                // changeSet stays null and nothing is sent.
                var changeSet = default(ChangeSet);

                // Added records and edited records are both sent through the same slot, keyed by
                // period id.
                if (itemPersonCorrelationsToUpdate.Count > 0)
                    changeSet = ChangeSet.Merge(changeSet, new ChangeSet(null, null, null, null, null, null, itemPersonCorrelationsToUpdate, null, null, null, null, null, null, null, null, null));

                if (itemPersonCorrelationsToDeleteIds.Count > 0)
                    changeSet = ChangeSet.Merge(changeSet, new ChangeSet(null, null, null, null, null, null, null, null, null, null, null, null, null, itemPersonCorrelationsToDeleteIds, null, null));

                // The current timing is reassigned in the same change set as the deletion, so both
                // are applied together.
                if (newlyAssignedTiming != Guid.Empty)
                    changeSet = ChangeSet.Merge(changeSet, new ChangeSet(null, null, null, null, null, null, null, null, null, null, null, null, null, null, new[] { newlyAssignedTiming }, null));

                // commit the changes...
                if (changeSet != null)
                    await transactor.ApplyChangesAsync(changeSet, false).ConfigureAwait(false);
            }
            else
            {
                // one big change...
                var changeSet = new ChangeSet(null, null, null, null, null, null, gaps.ToDictionary(gap => Guid.NewGuid(), gap => new ItemPersonCorrelation<Period>(itemId, personId, new Period(gap.End, gap.Start, null))), null, null, null, null, null, null, null, null, null);
                // Without merging, each gap becomes a separate new record even when it touches an
                // existing one. An empty gap collection still sends a change set with an empty
                // dictionary.
                await transactor.ApplyChangesAsync(changeSet, false).ConfigureAwait(false);
            }
        }

        /// <summary>Returns the first element the asynchronous predicate accepts, tried in order, or the default.</summary>
        internal static async Task<T> FirstOrDefaultAsync<T>(this IEnumerable<T> source, Func<T, Task<bool>> predicate)
        {
            foreach (var element in source)
                if (await predicate(element).ConfigureAwait(false))
                    return element;
            return default;
        }

        /// <summary>Returns the value stored under the key, first storing the one the factory makes when there is none.</summary>
        internal static async Task<TValue> GetOrAddAsync<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TKey, Task<TValue>> valueFactory)
        {
            if (!dictionary.TryGetValue(key, out var value))
                dictionary[key] = value = await valueFactory(key).ConfigureAwait(false);
            return value;
        }

        /// <summary>Like ToDictionary, but a repeated key keeps its first value instead of throwing.</summary>
        internal static Dictionary<TKey, TValue> ToDictionaryIgnoreDuplicateKeys<TSource, TKey, TValue>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector, Func<TSource, TValue> valueSelector, IEqualityComparer<TKey> keyComparer)
        {
            var dictionary = new Dictionary<TKey, TValue>(keyComparer);
            foreach (var element in source)
                dictionary.TryAdd(keySelector(element), valueSelector(element));
            return dictionary;
        }

        /// <summary>True when both dictionaries hold the same keys, with values equal under the comparer.</summary>
        internal static bool EquivalentTo<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, IDictionary<TKey, TValue> other, IEqualityComparer<TValue> valueComparer) =>
            dictionary.Count == other.Count && dictionary.All(kv => other.TryGetValue(kv.Key, out var value) && valueComparer.Equals(kv.Value, value));
    }
}
