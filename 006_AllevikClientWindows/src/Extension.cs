using Newtonsoft.Json;
using NuGet;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;

namespace Allevik.Client.Windows
{
	/// <summary>
	/// A loaded extension, found by its id.
	/// </summary>
	public class Extension
	{
		static readonly ConcurrentDictionary<Guid, Extension> loaded = new ConcurrentDictionary<Guid, Extension>();

		/// <summary>
		/// The converters a manifest is read with: package versions are written as text, e.g. "1.2.3-beta".
		/// </summary>
		public static JsonConverter[] JsonConverters { get; } = { new SemanticVersionConverter() };

		/// <summary>
		/// The manifest read with JsonConverters; an empty file throws, as a damaged one does.
		/// </summary>
		public static async Task<ExtensionManifest> ReadManifestAsync(FileInfo manifestFileInfo)
		{
			using (var manifestFileReader = manifestFileInfo.OpenRead())
			using (var manifestFileStreamReader = new StreamReader(manifestFileReader))
				return JsonConvert.DeserializeObject<ExtensionManifest>(await manifestFileStreamReader.ReadToEndAsync().ConfigureAwait(false), JsonConverters)
					?? throw new InvalidDataException("The manifest is empty.");
		}

		public Extension(string name, ExtensionGlobals globals)
		{
			Name = name;
			Globals = globals;
			loaded[globals.Id] = this;
		}

		public ExtensionGlobals Globals { get; }

		public string Name { get; }

		public static bool TryGetExtensionById(Guid id, out Extension extension) => loaded.TryGetValue(id, out extension);

		class SemanticVersionConverter : JsonConverter<SemanticVersion>
		{
			public override SemanticVersion ReadJson(JsonReader reader, Type objectType, SemanticVersion existingValue, bool hasExistingValue, JsonSerializer serializer) =>
				reader.Value is string text ? SemanticVersion.Parse(text) : null;

			public override void WriteJson(JsonWriter writer, SemanticVersion value, JsonSerializer serializer) => writer.WriteValue(value.ToString());
		}
	}
}
