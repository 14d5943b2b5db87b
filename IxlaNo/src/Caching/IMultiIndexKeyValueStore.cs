namespace IxlaNo.Caching
{
	/// <summary>
	/// A key-value store that also answers lookups through named secondary indexes.
	/// </summary>
	public interface IMultiIndexKeyValueStore<TKey, TValue> : IKeyValueStore<TKey, TValue>, IMultiIndexProvider<TValue>
	{
	}
}
