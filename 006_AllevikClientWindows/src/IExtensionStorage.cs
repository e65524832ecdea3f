using System.Collections.Generic;

namespace Allevik.Client.Windows
{
	/// <summary>
	/// Persistent key/value data of one extension.
	/// </summary>
	public interface IExtensionStorage
	{
		IReadOnlyList<string> Keys { get; }

		void Clear();

		T Get<T>(string key);

		void Set(string key, object value);
	}
}
