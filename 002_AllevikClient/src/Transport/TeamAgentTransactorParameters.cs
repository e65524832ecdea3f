/*
 * Holds the address the team agent connects to and this device's optional paired client id, and
 * reads and writes them as either an XML element or a JSON object. The two Deserialize overloads
 * read what the matching SerializeAsync overloads write. A missing pairing id stays absent in both
 * forms, so it reads back as null.
 */
using System;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Allevik.Transport
{
    /// <summary>
    /// Where the team agent connects; saved with a team database.
    /// </summary>
    public class TeamAgentTransactorParameters
    {
        /// <summary>
        /// The element is written in this namespace; Deserialize(XElement) reads the two attributes
        /// by unqualified name and does not check the element's name or namespace.
        /// </summary>
        public const string XmlNamespaceUri = "http://schemas.valdeno.com/allevik/teamAgentParameters/v1.0";

        public string Url { get; set; }

        /// <summary>
        /// This device's pairing with the team, set by pairing and kept for the next session.
        /// </summary>
        public Guid? PairedClientId { get; set; }

        /// <summary>
        /// A missing attribute gives null for either property; the Guid? conversion on XAttribute
        /// yields null for a missing attribute and throws FormatException on text that is not a
        /// GUID.
        /// </summary>
        public static TeamAgentTransactorParameters Deserialize(XElement element) =>
            new TeamAgentTransactorParameters { Url = element.Attribute("url")?.Value, PairedClientId = (Guid?)element.Attribute("pairedClientId") };

        /// <summary>
        /// Missing properties give nulls; the explicit Guid? conversion on JToken accepts a null
        /// token.
        /// </summary>
        public static TeamAgentTransactorParameters Deserialize(JToken token) =>
            new TeamAgentTransactorParameters { Url = token["url"]?.Value<string>(), PairedClientId = (Guid?)token["pairedClientId"] };

        public async Task SerializeAsync(XmlWriter writer)
        {
            await writer.WriteStartElementAsync(null, "teamAgentParameters", XmlNamespaceUri).ConfigureAwait(false);
            await writer.WriteAttributeStringAsync(null, "url", null, Url).ConfigureAwait(false);
            // The attribute is left out when there is no pairing, which reads back as null.
            if (PairedClientId != null)
                await writer.WriteAttributeStringAsync(null, "pairedClientId", null, PairedClientId.ToString()).ConfigureAwait(false);
            await writer.WriteEndElementAsync().ConfigureAwait(false);
        }

        public async Task SerializeAsync(JsonTextWriter writer)
        {
            await writer.WriteStartObjectAsync().ConfigureAwait(false);
            await writer.WritePropertyNameAsync("url").ConfigureAwait(false);
            // Url is written even when null, as a JSON null, which Deserialize(JToken) reads back
            // as null.
            await writer.WriteValueAsync(Url).ConfigureAwait(false);
            if (PairedClientId != null)
            {
                await writer.WritePropertyNameAsync("pairedClientId").ConfigureAwait(false);
                await writer.WriteValueAsync(PairedClientId.ToString()).ConfigureAwait(false);
            }
            await writer.WriteEndObjectAsync().ConfigureAwait(false);
        }
    }
}
