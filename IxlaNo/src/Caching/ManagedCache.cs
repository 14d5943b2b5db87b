/*
 * Flushable handle over an ICache that also supplies its statistics; FlushCacheCore clears the
 * cache under the lock object the owner supplied, excluding only code that locks that same object.
 */
namespace IxlaNo.Caching
{
	public class ManagedCache<TKey, TValue> : ManagedCacheBase
	{
		private ICache<TKey, TValue> _cache;
		private object _cacheLockObject;

		public ManagedCache(ICache<TKey, TValue> cache, object cacheLockObject, string cacheName)
			: base(cacheName, cache)
		{
			_cache = cache;
			_cacheLockObject = cacheLockObject;
		}

		public override bool IsStatic { get { return false; } }

		protected override void FlushCacheCore()
		{
			lock (GetLockObject())
			{
				_cache.Clear();
			}
		}

		private object GetLockObject()
		{
			return _cacheLockObject;
		}
	}
}
