using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Nito.AsyncEx;
using Allevik.Client.Localization;
using Allevik.Entities;
using Allevik.Transport;

namespace Allevik.Client {
    /// <summary>
    /// Implements <see cref="IClientProxy"/>.
    /// </summary>
    public sealed partial class ClientProxy : IClientProxy, IWrapped<ClientProxy>, INotifyPropertyChanged
    {
        /// <summary>
        /// Duplicates attributes, returning the resulting attribute identifiers.
        /// The resulting attributes will have random identifiers for the assigned
        /// enumeration values.
        /// </summary>
        /// <param name="attributeIds"> The identifiers of the attributes to duplicate. </param>
        /// <returns> A <see cref="Task{T}"/> whose result is the resulting attribute
        /// random identifiers. </returns>
        public async Task<IReadOnlyList<Guid>> DuplicateAttributesAsync(
            Guid[] attributeIds)
        {
            // Each source id maps to a fresh random id; a duplicate entry in attributeIds makes
            // ToDictionary throw ArgumentException before any snapshot is taken or change applied.
            var newAttributeIds = attributeIds.ToDictionary(attributeId => attributeId, attributeId => Guid.NewGuid());
            var indexedFrame = await this.ChangeApplicationListener.IndexedSnapshotAsync().ConfigureAwait(false);
            // Enumeration values of every selected attribute get fresh ids too, so the copies do
            // not share values with the source; an enumeration value listed under two selected
            // attributes would throw here as a duplicate key.
            var newEnumerationValueIds = attributeIds.SelectMany(attributeId => indexedFrame.EnumerationValueIdsByAttributeId[attributeId]).ToDictionary(enumerationValueId => enumerationValueId, enumerationValueId => Guid.NewGuid());
            var newAttributes = attributeIds.ToDictionary(attributeId => newAttributeIds[attributeId], attributeId => indexedFrame.Attributes[attributeId]);
            // Each new enumeration value is keyed by its new id and correlated to the new
            // attribute, found via the source value's AttributeId, plus the source value id it
            // copies from.
            var newAttributeEnumerationValueCorrelations = newEnumerationValueIds.ToDictionary(kv => kv.Value, kv => new AttributeCorrelation<EnumerationValue>(newAttributeIds[indexedFrame.EnumerationValues[kv.Key].AttributeId], indexedFrame.EnumerationValues[kv.Key].CorrelatedEntity.Clone()));
            // Attribute values are re-keyed only by attribute id; the object id stays as it is, and
            // an enumerated value points to its copied enumeration value. For example, key (A, X)
            // becomes (A', X), where A' = newAttributeIds[A].
            var newAttributeObjects = attributeIds.SelectMany(attributeId => indexedFrame.AttributeValueKeysByAttributeId[attributeId])
                .ToDictionary(key => new AttributeObjectCompositeKey(newAttributeIds[key.AttributeId], key.ObjectId), key => indexedFrame.AttributeValues[key] is Guid enumerationValueId ? newEnumerationValueIds[enumerationValueId] : indexedFrame.AttributeValues[key]);
            // Only the attribute, attribute object and enumeration value slots are filled, so the
            // whole copy goes through one change set.
            var changeSet = new ChangeSet(newAttributes, newAttributeObjects, newAttributeEnumerationValueCorrelations, null, null, null, null, null, null, null, null, null, null, null, null, null);
            await this.ShowChangeSetProgressAsync(changeSet, Text.DuplicatingAttributes).ConfigureAwait(false);
            // Dictionary value order is not guaranteed to follow the input order, so callers
            // should not pair results with attributeIds by position.
            return newAttributeIds.Values.ToImmutableArray();
        }
        /// <summary>
        /// Duplicates enumeration values within their attributes, returning the
        /// identifiers of the newly created enumeration values.
        /// </summary>
        /// <param name="enumerationValueIds"> The identifiers of the enumeration values
        /// to duplicate. </param>
        /// <returns> A <see cref="Task{T}"/> whose result is the collection of identifiers
        /// for the newly created enumeration values. </returns>
        public async Task<IReadOnlyList<Guid>> DuplicateEnumerationValuesAsync(
            Guid[] enumerationValueIds)
        {
            var frame = await this.ChangeApplicationListener.SnapshotAsync().ConfigureAwait(false);
            // The key of each entry is the new value id; the correlation keeps the source's
            // attribute, so copies stay within the same attribute. An unknown id fails the indexer
            // lookup before anything is applied.
            var changeSet = new ChangeSet(null, null, enumerationValueIds.ToDictionary(enumerationValueId => Guid.NewGuid(), enumerationValueId => new AttributeCorrelation<EnumerationValue>(frame.EnumerationValues[enumerationValueId].AttributeId, frame.EnumerationValues[enumerationValueId].CorrelatedEntity.Clone())), null, null, null, null, null, null, null, null, null, null, null, null, null);
            await this.ShowChangeSetProgressAsync(changeSet, Text.DuplicatingEnumerationValues).ConfigureAwait(false);
            // The returned ids are the change set's keys, the same ids generated above.
            return changeSet.CreateOrUpdateEnumerationValues.Keys.ToImmutableArray();
        }
        /// <summary>
        /// Adds new interests, returning their identifiers.
        /// </summary>
        /// <param name="interestIds"> The identifiers of the interests for which to add
        /// new interests. </param>
        /// <returns> A <see cref="Task{T}"/> whose result is the collection of identifiers
        /// for the newly created interests. </returns>
        public async Task<IReadOnlyList<Guid>> DuplicateInterestsAsync(
            Guid[] interestIds)
        {
            // A copy would be a second assignment of the same item to the same person, which the
            // proxy holds one of, so it is refused before anything is applied.
            if (interestIds.Length > 0)
                throw new FunctionalException(Text.CannotDuplicateInterestsMessage, Text.CannotDuplicateInterestsCaption);
            var frame = await this.ChangeApplicationListener.SnapshotAsync().ConfigureAwait(false);
            // Each copy keeps the source interest's ItemId, PersonId and values.
            var changeSet = new ChangeSet(null, null, null, interestIds.ToDictionary(interestId => Guid.NewGuid(), interestId => new ItemPersonCorrelation<Interest>(frame.Interests[interestId].ItemId, frame.Interests[interestId].PersonId, frame.Interests[interestId].CorrelatedEntity.Clone())), null, null, null, null, null, null, null, null, null, null, null, null);
            await this.ShowChangeSetProgressAsync(changeSet, Text.DuplicatingInterests).ConfigureAwait(false);
            return changeSet.CreateOrUpdateInterests.Keys.ToImmutableArray();
        }
        /// <summary>
        /// Duplicates items and returns their new identifiers.
        /// </summary>
        /// <param name="itemIds"> The identifiers of the items to duplicate. </param>
        /// <returns> A <see cref="Task{T}"/> whose result is the resulting item
        /// identifiers. </returns>
        public async Task<IReadOnlyList<Guid>> DuplicateItemsAsync(Guid[] itemIds)
        {
            var newItemIds = itemIds.ToDictionary(itemId => itemId, itemId => Guid.NewGuid());
            var indexedFrame = await this.ChangeApplicationListener.IndexedSnapshotAsync().ConfigureAwait(false);
            var newItems = itemIds.ToDictionary(itemId => newItemIds[itemId], itemId => indexedFrame.Items[itemId]);
            // Here the object id in the key is the item id, so only that part is remapped: key (A,
            // I) becomes (A, I'), where I' = newItemIds[I]; the attribute itself is unchanged.
            var newAttrObjects = itemIds.SelectMany(itemId => indexedFrame.AttributeValueKeysByObjectId[itemId])
                .ToDictionary(key => new AttributeObjectCompositeKey(key.AttributeId, newItemIds[key.ObjectId]), key => indexedFrame.AttributeValues[key]);
            var changeSet = new ChangeSet(null, newAttrObjects, null, null, newItems, null, null, null, null, null, null, null, null, null, null, null);
            await this.ShowChangeSetProgressAsync(changeSet, Text.DuplicatingItems).ConfigureAwait(false);
            return newItemIds.Values.ToImmutableArray();
        }
        /// <summary>
        /// Adds new periods, returning their identifiers.
        /// </summary>
        /// <param name="periodIds"> The identifiers of the periods for which to add
        /// new periods. </param>
        /// <returns> A <see cref="Task{T}"/> whose result is the collection of identifiers
        /// for the newly created periods. </returns>
        public async Task<IReadOnlyList<Guid>> DuplicatePeriodsAsync(
            Guid[] periodIds)
        {
            var frame = await this.ChangeApplicationListener.SnapshotAsync().ConfigureAwait(false);
            // Period copies keep the source period's ItemId and PersonId, as interests do; a
            // repeated source id is allowed because each entry is keyed by a fresh Guid.
            var changeSet = new ChangeSet(null, null, null, null, null, null, periodIds.ToDictionary(periodId => Guid.NewGuid(), periodId => new ItemPersonCorrelation<Period>(frame.Periods[periodId].ItemId, frame.Periods[periodId].PersonId, frame.Periods[periodId].CorrelatedEntity.Clone())), null, null, null, null, null, null, null, null, null);
            await this.ShowChangeSetProgressAsync(changeSet, Text.DuplicatingPeriods).ConfigureAwait(false);
            return changeSet.CreateOrUpdatePeriods.Keys.ToImmutableArray();
        }
    }
}
