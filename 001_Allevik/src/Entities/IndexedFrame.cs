/*
 * Extends a frame with lookup tables from an owner id to the ids or keys that belong to it, plus
 * two one-to-one timing maps keyed by period and by person. The constructor keeps its own copies
 * of every table it is given, so afterwards the caller's tables and this frame can change
 * independently.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Allevik.Entities
{
	/// <summary>
	/// A frame with Core's indexes: which keys and ids belong to each attribute, enumeration value,
	/// item and person, and who times what.
	/// </summary>
	public class IndexedFrame : Frame
	{
		/// <summary>
		/// Every index argument must be non-null, since copying a null one throws.
		/// </summary>
		public IndexedFrame(
			Frame frame,
			IDictionary<Guid, List<AttributeObjectCompositeKey>> attributeValueKeysByAttributeId,
			IDictionary<Guid, List<AttributeObjectCompositeKey>> attributeValueKeysByEnumerationValueId,
			IDictionary<Guid, List<AttributeObjectCompositeKey>> attributeValueKeysByObjectId,
			IDictionary<Guid, List<Guid>> enumerationValueIdsByAttributeId,
			IDictionary<Guid, List<Guid>> interestIdsByItemId,
			IDictionary<Guid, List<Guid>> interestIdsByPersonId,
			IDictionary<Guid, List<Guid>> periodIdsByItemId,
			IDictionary<Guid, List<Guid>> periodIdsByPersonId,
			IDictionary<Guid, Guid> timingByPeriodId,
			IDictionary<Guid, Guid> timingByPersonId)
			: base(frame)
		{
			// Each list is copied as well as the dictionary, so adding to a list here leaves the
			// caller's list unchanged, and the other way round.
			this.AttributeValueKeysByAttributeId = Copy(attributeValueKeysByAttributeId);
			this.AttributeValueKeysByEnumerationValueId = Copy(attributeValueKeysByEnumerationValueId);
			this.AttributeValueKeysByObjectId = Copy(attributeValueKeysByObjectId);
			this.EnumerationValueIdsByAttributeId = Copy(enumerationValueIdsByAttributeId);
			this.InterestIdsByItemId = Copy(interestIdsByItemId);
			this.InterestIdsByPersonId = Copy(interestIdsByPersonId);
			this.PeriodIdsByItemId = Copy(periodIdsByItemId);
			this.PeriodIdsByPersonId = Copy(periodIdsByPersonId);
			// The timing maps hold single Guids, so copying the dictionary is enough.
			this.TimingByPeriodId = new Dictionary<Guid, Guid>(timingByPeriodId);
			this.TimingByPersonId = new Dictionary<Guid, Guid>(timingByPersonId);
		}

		public Dictionary<Guid, List<AttributeObjectCompositeKey>> AttributeValueKeysByAttributeId { get; }
		public Dictionary<Guid, List<AttributeObjectCompositeKey>> AttributeValueKeysByEnumerationValueId { get; }
		public Dictionary<Guid, List<AttributeObjectCompositeKey>> AttributeValueKeysByObjectId { get; }
		public Dictionary<Guid, List<Guid>> EnumerationValueIdsByAttributeId { get; }
		public Dictionary<Guid, List<Guid>> InterestIdsByItemId { get; }
		public Dictionary<Guid, List<Guid>> InterestIdsByPersonId { get; }
		public Dictionary<Guid, List<Guid>> PeriodIdsByItemId { get; }
		public Dictionary<Guid, List<Guid>> PeriodIdsByPersonId { get; }
		public Dictionary<Guid, Guid> TimingByPeriodId { get; }
		public Dictionary<Guid, Guid> TimingByPersonId { get; }

		/// <summary>
		/// Builds a new dictionary with a new list per key; the elements are Guids or record keys
		/// and are shared as they are.
		/// </summary>
		private static Dictionary<Guid, List<T>> Copy<T>(IDictionary<Guid, List<T>> index)
		{
			return index.ToDictionary(kv => kv.Key, kv => kv.Value.ToList());
		}
	}
}
