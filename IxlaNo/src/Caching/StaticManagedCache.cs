/*
 * Handle for a static cache; IsStatic is true, so ManagedCacheBase.FlushCache throws
 * InvalidOperationException before FlushCacheCore can run.
 */
using System;

namespace IxlaNo.Caching
{
	public class StaticManagedCache<TKey, TValue> : ManagedCacheBase
	{
		private IStaticCache<TKey, TValue> _cache;

		public StaticManagedCache(IStaticCache<TKey, TValue> cache, string cacheName)
			: base(cacheName, cache)
		{
			_cache = cache;
		}

		public override bool IsStatic { get { return true; } }

		protected override void FlushCacheCore()
		{
			throw new NotSupportedException();
		}
	}
}
