/*
 * Builds the change set that records when the current person went away, either closing their
 * running timed period at that moment or deleting it when it would end before it starts. Item
 * attribute values are read from an indexed frame and cached per item as two parallel maps:
 * enumeration value ids, and display text. Selections are cleared on several view types. A view
 * column is removed while the sort column index is kept pointing at the same column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Allevik.Client.Views;
using Allevik.Client.Views.Entities;
using Allevik.Entities;

namespace Allevik.Client
{
    public sealed partial class ClientProxy : IClientProxy
    {
        #region Actioning

        /// <summary>
        /// The away time comes from the actionable return-from-away's TimeLeft, then the argument,
        /// then the current UTC time. A null result means the person already has an away time and
        /// nothing should be applied.
        /// </summary>
        private async Task<ChangeSet> ApplyTimedPeriodsUpdatesDueToReturnFromAwayAsync(DateTime? wentAway)
        {
            // round the away time to second precision
            wentAway = (CurrentActionableReturnFromAway?.TimeLeft ?? wentAway ?? DateTime.UtcNow).ApplyGranularity(TemporalGranularity.Second);

            var currentFrame = await ChangeApplicationListener.SnapshotAsync().ConfigureAwait(false);
            var currentPerson = currentFrame.People[PersonId];
            if (currentPerson.WentAway != null)
            {
                // away period has already been recorded
                return null;
            }

            ChangeSet changeset = null;

            // update away period
            {
                var updatedPerson = currentPerson.Clone();
                updatedPerson.WentAway = wentAway;

                // The sixth constructor slot carries updated people keyed by id.
                changeset = new ChangeSet(null, null, null, null, null, new Dictionary<Guid, Person> { { PersonId, updatedPerson } }, null, null, null, null, null, null, null, null, null, null);
            }

            // update current timed period
            var currentPeriods = from id in TimedPeriodIds
                                 where currentFrame.Periods.ContainsKey(id)
                                 select new { Id = id, Period = currentFrame.Periods[id] };
            // Timed period ids missing from the snapshot are skipped, and only the first period
            // belonging to this person is changed.
            var currentPeriod = currentPeriods.FirstOrDefault(p => p.Period.PersonId == PersonId);
            if (currentPeriod != null)
            {
                var updatedPeriod = currentPeriod.Period.Clone();
                // Example: period start 10:00:00 and away 10:00:00 give a period with no length,
                // so its id goes into the deletion slot instead of setting End.
                if (wentAway.Value <= updatedPeriod.CorrelatedEntity.Start)
                {
                    // the away period is too small to end the current period, delete it!
                    changeset = ChangeSet.Merge(changeset, new ChangeSet(null, null, null, null, null, null, null, null, null, null, null, null, null, new[] { currentPeriod.Id }, null, null));
                }
                else
                {
                    // Besides carrying the updated correlation, the period id is also listed in
                    // the final constructor slot.
                    updatedPeriod.CorrelatedEntity.End = wentAway.Value;
                    changeset = ChangeSet.Merge(changeset, new ChangeSet(null, null, null, null, null, null, new Dictionary<Guid, ItemPersonCorrelation<Period>> { { currentPeriod.Id, updatedPeriod } }, null, null, null, null, null, null, null, null, new[] { currentPeriod.Id }));
                }
            }

            return changeset;
        }

        private bool IsPeriodEndNearAwayTime(IViewPeriod period, DateTime awayTime)
        {
            // The tolerance is the minimum timed period duration plus five seconds, in either
            // direction. Example: with a 60 s minimum, an end of 10:00:00 and an away time of
            // 10:01:05 differ by 65 s, which is within the tolerance, so this returns true. A null
            // period returns false.
            return period != null && Math.Abs((awayTime - period.End).TotalSeconds) <= MinimumTimedPeriodDuration.TotalSeconds + 5d;
        }

        #endregion

        #region View Item Attributes

        /// <summary>
        /// Memoizes per item. The first call for an item builds both maps from the frame and adds
        /// them to the caches, and later calls return the cached pair. Both cache dictionaries must
        /// be filled together: the text lookup assumes an entry exists whenever an enumerated entry
        /// does.
        /// </summary>
        private static (Dictionary<Guid, Guid> EnumeratedAttributeValues, Dictionary<Guid, string> TextAttributeValues) GetItemAttributeValues(
            [NotNull] IndexedFrame currentFrame,
            [NotNull] Dictionary<Guid, Dictionary<Guid, Guid>> allItemEnumeratedAttributeValues,
            [NotNull] Dictionary<Guid, Dictionary<Guid, string>> allItemTextAttributeValues,
            Guid itemId)
        {
            Dictionary<Guid, Guid> enumeratedAttributeValues;
            Dictionary<Guid, string> textAttributeValues;
            if (allItemEnumeratedAttributeValues.TryGetValue(itemId, out enumeratedAttributeValues))
            {
                textAttributeValues = allItemTextAttributeValues[itemId];
            }
            else
            {
                enumeratedAttributeValues = new Dictionary<Guid, Guid>();
                textAttributeValues = new Dictionary<Guid, string>();
                var frame = currentFrame;
                var attributeValues = frame.AttributeValues;
                foreach (var key in currentFrame.AttributeValueKeysByObjectId[itemId])
                {
                    var attribute = frame.Attributes[key.AttributeId];
                    if (attribute.IsEnumeration)
                    {
                        // Enumeration attributes store a value id, so the text map receives that
                        // value's name. This means the text map covers every attribute, while the
                        // enumerated map holds only enumeration attributes.
                        var enumerationValueId = (Guid)attributeValues[key];
                        enumeratedAttributeValues.Add(key.AttributeId, enumerationValueId);
                        textAttributeValues.Add(key.AttributeId, frame.EnumerationValues[enumerationValueId].CorrelatedEntity.Name);
                    }
                    else
                    {
                        textAttributeValues.Add(key.AttributeId, (string)attributeValues[key]);
                    }
                }
                allItemEnumeratedAttributeValues.Add(itemId, enumeratedAttributeValues);
                allItemTextAttributeValues.Add(itemId, textAttributeValues);
            }

            return (enumeratedAttributeValues, textAttributeValues);
        }

        private static bool HasAnyEnumeratedAttributeValue([NotNull] IViewItem item, [NotNull] IEnumerable<Guid> enumerationValueIds)
        {
            // Returns true when at least one of the item's enumerated value ids appears in the
            // given set. An empty set returns false.
            var matches = new HashSet<Guid>(enumerationValueIds);
            matches.IntersectWith(item.ItemEnumeratedAttributeValues.Values);
            return matches.Count > 0;
        }

        #endregion

        #region View Selection Updating

        /// <summary>
        /// Each overload clears the view's selection by passing null. Because the method is async
        /// void, an exception from SetSelectionAsync cannot be observed by the caller.
        /// </summary>
        [UsedImplicitly]
        private async void UpdatePeopleViewSelectionAsync([NotNull] IView<IViewAttribute> view)
        {
            await view.SetSelectionAsync(null);
        }

        [UsedImplicitly]
        private async void UpdatePeopleViewSelectionAsync([NotNull] IView<IViewEnumerationValue> view)
        {
            await view.SetSelectionAsync(null);
        }

        [UsedImplicitly]
        private async void UpdatePeopleViewSelectionAsync([NotNull] IView<IViewInterest> view)
        {
            await view.SetSelectionAsync(null);
        }

        [UsedImplicitly]
        private async void UpdatePeopleViewSelectionAsync([NotNull] IView<IViewItem> view)
        {
            await view.SetSelectionAsync(null);
        }

        [UsedImplicitly]
        private async void UpdatePeopleViewSelectionAsync([NotNull] IView<IViewPeriod> view)
        {
            await view.SetSelectionAsync(null);
        }

        #endregion

        #region View Column Updating

        private void UnregisterViewColumns([NotNull] IViewBase view, [NotNull] PropertyInfo property, [NotNull, ItemNotNull] object[] indexers)
        {
            // Holding the view's column lock keeps the lookup, the removal and the sort index
            // update consistent with other code that takes the same lock.
            lock (view.ViewColumnsLock)
            {
                // A column matches when its property matches and its indexers are element-wise
                // equal in order. Only the first match is removed.
                var existing = view.ViewColumns.FirstOrDefault(vc => vc.Property == property && vc.Indexers.SequenceEqual(indexers));
                if (existing != null)
                {
                    var oldIndex = view.ViewColumns.IndexOf(existing);
                    view.WrapBaseTarget.InternalViewColumns.Remove(existing);
                    // Example: with sort index 3, removing index 1 gives 2, removing index 3 gives
                    // -1 (unsorted), and removing index 5 leaves 3.
                    if (view.SortColumnIndex >= 0)
                    {
                        if (view.SortColumnIndex > oldIndex)
                        {
                            view.SortColumnIndex = view.SortColumnIndex - 1;
                        }
                        else if (view.SortColumnIndex == oldIndex)
                        {
                            view.SortColumnIndex = -1;
                        }
                    }
                }
            }
        }

        #endregion
    }
}
