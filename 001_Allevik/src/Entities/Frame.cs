using System;
using System.Collections.Generic;
using System.Linq;

namespace Allevik.Entities
{
	/// <summary>
	/// A snapshot of the data model. It holds its own copies, so it does not change when the model
	/// does.
	/// </summary>
	public class Frame
	{
		public Frame(
			IDictionary<Guid, Attribute> attributes,
			IDictionary<AttributeObjectCompositeKey, object> attributeValues,
			IDictionary<Guid, AttributeCorrelation<EnumerationValue>> enumerationValues,
			IDictionary<Guid, ItemPersonCorrelation<Interest>> interests,
			IDictionary<Guid, Item> items,
			IDictionary<Guid, Person> people,
			IDictionary<Guid, ItemPersonCorrelation<Period>> periods,
			IEnumerable<Guid> periodsTiming)
		{
			// The entities are cloned too, because Core updates its own in place.
			this.Attributes = attributes.ToDictionary(kv => kv.Key, kv => kv.Value.Clone());
			this.AttributeValues = new Dictionary<AttributeObjectCompositeKey, object>(attributeValues);
			this.EnumerationValues = enumerationValues.ToDictionary(kv => kv.Key, kv => kv.Value.Clone());
			this.Interests = interests.ToDictionary(kv => kv.Key, kv => kv.Value.Clone());
			this.Items = items.ToDictionary(kv => kv.Key, kv => kv.Value.Clone());
			this.People = people.ToDictionary(kv => kv.Key, kv => kv.Value.Clone());
			this.Periods = periods.ToDictionary(kv => kv.Key, kv => kv.Value.Clone());
			this.PeriodsTiming = periodsTiming.ToList();
		}

		/// <summary>
		/// Shares the copies of another frame, which no one changes.
		/// </summary>
		protected Frame(Frame frame)
		{
			this.Attributes = frame.Attributes;
			this.AttributeValues = frame.AttributeValues;
			this.EnumerationValues = frame.EnumerationValues;
			this.Interests = frame.Interests;
			this.Items = frame.Items;
			this.People = frame.People;
			this.Periods = frame.Periods;
			this.PeriodsTiming = frame.PeriodsTiming;
		}

		public Dictionary<Guid, Attribute> Attributes { get; }
		public Dictionary<AttributeObjectCompositeKey, object> AttributeValues { get; }
		public Dictionary<Guid, AttributeCorrelation<EnumerationValue>> EnumerationValues { get; }
		public Dictionary<Guid, ItemPersonCorrelation<Interest>> Interests { get; }
		public Dictionary<Guid, Item> Items { get; }
		public Dictionary<Guid, Person> People { get; }
		public Dictionary<Guid, ItemPersonCorrelation<Period>> Periods { get; }

		/// <summary>
		/// The ids of the periods being timed.
		/// </summary>
		public List<Guid> PeriodsTiming { get; }

		/// <summary>
		/// A change set that creates everything in the frame and starts its timing.
		/// </summary>
		public ChangeSet ToInitializationChangeSet()
		{
			return new ChangeSet(this.Attributes, this.AttributeValues, this.EnumerationValues, this.Interests, this.Items, this.People, this.Periods,
				periodsStartTiming: this.PeriodsTiming);
		}
	}
}
