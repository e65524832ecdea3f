using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace Allevik.Client.Windows
{
	/// <summary>
	/// Used to allocate, retrieve, update, and delete persistent data stored within the open database, as database
	/// settings named by the extension's id followed by the key.
	/// </summary>
	public class ExtensionDatabaseStorage : IExtensionStorage
	{
		/// <summary>
		/// Kept in the mounted database's settings, so values are saved with it.
		/// </summary>
		public ExtensionDatabaseStorage(IClientProxy clientProxy, Guid extensionId)
		{
			this.clientProxy = clientProxy;
			settings = clientProxy.GetDatabaseSettings;
			prefix = Prefix(extensionId);
		}

		/// <summary>
		/// Read-only, over the settings read from the database file before its proxy exists (null when it has none).
		/// </summary>
		public ExtensionDatabaseStorage(IEnumerable<KeyValuePair<string, string>> databaseSettings, Guid extensionId)
		{
			settings = () => databaseSettings ?? Enumerable.Empty<KeyValuePair<string, string>>();
			prefix = Prefix(extensionId);
		}

		/// <summary>
		/// Null when the storage is read-only.
		/// </summary>
		private readonly IClientProxy clientProxy;
		private readonly string prefix;
		private readonly Func<IEnumerable<KeyValuePair<string, string>>> settings;

		public IReadOnlyList<string> Keys => settings().Where(setting => setting.Key.StartsWith(prefix, StringComparison.Ordinal)).Select(setting => setting.Key.Substring(prefix.Length)).ToImmutableArray();

		private static string Prefix(Guid extensionId) => "Extension " + extensionId.ToString("B") + " ";

		public void Clear()
		{
			foreach (var key in Keys)
				Set(key, null);
		}

		/// <summary>
		/// Values are stored as JSON; a missing key yields default(T).
		/// </summary>
		public T Get<T>(string key) => settings().FirstOrDefault(setting => setting.Key == prefix + key).Value is string json ? JsonConvert.DeserializeObject<T>(json) : default;

		public void Set(string key, object value)
		{
			if (clientProxy == null)
				throw new InvalidOperationException("The database storage is read-only while the database is loading.");
			// Setting null deletes the key rather than storing the JSON text "null".
			if (value == null)
				clientProxy.DeleteDatabaseSetting(prefix + key);
			else
				clientProxy.SetDatabaseSetting(prefix + key, JsonConvert.SerializeObject(value));
		}
	}
}
