/*
 * Checks that a Frame, a set of entity dictionaries plus an array of ids, survives being written
 * and read back through both XML and JSON, and that SerializeValue and DeserializeValue keep value
 * types. Each round trip writes the frame to a string with SerializeAsync, then parses it with the
 * matching Frame.Deserialize overload. The full test fills every dictionary, using null, empty and
 * markup-bearing texts, a default Interest and a timed one. The empty test checks that empty
 * collections come back empty and give an empty initialization change set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Allevik.Entities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using Attribute = Allevik.Entities.Attribute;

namespace Allevik.Tests
{
	public class FrameTests
	{
		/// <summary>
		/// The time has a quarter-second fraction and Utc kind, so each round trip must keep
		/// sub-second precision and the kind; the expected text below shows seven fraction digits
		/// and a trailing Z.
		/// </summary>
		private static readonly DateTime T0 = new DateTime(2024, 5, 1, 9, 0, 0, 250, DateTimeKind.Utc);

		private static async Task<Frame> XmlRoundTripAsync(Frame frame)
		{
			var text = new StringWriter();
			// Async = true is required before an XmlWriter accepts async calls. The writer is
			// disposed before ToString so that its buffered output is flushed into the
			// StringWriter.
			using (var writer = XmlWriter.Create(text, new XmlWriterSettings { Async = true }))
				await frame.SerializeAsync(writer);
			return Frame.Deserialize(XElement.Parse(text.ToString()));
		}

		// Read as JToken.Parse reads it, dates parsed, to show the strings come back as written.
		private static async Task<Frame> JsonRoundTripAsync(Frame frame)
		{
			var text = new StringWriter();
			// Disposing the JSON writer before ToString makes sure the text is complete before it
			// is parsed.
			using (var writer = new JsonTextWriter(text))
				await frame.SerializeAsync(writer);
			return Frame.Deserialize(JToken.Parse(text.ToString()));
		}

		[Fact]
		public async Task EveryEntityValueAndTimingPeriodRoundTripsThroughXmlAndJson()
		{
			Guid ann = Guid.NewGuid(), report = Guid.NewGuid(), cost = Guid.NewGuid(), priority = Guid.NewGuid(), high = Guid.NewGuid(), note = Guid.NewGuid(), due = Guid.NewGuid(), count = Guid.NewGuid(), slice = Guid.NewGuid();
			// The attribute values hold one value of each kind: a decimal, a Guid pointing at an
			// enumeration value, text with XML and JSON special characters, a DateTime and an int.
			// The attributes' notes cover text, null and empty.
			var frame = new Frame(
				new Dictionary<Guid, Attribute> { [cost] = new Attribute("Cost", "in euro"), [priority] = new Attribute("Priority", null, true), [note] = new Attribute("Note", ""), [due] = new Attribute("Due", null), [count] = new Attribute("Count", null) },
				new Dictionary<AttributeObjectCompositeKey, object> { [new AttributeObjectCompositeKey(cost, report)] = 12.5m, [new AttributeObjectCompositeKey(priority, report)] = high, [new AttributeObjectCompositeKey(note, report)] = "<a & \"b\">", [new AttributeObjectCompositeKey(due, report)] = T0, [new AttributeObjectCompositeKey(count, report)] = 3 },
				new Dictionary<Guid, AttributeCorrelation<EnumerationValue>> { [high] = new AttributeCorrelation<EnumerationValue>(priority, new EnumerationValue("High")) },
				new Dictionary<Guid, ItemPersonCorrelation<Interest>> { [Guid.NewGuid()] = new ItemPersonCorrelation<Interest>(report, ann, new Interest(T0, T0.AddDays(1), TimeSpan.FromHours(1.5))), [Guid.NewGuid()] = new ItemPersonCorrelation<Interest>(report, ann, new Interest()) },
				new Dictionary<Guid, Item> { [report] = new Item("Report", "yearly") },
				new Dictionary<Guid, Person> { [ann] = new Person("Ann", T0), [Guid.NewGuid()] = new Person("Bob") },
				new Dictionary<Guid, ItemPersonCorrelation<Period>> { [slice] = new ItemPersonCorrelation<Period>(report, ann, new Period(T0.AddHours(1), T0, "notes")) },
				new[] { slice });

			// Both round trips start from the same frame, and each result is checked on its own.
			foreach (var read in new[] { await XmlRoundTripAsync(frame), await JsonRoundTripAsync(frame) })
			{
				// strict: true also fails when the read object has members that the original
				// lacks.
				Assert.Equivalent(frame, read, strict: true);
				// Equal values of the same type: 12.5m stays decimal, 3 int, the Guid a Guid.
				Assert.Equal(frame.AttributeValues, read.AttributeValues);
				// The period was built with T0 as its second argument, and the read Start must
				// equal T0 with its Utc kind intact.
				Assert.Equal(DateTimeKind.Utc, read.Periods[slice].CorrelatedEntity.Start.Kind);
				Assert.Equal(T0, read.Periods[slice].CorrelatedEntity.Start);
			}
		}

		[Fact]
		public async Task AnEmptyFrameReadsBackAsEmptyCollections()
		{
			// Every dictionary and the id array are empty, so the writers must produce, and the
			// readers accept, a frame with no elements at all.
			var empty = new Frame(new Dictionary<Guid, Attribute>(), new Dictionary<AttributeObjectCompositeKey, object>(), new Dictionary<Guid, AttributeCorrelation<EnumerationValue>>(), new Dictionary<Guid, ItemPersonCorrelation<Interest>>(), new Dictionary<Guid, Item>(), new Dictionary<Guid, Person>(), new Dictionary<Guid, ItemPersonCorrelation<Period>>(), new Guid[0]);

			foreach (var read in new[] { await XmlRoundTripAsync(empty), await JsonRoundTripAsync(empty) })
			{
				Assert.Empty(read.Items);
				Assert.Empty(read.PeriodsTiming);
				// Nothing read back from an empty frame may turn into an entry of the
				// initialization change set.
				Assert.True(read.ToInitializationChangeSet().IsEmpty);
			}
		}

		[Fact]
		public void ValuesReadAsTheirTypeNullableUnwrappedOrAsTextWithoutAType()
		{
			// A Utc DateTime is written as round-trip text, and reading it back must restore the
			// Utc kind.
			var utc = T0.SerializeValue();

			Assert.Equal("2024-05-01T09:00:00.2500000Z", utc);
			Assert.Equal(DateTimeKind.Utc, utc.DeserializeValue<DateTime>().Kind);
			// A nullable target type is parsed as its underlying int.
			Assert.Equal(90, "90".DeserializeValue<int?>());
			Assert.Equal(DayOfWeek.Monday, DayOfWeek.Monday.SerializeValue().DeserializeValue(typeof(DayOfWeek)));
			Assert.Equal(TimeSpan.FromMinutes(90), TimeSpan.FromMinutes(90).SerializeValue().DeserializeValue<TimeSpan>());
			// With a null type, the text comes back unchanged as a string.
			Assert.Equal("x", "x".DeserializeValue(null));
		}
	}
}
