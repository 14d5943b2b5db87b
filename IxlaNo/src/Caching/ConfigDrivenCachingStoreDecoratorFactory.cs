/*
 * Wraps a store in a caching decorator when the configuration enables caching for the store's
 * concept type; otherwise it hands the store back unchanged. Both Decorate overloads go through
 * DecorateCustom, each passing a constructor for either a plain or a natural-keyed caching store.
 * DecorateCustom builds a transactional LRU cache and, when query caching applies, a query cache.
 * It then registers the new container with the shared CachingManager before returning it.
 */
using IxlaNo.Data;
using System;

namespace IxlaNo.Caching
{
    public class ConfigDrivenCachingStoreDecoratorFactory : ICachingStoreDecoratorFactory
    {
        private CachingManager _manager;
        private CachingConfiguration _config;
        /// <summary>
        /// Passed as the clone argument to every caching store this factory builds.
        /// </summary>
        private bool _clone;

        public ConfigDrivenCachingStoreDecoratorFactory(CachingManager manager, CachingConfiguration config, bool clone = false)
        {
            _manager = manager;
            _config = config;
            _clone = clone;
        }

        public IStore<TConcept, TKey> Decorate<TConcept, TKey>(IStore<TConcept, TKey> store, IQueryCriteriaProvider<TConcept, TKey> queryCriteriaProvider)
            where TConcept : IKeyedConcept<TKey>, ICloneable<TConcept>, IPartialLoadable<TConcept>, new()
            where TKey : struct, IEquatable<TKey>
        {
            return DecorateCustom(
                store,
                queryCriteriaProvider,
                (s, c, q) => new CachingStore<TConcept, TKey>(s, c, q, _clone));
        }

        public INaturalKeyedStore<TConcept, TKey, TNaturalKey> Decorate<TConcept, TKey, TNaturalKey>(INaturalKeyedStore<TConcept, TKey, TNaturalKey> store, IQueryCriteriaProvider<TConcept, TKey> queryCriteriaProvider)
            where TConcept : IKeyedConcept<TKey>, INaturalKeyedConcept<TNaturalKey>, ICloneable<TConcept>, IPartialLoadable<TConcept>, new()
            where TKey : struct, IEquatable<TKey>
            where TNaturalKey : IEquatable<TNaturalKey>, IComparable<TNaturalKey>
        {
            return DecorateCustom(
                store,
                queryCriteriaProvider,
                (s, c, q) => new CachingNaturalKeyedStore<TConcept, TKey, TNaturalKey>(s, c, q, _clone));
        }

        public TStore DecorateCustom<TConcept, TKey, TStore, TCachingStore>(TStore store, IQueryCriteriaProvider<TConcept, TKey> queryCriteriaProvider, Func<TStore, ICache<TKey, TConcept>, IQueryCache<TConcept, TKey>, TCachingStore> constructor)
            where TCachingStore : IManagedCacheContainer, TStore
        {
            if (!_config.ContainsConfigurationOrDefaultFor(typeof(TConcept)))
            {
                return store;
            }

            // A per-concept entry wins over the default, and the check above guarantees that one
            // of the two is non-null here.
            var cacheConfig = _config.GetCacheConfiguration(typeof(TConcept)) ?? _config.DefaultConfiguration;

            if (!cacheConfig.EnableCaching)
            {
                return store;
            }

            // This check runs before any cache is built, so a zero or negative size fails at
            // decoration time; for example, CacheSize 0 for a concept named Order throws with
            // 'Order' in the message.
            if (cacheConfig.CacheSize < 1)
            {
                throw new InvalidOperationException(
                    string.Format("Caching is enabled for '{0}' in configuration but the CacheSize is less than 1", typeof(TConcept).Name));
            }

            var cache = new TransactionalCacheDecorator<TKey, TConcept>(new LRUCache<TKey, TConcept>(cacheConfig.CacheSize));

            // The empty query cache is used whenever query caching is off, so the caching store
            // always receives a non-null query cache.
            IQueryCache<TConcept, TKey> queryCache = new EmptyQueryCache<TConcept, TKey>();
            if (ShouldCreateQueryCache(cacheConfig, queryCriteriaProvider))
            {
                // Reached only when EnableQueryCaching is explicitly true, because the inferred
                // default already requires a provider.
                if (queryCriteriaProvider == null)
                {
                    throw new InvalidOperationException(
                        string.Format("QueryCaching is enabled for '{0}' in configuration but a QueryCriteriaProvider is not available for it", typeof(TConcept).Name));
                }

                if (cacheConfig.QueryCacheSize < 1)
                {
                    throw new InvalidOperationException(
                        string.Format("QueryCaching is enabled for '{0}' in configuration but the QueryCacheSize is less than 1", typeof(TConcept).Name));
                }

                queryCache = new QueryCache<TConcept, TKey>(queryCriteriaProvider, cacheConfig.QueryCacheSize);
            }

            var resultStore = constructor(store, cache, queryCache);

            // Only stores that were actually decorated are registered; the early returns above
            // leave the manager untouched.
            _manager.RegisterCacheContainer(resultStore);

            return resultStore;
        }

        /// <summary>
        /// An explicit EnableQueryCaching value decides on its own. Without one, query caching is
        /// inferred from a provider being present and a positive size: a null setting with a
        /// provider and QueryCacheSize 50 gives true, while QueryCacheSize 0 gives false.
        /// </summary>
        private bool ShouldCreateQueryCache<TConcept, TKey>(CachingStoreConfiguration cacheConfig, IQueryCriteriaProvider<TConcept, TKey> queryCriteriaProvider)
        {
            // If the store specifies a query cache setting, use it
            if (cacheConfig.EnableQueryCaching.HasValue)
            {
                return cacheConfig.EnableQueryCaching.Value;
            }

            // Otherwise figure out what the default value should be:
            // we'll enable it if they specify a query cache size and have given us a query criteria provider.

            if (queryCriteriaProvider != null && cacheConfig.QueryCacheSize > 0)
            {
                return true;
            }

            return false;
        }
    }
}
