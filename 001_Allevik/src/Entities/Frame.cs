/*
 * Holds copies of the data model's dictionaries (attributes, attribute values, enumeration values,
 * interests, items, people and periods) plus the ids of timed periods, and converts them to and
 * from XML and JSON. Both writers go through ToRecords, which flattens each entry into a
 * one-letter tag and named fields. Both readers turn their input into pairs of a tag and a field
 * lookup for FromRecords, which rebuilds the dictionaries and passes them through the public
 * constructor. Values become text through SerializeValue and are parsed back through
 * DeserializeValue. A frame can also become a change set that recreates its contents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Allevik.Entities
{
	/// <summary>
	/// A snapshot of the data model. It holds its own copies, so it does not change when the model
	/// does.
	/// </summary>
	public class Frame
	{
		/// <summary>
		/// Only the root element is written with this namespace; the readers match child elements
		/// by local name, so a child's namespace does not affect reading.
		/// </summary>
		public const string XmlNamespaceUri = "http://schemas.valdeno.com/allevik/frame/v1.0";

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
			// Only the map is new; the values are object references and are not cloned.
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
			// The dictionaries are the same instances, so a change made through either frame shows
			// in both.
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
			// The frame's own dictionaries are passed, not copies.
			return new ChangeSet(this.Attributes, this.AttributeValues, this.EnumerationValues, this.Interests, this.Items, this.People, this.Periods,
				periodsStartTiming: this.PeriodsTiming);
		}

		/// <summary>
		/// Writes the element "frame", one child per record with its fields as attributes.
		/// </summary>
		public async Task SerializeAsync(XmlWriter writer)
		{
			await writer.WriteStartElementAsync(null, "frame", XmlNamespaceUri).ConfigureAwait(false);
			// Each record becomes one element; for example, an attribute named Size with no notes
			// that is not an enumeration is written as an element a with only i and n.
			foreach (var (tag, fields) in this.ToRecords())
			{
				await writer.WriteStartElementAsync(null, tag, null).ConfigureAwait(false);
				// Null fields become absent attributes, which the reader's lookup returns as null.
				foreach (var (name, value) in fields.Where(_ => _.Value != null))
					await writer.WriteAttributeStringAsync(null, name, null, value.SerializeValue()).ConfigureAwait(false);
				await writer.WriteEndElementAsync().ConfigureAwait(false);
			}
			await writer.WriteEndElementAsync().ConfigureAwait(false);
		}

		/// <summary>
		/// Writes an object with an array of records per tag, each record an object of strings.
		/// </summary>
		public async Task SerializeAsync(JsonTextWriter writer)
		{
			await writer.WriteStartObjectAsync().ConfigureAwait(false);
			// GroupBy keeps tags in the order they first appear, so a kind with no entries gets no
			// property at all.
			foreach (var records in this.ToRecords().GroupBy(_ => _.Tag))
			{
				await writer.WritePropertyNameAsync(records.Key).ConfigureAwait(false);
				await writer.WriteStartArrayAsync().ConfigureAwait(false);
				foreach (var (_, fields) in records)
				{
					await writer.WriteStartObjectAsync().ConfigureAwait(false);
					foreach (var (name, value) in fields.Where(_ => _.Value != null))
					{
						await writer.WritePropertyNameAsync(name).ConfigureAwait(false);
						// Every value is written as a JSON string, including booleans and times,
						// so the reader parses text in every case.
						await writer.WriteValueAsync(value.SerializeValue()).ConfigureAwait(false);
					}
					await writer.WriteEndObjectAsync().ConfigureAwait(false);
				}
				await writer.WriteEndArrayAsync().ConfigureAwait(false);
			}
			await writer.WriteEndObjectAsync().ConfigureAwait(false);
		}

		public static Frame Deserialize(XElement element)
		{
			// The lookup returns null for an absent attribute, matching the skipped null fields.
			return FromRecords(element.Elements().Select(e => (e.Name.LocalName, (Func<string, string>)(name => e.Attribute(name)?.Value))));
		}

		/// <summary>
		/// Reads the JSON object; a string that the reader took for a date is written back as it was.
		/// </summary>
		public static Frame Deserialize(JToken token)
		{
			// A missing property gives null, because the string cast of a null token is null.
			return FromRecords(((JObject)token).Properties().SelectMany(p => p.Value.Select(r => (p.Name, (Func<string, string>)(name =>
				r[name] is JValue { Value: DateTime dateTime } ? dateTime.SerializeValue() : (string)r[name])))));
		}

		/// <summary>
		/// The frame as records: a tag for the kind (a attribute, e enumeration value, t item, p person,
		/// i interest, r period, v attribute value, m timing period) and its fields; null fields are left out.
		/// </summary>
		private IEnumerable<(string Tag, (string Name, object Value)[] Fields)> ToRecords()
		{
			foreach (var kv in this.Attributes)
				yield return ("a", new (string, object)[] { ("i", kv.Key), ("n", kv.Value.Name), ("o", kv.Value.Notes), ("e", kv.Value.IsEnumeration ? (object)true : null) });
			foreach (var kv in this.EnumerationValues)
				yield return ("e", new (string, object)[] { ("i", kv.Key), ("a", kv.Value.AttributeId), ("n", kv.Value.CorrelatedEntity.Name) });
			foreach (var kv in this.Items)
				yield return ("t", new (string, object)[] { ("i", kv.Key), ("n", kv.Value.Name), ("o", kv.Value.Notes) });
			foreach (var kv in this.People)
				yield return ("p", new (string, object)[] { ("i", kv.Key), ("n", kv.Value.Name), ("w", kv.Value.WentAway) });
			foreach (var kv in this.Interests)
				yield return ("i", new (string, object)[] { ("i", kv.Key), ("t", kv.Value.ItemId), ("p", kv.Value.PersonId), ("c", kv.Value.CorrelatedEntity.Complete), ("d", kv.Value.CorrelatedEntity.Due), ("e", kv.Value.CorrelatedEntity.Estimate) });
			foreach (var kv in this.Periods)
				yield return ("r", new (string, object)[] { ("i", kv.Key), ("t", kv.Value.ItemId), ("p", kv.Value.PersonId), ("s", kv.Value.CorrelatedEntity.Start), ("e", kv.Value.CorrelatedEntity.End), ("o", kv.Value.CorrelatedEntity.Notes) });
			foreach (var kv in this.AttributeValues)
				yield return ("v", new (string, object)[] { ("a", kv.Key.AttributeId), ("t", kv.Key.ObjectId), ("y", kv.Value.GetType().FullName), ("v", kv.Value) });
			foreach (var id in this.PeriodsTiming)
				yield return ("m", new (string, object)[] { ("i", id) });
		}

		/// <summary>
		/// Parses records in input order and ignores unknown tags, because the switch has no
		/// default.
		/// </summary>
		private static Frame FromRecords(IEnumerable<(string Tag, Func<string, string> Field)> records)
		{
			var attributes = new Dictionary<Guid, Attribute>();
			var attributeValues = new Dictionary<AttributeObjectCompositeKey, object>();
			var enumerationValues = new Dictionary<Guid, AttributeCorrelation<EnumerationValue>>();
			var interests = new Dictionary<Guid, ItemPersonCorrelation<Interest>>();
			var items = new Dictionary<Guid, Item>();
			var people = new Dictionary<Guid, Person>();
			var periods = new Dictionary<Guid, ItemPersonCorrelation<Period>>();
			var periodsTiming = new List<Guid>();

			foreach (var (tag, field) in records)
			{
				// An absent id fails here, because Guid.Parse rejects null, so every record must
				// carry its key fields.
				Guid Id(string name) => field(name).DeserializeValue<Guid>();
				// Optional fields: an absent one gives null instead of failing.
				T? Value<T>(string name) where T : struct => field(name)?.DeserializeValue<T>();

				switch (tag)
				{
					// Dictionary.Add throws on a second record with the same id, so duplicates
					// fail the whole read.
					case "a": attributes.Add(Id("i"), new Attribute(field("n"), field("o"), Value<bool>("e") == true)); break;
					case "e": enumerationValues.Add(Id("i"), new AttributeCorrelation<EnumerationValue>(Id("a"), new EnumerationValue(field("n")))); break;
					case "t": items.Add(Id("i"), new Item(field("n"), field("o"))); break;
					case "p": people.Add(Id("i"), new Person(field("n"), Value<DateTime>("w"))); break;
					case "i": interests.Add(Id("i"), new ItemPersonCorrelation<Interest>(Id("t"), Id("p"), new Interest(Value<DateTime>("c"), Value<DateTime>("d"), Value<TimeSpan>("e")))); break;
					// Period takes the end first; both times are required, because .Value throws
					// when the field is absent.
					case "r": periods.Add(Id("i"), new ItemPersonCorrelation<Period>(Id("t"), Id("p"), new Period(Value<DateTime>("e").Value, Value<DateTime>("s").Value, field("o")))); break;
					// Type.GetType finds a name without an assembly only in the calling assembly
					// and the core library; otherwise it returns null, and DeserializeValue then
					// returns the text unchanged.
					case "v": attributeValues.Add(new AttributeObjectCompositeKey(Id("a"), Id("t")), field("v").DeserializeValue(Type.GetType(field("y")))); break;
					case "m": periodsTiming.Add(Id("i")); break;
				}
			}

			// The public constructor clones the freshly built entities once more.
			return new Frame(attributes, attributeValues, enumerationValues, interests, items, people, periods, periodsTiming);
		}
	}
}
