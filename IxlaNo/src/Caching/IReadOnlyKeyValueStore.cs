/*
 * Read-only key/value lookup that also enumerates its pairs, keys and values.
 */
using System.Collections.Generic;

namespace IxlaNo.Caching
{
	public interface IReadOnlyKeyValueStore<TKey, TValue>
		: IEnumerable<KeyValuePair<TKey, TValue>>
	{
		bool ContainsKey(TKey key);

		TValue GetValue(TKey key);

		bool TryGetValue(TKey key, out TValue value);

		IEnumerable<TValue> Values { get; }

		IEnumerable<TKey> Keys { get; }
	}
}
