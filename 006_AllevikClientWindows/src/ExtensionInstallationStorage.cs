/*
 * Keeps an extension's persistent values as JSON strings in a concurrent dictionary held by the
 * configuration under the extension's id, so every instance built for the same id reads and writes
 * the same entries.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace Allevik.Client.Windows
{
	/// <summary>
	/// Used to allocate, retrieve, update, and delete persistent data stored within the installation directory of an extension.
	/// </summary>
	public class ExtensionInstallationStorage : IExtensionStorage
	{
		public ExtensionInstallationStorage(Configuration configuration, Guid extensionId)
		{
			// Reuses the dictionary already stored for this id, or creates an empty one and adds
			// it to the configuration on first use.
			if (!configuration.ExtensionsStorage.TryGetValue(extensionId, out var dictionary))
				configuration.ExtensionsStorage.Add(extensionId, dictionary = new ConcurrentDictionary<string, string>());
			this.dictionary = dictionary;
		}

		public IReadOnlyList<string> Keys => dictionary.Keys.ToImmutableArray();

		private readonly ConcurrentDictionary<string, string> dictionary;

		public void Clear() => dictionary.Clear();

		public T Get<T>(string key) => dictionary.TryGetValue(key, out var json) ? JsonConvert.DeserializeObject<T>(json) : default;

		public void Set(string key, object value)
		{
			// A null value deletes the key instead of storing JSON null, so a later Get returns
			// default(T) for it.
			if (value == null)
			{
				dictionary.TryRemove(key, out var _);
				return;
			}

			var json = JsonConvert.SerializeObject(value);
			dictionary.AddOrUpdate(key, json, (k, v) => json);
		}
	}
}
