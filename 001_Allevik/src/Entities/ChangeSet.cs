/*
 * Holds one batch of model changes as sixteen optional collections: seven keyed by id or key for
 * creates and updates, and nine of ids or keys for deletes and timing. Merge folds several batches
 * into one. Split cuts a batch into single-change units in the order Core applies them, packs
 * consecutive units into parts of bounded size, and merges each part back with Merge. Merged
 * collections that end up empty become null, so Count and IsEmpty treat null and empty alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Allevik.Entities
{
	/// <summary>
	/// A batch of changes to the data model. A null collection means no changes of that kind.
	/// Core applies creates and updates, then deletes, then stops and starts of timing.
	/// </summary>
	public class ChangeSet
	{
		/// <summary>
		/// Every collection is null, so Count is 0 and IsEmpty is true; the shared instance holds
		/// nothing that could be changed.
		/// </summary>
		public static readonly ChangeSet Empty = new ChangeSet();

		/// <summary>
		/// The collections are stored as passed, not copied, so later changes the caller makes to
		/// them show in this change set.
		/// </summary>
		public ChangeSet(
			IDictionary<Guid, Attribute> createOrUpdateAttributes = null,
			IDictionary<AttributeObjectCompositeKey, object> createOrUpdateAttributeValues = null,
			IDictionary<Guid, AttributeCorrelation<EnumerationValue>> createOrUpdateEnumerationValues = null,
			IDictionary<Guid, ItemPersonCorrelation<Interest>> createOrUpdateInterests = null,
			IDictionary<Guid, Item> createOrUpdateItems = null,
			IDictionary<Guid, Person> createOrUpdatePeople = null,
			IDictionary<Guid, ItemPersonCorrelation<Period>> createOrUpdatePeriods = null,
			ICollection<Guid> deleteAttributes = null,
			ICollection<AttributeObjectCompositeKey> deleteAttributeValues = null,
			ICollection<Guid> deleteEnumerationValues = null,
			ICollection<Guid> deleteInterests = null,
			ICollection<Guid> deleteItems = null,
			ICollection<Guid> deletePeople = null,
			ICollection<Guid> deletePeriods = null,
			ICollection<Guid> periodsStartTiming = null,
			ICollection<Guid> periodsStopTiming = null)
		{
			this.CreateOrUpdateAttributes = createOrUpdateAttributes;
			this.CreateOrUpdateAttributeValues = createOrUpdateAttributeValues;
			this.CreateOrUpdateEnumerationValues = createOrUpdateEnumerationValues;
			this.CreateOrUpdateInterests = createOrUpdateInterests;
			this.CreateOrUpdateItems = createOrUpdateItems;
			this.CreateOrUpdatePeople = createOrUpdatePeople;
			this.CreateOrUpdatePeriods = createOrUpdatePeriods;
			this.DeleteAttributes = deleteAttributes;
			this.DeleteAttributeValues = deleteAttributeValues;
			this.DeleteEnumerationValues = deleteEnumerationValues;
			this.DeleteInterests = deleteInterests;
			this.DeleteItems = deleteItems;
			this.DeletePeople = deletePeople;
			this.DeletePeriods = deletePeriods;
			this.PeriodsStartTiming = periodsStartTiming;
			this.PeriodsStopTiming = periodsStopTiming;
		}

		public IDictionary<Guid, Attribute> CreateOrUpdateAttributes { get; }
		public IDictionary<AttributeObjectCompositeKey, object> CreateOrUpdateAttributeValues { get; }
		public IDictionary<Guid, AttributeCorrelation<EnumerationValue>> CreateOrUpdateEnumerationValues { get; }
		public IDictionary<Guid, ItemPersonCorrelation<Interest>> CreateOrUpdateInterests { get; }
		public IDictionary<Guid, Item> CreateOrUpdateItems { get; }
		public IDictionary<Guid, Person> CreateOrUpdatePeople { get; }
		public IDictionary<Guid, ItemPersonCorrelation<Period>> CreateOrUpdatePeriods { get; }
		public ICollection<Guid> DeleteAttributes { get; }
		public ICollection<AttributeObjectCompositeKey> DeleteAttributeValues { get; }
		public ICollection<Guid> DeleteEnumerationValues { get; }
		public ICollection<Guid> DeleteInterests { get; }
		public ICollection<Guid> DeleteItems { get; }
		public ICollection<Guid> DeletePeople { get; }
		public ICollection<Guid> DeletePeriods { get; }
		public ICollection<Guid> PeriodsStartTiming { get; }
		public ICollection<Guid> PeriodsStopTiming { get; }

		/// <summary>
		/// The periods whose end this change set writes: those it creates or updates. A period that
		/// stops timing must be among them.
		/// </summary>
		public ICollection<Guid> PeriodsEndUpdated => this.CreateOrUpdatePeriods?.Keys ?? Array.Empty<Guid>();

		/// <summary>
		/// The number of changes in all sixteen collections.
		/// </summary>
		internal int Count =>
			(this.CreateOrUpdateAttributes?.Count ?? 0) +
			(this.CreateOrUpdateAttributeValues?.Count ?? 0) +
			(this.CreateOrUpdateEnumerationValues?.Count ?? 0) +
			(this.CreateOrUpdateInterests?.Count ?? 0) +
			(this.CreateOrUpdateItems?.Count ?? 0) +
			(this.CreateOrUpdatePeople?.Count ?? 0) +
			(this.CreateOrUpdatePeriods?.Count ?? 0) +
			(this.DeleteAttributes?.Count ?? 0) +
			(this.DeleteAttributeValues?.Count ?? 0) +
			(this.DeleteEnumerationValues?.Count ?? 0) +
			(this.DeleteInterests?.Count ?? 0) +
			(this.DeleteItems?.Count ?? 0) +
			(this.DeletePeople?.Count ?? 0) +
			(this.DeletePeriods?.Count ?? 0) +
			(this.PeriodsStartTiming?.Count ?? 0) +
			(this.PeriodsStopTiming?.Count ?? 0);

		/// <summary>
		/// True when every collection is null or empty, since Count adds 0 for a null one.
		/// </summary>
		public bool IsEmpty => this.Count == 0;

		/// <summary>
		/// Joins change sets into one, skipping nulls. Where two sets write the same key, the later
		/// one wins; ids listed more than once appear once.
		/// </summary>
		public static ChangeSet Merge(params ChangeSet[] changeSets)
		{
			// Order is kept, so on a duplicate key the later set still wins. With no sets left,
			// every merged collection is null and the result is empty.
			var sets = changeSets.Where(_ => _ != null).ToArray();

			// Arguments are positional and must follow the constructor's parameter order; swapping
			// two of the same type would still compile but move changes to the wrong kind.
			return new ChangeSet(
				MergeDictionaries(sets.Select(_ => _.CreateOrUpdateAttributes)),
				MergeDictionaries(sets.Select(_ => _.CreateOrUpdateAttributeValues)),
				MergeDictionaries(sets.Select(_ => _.CreateOrUpdateEnumerationValues)),
				MergeDictionaries(sets.Select(_ => _.CreateOrUpdateInterests)),
				MergeDictionaries(sets.Select(_ => _.CreateOrUpdateItems)),
				MergeDictionaries(sets.Select(_ => _.CreateOrUpdatePeople)),
				MergeDictionaries(sets.Select(_ => _.CreateOrUpdatePeriods)),
				MergeCollections(sets.Select(_ => _.DeleteAttributes)),
				MergeCollections(sets.Select(_ => _.DeleteAttributeValues)),
				MergeCollections(sets.Select(_ => _.DeleteEnumerationValues)),
				MergeCollections(sets.Select(_ => _.DeleteInterests)),
				MergeCollections(sets.Select(_ => _.DeleteItems)),
				MergeCollections(sets.Select(_ => _.DeletePeople)),
				MergeCollections(sets.Select(_ => _.DeletePeriods)),
				MergeCollections(sets.Select(_ => _.PeriodsStartTiming)),
				MergeCollections(sets.Select(_ => _.PeriodsStopTiming)));
		}

		/// <summary>
		/// Splits the change set into parts of at most the given number of changes, to be applied
		/// one after another. Changes are dealt out in the order Core applies them, so a part only
		/// refers to entities that it or an earlier part creates. A period that stops timing stays
		/// in the part that updates it.
		/// </summary>
		public ChangeSet[] Split(int maximumChangeCount)
		{
			// A null stop list is read as empty, so Contains and Except below need no null checks.
			var stopped = this.PeriodsStopTiming ?? Array.Empty<Guid>();

			// Each unit is a change set holding one change, or two for a period that is both
			// updated and stops timing, so that its stop lands in the same part as its update.
			// Attributes, items and people are created before the interests, periods, enumeration
			// values and attribute values that refer to them. Deletes then run from dependents to
			// owners, stops of periods not updated here follow, and starts come last. Null
			// collections drop out before flattening.
			var units = new IEnumerable<ChangeSet>[]
			{
				this.CreateOrUpdateAttributes?.Select(_ => new ChangeSet(createOrUpdateAttributes: One(_))),
				this.CreateOrUpdateItems?.Select(_ => new ChangeSet(createOrUpdateItems: One(_))),
				this.CreateOrUpdatePeople?.Select(_ => new ChangeSet(createOrUpdatePeople: One(_))),
				this.CreateOrUpdateInterests?.Select(_ => new ChangeSet(createOrUpdateInterests: One(_))),
				this.CreateOrUpdatePeriods?.Select(_ => new ChangeSet(createOrUpdatePeriods: One(_), periodsStopTiming: stopped.Contains(_.Key) ? new[] { _.Key } : null)),
				this.CreateOrUpdateEnumerationValues?.Select(_ => new ChangeSet(createOrUpdateEnumerationValues: One(_))),
				this.CreateOrUpdateAttributeValues?.Select(_ => new ChangeSet(createOrUpdateAttributeValues: One(_))),
				this.DeleteAttributeValues?.Select(_ => new ChangeSet(deleteAttributeValues: new[] { _ })),
				this.DeleteEnumerationValues?.Select(_ => new ChangeSet(deleteEnumerationValues: new[] { _ })),
				this.DeleteInterests?.Select(_ => new ChangeSet(deleteInterests: new[] { _ })),
				this.DeletePeriods?.Select(_ => new ChangeSet(deletePeriods: new[] { _ })),
				this.DeleteAttributes?.Select(_ => new ChangeSet(deleteAttributes: new[] { _ })),
				this.DeleteItems?.Select(_ => new ChangeSet(deleteItems: new[] { _ })),
				this.DeletePeople?.Select(_ => new ChangeSet(deletePeople: new[] { _ })),
				stopped.Except(this.PeriodsEndUpdated).Select(_ => new ChangeSet(periodsStopTiming: new[] { _ })),
				this.PeriodsStartTiming?.Select(_ => new ChangeSet(periodsStartTiming: new[] { _ }))
			}.Where(_ => _ != null).SelectMany(_ => _);

			// count is the number of changes in the last part so far.
			var parts = new List<List<ChangeSet>>();
			var count = 0;

			foreach (var unit in units)
			{
				// A new part starts for the first unit, or when the unit would push the last part
				// over the maximum. A unit larger than the maximum still gets a part to itself, so
				// a two-change period unit exceeds a maximum of 1. Example with maximum 3 and unit
				// sizes 1, 1, 2, 1: the parts hold [1, 1] and [2, 1], that is 2 and 3 changes. An
				// empty change set gives no parts at all.
				if (count == 0 || count + unit.Count > maximumChangeCount)
				{
					parts.Add(new List<ChangeSet>());
					count = 0;
				}

				parts[parts.Count - 1].Add(unit);
				count += unit.Count;
			}

			// Merging a part turns its units back into one change set. Dictionary keys within a
			// part are distinct, so no update is overwritten, and a repeated id in a delete or
			// timing list collapses to one.
			return parts.Select(_ => Merge(_.ToArray())).ToArray();
		}

		/// <summary>
		/// Wraps one pair in its own dictionary to build a single-change unit.
		/// </summary>
		private static Dictionary<TKey, TValue> One<TKey, TValue>(KeyValuePair<TKey, TValue> kv)
		{
			return new Dictionary<TKey, TValue> { { kv.Key, kv.Value } };
		}

		/// <summary>
		/// Later dictionaries overwrite earlier ones key by key: if the first maps A to x and the
		/// second maps A to y, the result maps A to y. An empty result becomes null.
		/// </summary>
		private static Dictionary<TKey, TValue> MergeDictionaries<TKey, TValue>(IEnumerable<IDictionary<TKey, TValue>> dictionaries)
		{
			var merged = new Dictionary<TKey, TValue>();

			foreach (var kv in dictionaries.Where(_ => _ != null).SelectMany(_ => _))
				merged[kv.Key] = kv.Value;

			return merged.NullIfZeroCount();
		}

		/// <summary>
		/// Distinct uses default equality, which for the AttributeObjectCompositeKey record
		/// compares both ids; an empty result becomes null.
		/// </summary>
		private static List<T> MergeCollections<T>(IEnumerable<ICollection<T>> collections)
		{
			return collections.Where(_ => _ != null).SelectMany(_ => _).Distinct().ToList().NullIfZeroCount();
		}
	}
}
