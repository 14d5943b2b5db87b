/*
 * Adds mutation to the read-only key/value store: add, update, set, remove and clear.
 */
namespace IxlaNo.Caching
{
	public interface IKeyValueStore<TKey, TValue> : IReadOnlyKeyValueStore<TKey, TValue>
	{
		void Add(TKey key, TValue value);

		void Clear();

		bool Remove(TKey key);

		void Update(TKey key, TValue value);

		void Set(TKey key, TValue value);
	}
}
