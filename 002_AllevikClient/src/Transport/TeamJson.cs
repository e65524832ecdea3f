/*
 * Provides one shared Newtonsoft serializer for team transport payloads. Two private converters
 * and a contract resolver are plugged into it. Attribute value dictionaries become arrays of four
 * strings, frames delegate to their own serialize and deserialize methods, and two computed
 * ChangeSet properties are skipped. Serialize, Parse and To all go through the same settings, so
 * text written by one side reads back the same way on the other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Allevik.Entities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Allevik.Transport
{
    /// <summary>
    /// The JSON of the team transport, for the client and the server alike: change sets with their
    /// typed attribute values, and frames in their own JSON form.
    /// </summary>
    public static class TeamJson
    {
        /// <summary>
        /// Null members are omitted, and date-like strings stay strings instead of becoming
        /// DateTime values on read.
        /// </summary>
        public static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            Converters = { new AttributeValuesConverter(), new FrameConverter() },
            ContractResolver = new ChangeSetResolver()
        });

        public static string Serialize(object value)
        {
            var text = new StringWriter();
            // A null value is written as an empty object, "{}", not as "null".
            Serializer.Serialize(new JsonTextWriter(text), value ?? new object());
            return text.ToString();
        }

        /// <summary>
        /// Date parsing is turned off here too, so tokens match what Serializer reads and writes.
        /// </summary>
        public static JToken Parse(string json) => JToken.Load(new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None });

        /// <summary>
        /// Goes through Serializer so the custom converters and resolver apply when converting a
        /// parsed token.
        /// </summary>
        public static T To<T>(this JToken token) => token.ToObject<T>(Serializer);

        /// <summary>
        /// Each value as [attribute id, object id, type name, value].
        /// </summary>
        private class AttributeValuesConverter : JsonConverter<IDictionary<AttributeObjectCompositeKey, object>>
        {
            /// <summary>
            /// Each entry becomes a string array: attribute id, object id, the value's runtime full
            /// type name, and the value's own serialized text. A null value would fail at GetType.
            /// </summary>
            public override void WriteJson(JsonWriter writer, IDictionary<AttributeObjectCompositeKey, object> value, JsonSerializer serializer) =>
                serializer.Serialize(writer, value.Select(kv => new[] { kv.Key.AttributeId.ToString(), kv.Key.ObjectId.ToString(), kv.Value.GetType().FullName, kv.Value.SerializeValue() }));

            /// <summary>
            /// A JSON null gives a null dictionary. Otherwise each array is rebuilt into a
            /// composite key and a value deserialized into the type named in slot 2. Two entries
            /// with the same id pair make ToDictionary throw ArgumentException.
            /// </summary>
            public override IDictionary<AttributeObjectCompositeKey, object> ReadJson(JsonReader reader, Type objectType, IDictionary<AttributeObjectCompositeKey, object> existingValue, bool hasExistingValue, JsonSerializer serializer) =>
                reader.TokenType == JsonToken.Null ? null : JArray.Load(reader).ToDictionary(v => new AttributeObjectCompositeKey(Guid.Parse((string)v[0]), Guid.Parse((string)v[1])), v => ((string)v[3]).DeserializeValue(Type.GetType((string)v[2])));
        }

        private class FrameConverter : JsonConverter<Frame>
        {
            /// <summary>
            /// Blocks on the async frame writer, and the cast needs the writer to be a
            /// JsonTextWriter, as Serialize above supplies.
            /// </summary>
            public override void WriteJson(JsonWriter writer, Frame value, JsonSerializer serializer) => value.SerializeAsync((JsonTextWriter)writer).GetAwaiter().GetResult();

            /// <summary>
            /// Loads the whole frame object as a token first, then hands it to Frame.Deserialize.
            /// </summary>
            public override Frame ReadJson(JsonReader reader, Type objectType, Frame existingValue, bool hasExistingValue, JsonSerializer serializer) => Frame.Deserialize(JToken.Load(reader));
        }

        /// <summary>
        /// A change set is read through its constructor; its derived properties are not written.
        /// </summary>
        private class ChangeSetResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(System.Reflection.MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                // The pattern binds before &&, so only properties declared on ChangeSet with one
                // of the two names are ignored; |= keeps any ignore the base resolver already set.
                property.Ignored |= member.DeclaringType == typeof(ChangeSet) && property.PropertyName is nameof(ChangeSet.PeriodsEndUpdated) or nameof(ChangeSet.IsEmpty);
                return property;
            }
        }
    }
}
