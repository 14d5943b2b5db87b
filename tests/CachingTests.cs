/*
 * Tests for the caching library: the LRU cache with named indexes, its transactional decorator,
 * the config-driven store decorator, the static and expiring caches, and the caching manager
 * locally and over net.tcp. CachedPatient, CountingPatientStore and PatientCriteriaProvider are
 * the caller-side pieces that the decorator works with. They are a concept keyed by int with Mrn
 * as natural key, an inner store that counts how often Get and Query reach it, and a provider that
 * turns ward and age filters into criteria the cache can answer. Those counters show which calls a
 * cache absorbed.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading;
using System.Transactions;
using IxlaNo.Caching;
using IxlaNo.Data;
using IxlaNo.Wcf;
using Xunit;

namespace Tests
{
    /// <summary>The caller's concept: keyed by ID, natural key Mrn, partially loadable.</summary>
    public class CachedPatient : IKeyedConcept<int>, INaturalKeyedConcept<string>, ICloneable<CachedPatient>, IPartialLoadable<CachedPatient>
    {
        public int? ID { get; set; }
        public string Mrn { get; set; }
        public string Ward { get; set; }
        public int Age { get; set; }
        /// <summary>
        /// The natural key is Mrn, so Get(string) and the natural-key cache look patients up by it.
        /// </summary>
        public string NaturalKey { get { return Mrn; } }
        public bool IsPartiallyLoaded { get; private set; }
        public void SetIsPartiallyLoaded() { IsPartiallyLoaded = true; }
        /// <summary>
        /// A shallow copy is enough, because every property is an int or a string.
        /// </summary>
        public CachedPatient Clone() { return (CachedPatient)MemberwiseClone(); }
        /// <summary>
        /// The directive is ignored: a full copy is always returned.
        /// </summary>
        public CachedPatient Clone(PartialLoadingDirective<CachedPatient> directive) { return Clone(); }
        /// <summary>
        /// The merge keeps nothing of the current instance; it returns a copy of the loaded value.
        /// </summary>
        public CachedPatient Merge(CachedPatient loaded, PartialLoadingDirective<CachedPatient> directive) { return loaded.Clone(); }
    }

    public class WardFilter : IQueryFilter
    {
        public string[] Wards;
        /// <summary>
        /// A filter with null Wards is refused here; the null-wards query test expects this
        /// exception.
        /// </summary>
        public void Validate() { if (Wards == null) throw new ArgumentNullException("Wards"); }
    }

    public class AgeFilter : IQueryFilter
    {
        public int From, To;
        /// <summary>
        /// Any range is accepted, including From greater than To, which matches nothing in Query.
        /// </summary>
        public void Validate() { }
    }

    /// <summary>The caller's inner store: in memory, counting reads.</summary>
    public class CountingPatientStore : INaturalKeyedStore<CachedPatient, int, string>
    {
        /// <summary>
        /// Rows are cloned on the way in and on the way out, so changing a returned patient never
        /// changes the stored row.
        /// </summary>
        public readonly Dictionary<int, CachedPatient> Rows = new Dictionary<int, CachedPatient>();
        /// <summary>
        /// Gets counts calls, not keys: a batch Get adds one.
        /// </summary>
        public int Gets, Queries;

        /// <summary>
        /// A missing key yields null.
        /// </summary>
        public CachedPatient Get(int key) { Gets++; CachedPatient p; return Rows.TryGetValue(key, out p) ? p.Clone() : null; }
        public List<CachedPatient> Get(IEnumerable<int> keys) { Gets++; return keys.Where(Rows.ContainsKey).Select(k => Rows[k].Clone()).ToList(); }
        public CachedPatient Get(string mrn) { Gets++; return Rows.Values.Where(p => p.Mrn == mrn).Select(p => p.Clone()).FirstOrDefault(); }
        /// <summary>
        /// A batch lookup by natural key; unknown Mrns are skipped.
        /// </summary>
        public List<CachedPatient> Get(IEnumerable<string> mrns) { Gets++; return Rows.Values.Where(p => mrns.Contains(p.Mrn)).Select(p => p.Clone()).ToList(); }

        public MutationResult<int> Persist(CachedPatient t)
        {
            // A patient without an ID gets Rows.Count + 1. With the four seeded rows, the next
            // persisted patient gets 5 and the one after gets 6.
            if (t.ID == null) t.ID = Rows.Count + 1;
            Rows[t.ID.Value] = t.Clone();
            // Update is reported even for a newly added row.
            return new MutationResult<int>(t.ID.Value, ActionTaken.Update, DateTime.UtcNow);
        }

        /// <summary>
        /// Each patient goes through Persist in turn, so IDs are assigned in sequence order.
        /// </summary>
        public List<MutationResult<int>> Persist(IEnumerable<CachedPatient> ts) { return ts.Select(Persist).ToList(); }
        /// <summary>
        /// Removing a missing key still reports a Delete.
        /// </summary>
        public MutationResult<int> Delete(int key) { Rows.Remove(key); return new MutationResult<int>(key, ActionTaken.Delete, DateTime.UtcNow); }
        public List<MutationResult<int>> Delete(IEnumerable<int> keys) { return keys.Select(Delete).ToList(); }

        public List<CachedPatient> Query(IEnumerable<IQueryFilter> filters, PartialLoadingDirective<CachedPatient> loadingDirective)
        {
            // Counted before filtering, so an empty result still counts as a visit.
            Queries++;
            IEnumerable<CachedPatient> rows = Rows.Values;
            // Filters combine as AND; within one WardFilter any listed ward matches.
            foreach (var f in filters.OfType<WardFilter>()) rows = rows.Where(p => f.Wards.Contains(p.Ward));
            // Both bounds are inclusive: ages 30 to 40 keep 30 and 40.
            foreach (var f in filters.OfType<AgeFilter>()) rows = rows.Where(p => p.Age >= f.From && p.Age <= f.To);
            return rows.Select(p => p.Clone()).ToList();
        }

        public PagedResult<CachedPatient> Query(IEnumerable<IQueryFilter> filters, PartialLoadingDirective<CachedPatient> loadingDirective, SortingDirective<CachedPatient> sortingDirective, int offset, int limit)
        {
            // The paged query is not served by this store.
            throw new NotSupportedException();
        }
    }

    /// <summary>The caller's criteria provider: ward lists via a non-unique index, age ranges by scan.</summary>
    public class PatientCriteriaProvider : IQueryCriteriaProvider<CachedPatient, int>
    {
        /// <summary>
        /// Each ward filter becomes a list criterion over the Ward index, and each age filter a
        /// range criterion checked by scanning.
        /// </summary>
        public QueryCriteria<CachedPatient, int> GetQueryCriteria(IEnumerable<IQueryFilter> filters)
        {
            var criteria = new List<IQueryCriterion<CachedPatient, int>>();
            foreach (var f in filters.OfType<WardFilter>())
                criteria.Add(new ListQueryCriterion<CachedPatient, int, string>(p => p.Ward, f.Wards, StringComparer.Ordinal, b => b.Include(p => p.Ward), "Ward", false));
            foreach (var f in filters.OfType<AgeFilter>())
                criteria.Add(new RangeQueryCriterion<CachedPatient, int, int>(p => p.Age, f.From, f.To, Comparer<int>.Default, b => b.Include(p => p.Age)));
            return new QueryCriteria<CachedPatient, int>(criteria);
        }

        /// <summary>
        /// A query holding any other filter type is not cached. An empty filter list passes All and
        /// so counts as cacheable.
        /// </summary>
        public bool ShouldCache(IEnumerable<IQueryFilter> filters) { return filters.All(f => f is WardFilter || f is AgeFilter); }
        public void AddIndexes(IMultiIndexProvider<CachedPatient> cache) { cache.AddNonUniqueNamedIndex("Ward", p => p.Ward); }
        public void IncludeIndexedProperties(PartialLoadingDirectiveBuilder<CachedPatient> builder) { builder.Include(p => p.Ward); }
        /// <summary>
        /// A change to a patient affects the cached queries keyed by its ward, which is why an
        /// eviction can drop a ward query.
        /// </summary>
        public IEnumerable<object> GetAffectedQueryKeys(CachedPatient concept) { return new object[] { concept.Ward }; }
    }

    public class DisposableThing : IDisposable
    {
        public bool Disposed;
        /// <summary>
        /// Only records that Dispose ran, so tests can check which values were disposed.
        /// </summary>
        public void Dispose() { Disposed = true; }
    }

    public class ManualClock : ITimeProvider
    {
        /// <summary>
        /// A fixed UTC instant; tests move Now by hand to simulate elapsed time.
        /// </summary>
        public DateTime Now = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        public DateTime GetUtcNow() { return Now; }
    }

    public class LRUCacheTests
    {
        /// <summary>
        /// Both indexes are added while the cache is empty, as the index rules require.
        /// </summary>
        private static LRUCache<int, CachedPatient> NewCache(int size)
        {
            var cache = new LRUCache<int, CachedPatient>(size);
            cache.AddUniqueNamedIndex("Mrn", p => p.Mrn);
            cache.AddNonUniqueNamedIndex("Ward", p => p.Ward);
            return cache;
        }

        /// <summary>
        /// Mrn is "M" followed by the ID, so P(2, "A") has Mrn M2.
        /// </summary>
        private static CachedPatient P(int id, string ward) { return new CachedPatient { ID = id, Mrn = "M" + id, Ward = ward }; }

        [Fact]
        public void EvictsLeastRecentlyUsedAndKeepsIndexesAndStatistics()
        {
            // Capacity 2: a third entry forces an eviction.
            var cache = NewCache(2);
            var evicted = new List<int>();
            cache.OnEviction += (c, kv) => evicted.Add(kv.Key);

            cache.Add(1, P(1, "A"));
            cache.Add(2, P(2, "A"));
            CachedPatient found;
            // This lookup counts as a hit.
            Assert.True(cache.TryGetValue(1, out found));      // 1 is now the most recent
            // This lookup counts as a miss.
            Assert.False(cache.TryGetValue(9, out found));
            cache.Add(3, P(3, "B"));                           // evicts 2

            Assert.Equal(new[] { 2 }, evicted);
            Assert.Equal(new[] { 1, 3 }, cache.Keys.ToArray());
            // Eviction also removes the entry from every named index.
            Assert.False(cache.ContainsNamedIndexKey("Mrn", "M2"));
            Assert.Equal(3, cache.GetByUniqueNamedIndex("Mrn", "M3").ID);
            Assert.Equal(new int?[] { 1 }, cache.GetByNonUniqueNamedIndex("Ward", "A").Select(p => p.ID).ToArray());
            // The counts are 2 resident entries, 1 eviction (key 2), 1 hit (key 1), 1 miss (key 9)
            // and capacity 2.
            Assert.Equal(new long[] { 2, 1, 1, 1, 2 },
                new[] { cache.GetResidentObjectCount(), cache.GetEvictionCount(), cache.GetHitCount(), cache.GetMissCount(), cache.GetCapacity() });
        }

        [Fact]
        public void RefusedUniqueIndexValueLeavesCacheUnchanged()
        {
            var cache = NewCache(5);
            cache.Add(1, P(1, "A"));
            // A new key whose Mrn M1 already belongs to entry 1.
            var clash = new CachedPatient { ID = 2, Mrn = "M1", Ward = "A" };

            // A unique-index clash gives ArgumentException. Adding an existing key, or updating an
            // absent one, gives InvalidOperationException.
            Assert.Throws<ArgumentException>(() => cache.Add(2, clash));
            Assert.Throws<InvalidOperationException>(() => cache.Add(1, P(1, "B")));
            Assert.Throws<InvalidOperationException>(() => cache.Update(7, P(7, "B")));

            // Nothing from the refused calls remains: the clash was in ward A, so a partial add
            // would have left two entries under A.
            Assert.Equal(new[] { 1 }, cache.Keys.ToArray());
            Assert.False(cache.ContainsKey(2));
            Assert.Single(cache.GetByNonUniqueNamedIndex("Ward", "A"));
            Assert.Equal(1, cache.GetResidentObjectCount());
        }

        [Fact]
        public void SetMovesEntryBetweenIndexValuesAndRemoveUnlinksIt()
        {
            var cache = NewCache(5);
            cache.Add(1, P(1, "A"));
            cache.Add(2, P(2, "A"));
            // Set replaces an existing entry and moves it from index value A to B.
            cache.Set(1, P(1, "B"));

            Assert.Equal(new int?[] { 2 }, cache.GetByNonUniqueNamedIndex("Ward", "A").Select(p => p.ID).ToArray());
            Assert.Equal(new int?[] { 1 }, cache.GetByNonUniqueNamedIndex("Ward", "B").Select(p => p.ID).ToArray());

            Assert.True(cache.Remove(2));
            List<CachedPatient> values;
            // Removing the last entry under A removes that index value, so TryGet returns false
            // instead of an empty list.
            Assert.False(cache.TryGetByNonUniqueNamedIndex("Ward", "A", out values));
            Assert.Equal(1, cache.GetResidentObjectCount());

            cache.Clear();
            Assert.Equal(0, cache.GetResidentObjectCount());
            Assert.Empty(cache.Values);
        }

        [Fact]
        public void IndexesMustBeAddedWhileEmptyAndLookedUpByTheirOwnKind()
        {
            // The plain multi-index store without LRU follows the same index rules.
            var store = new MultiIndexKeyValueStore<int, CachedPatient>();
            store.AddUniqueNamedIndex("Mrn", p => p.Mrn);
            store.Add(1, P(1, "A"));

            // An index added after an entry exists is refused.
            Assert.Throws<InvalidOperationException>(() => store.AddNonUniqueNamedIndex("Ward", p => p.Ward));
            // Mrn is a unique index, so a non-unique lookup on it is refused.
            Assert.Throws<InvalidOperationException>(() => store.GetByNonUniqueNamedIndex("Mrn", "M1"));
            // An unknown index name is refused as well.
            Assert.Throws<InvalidOperationException>(() => store.GetByUniqueNamedIndex("Nope", "M1"));
        }
    }

    public class TransactionalCacheDecoratorTests
    {
        [Fact]
        public void TransactionSeesOwnWritesAndCommitPublishesThem()
        {
            // Entries added outside any transaction go straight into the shared LRU cache.
            var cache = new TransactionalCacheDecorator<int, string>(new LRUCache<int, string>(10));
            cache.Add(1, "one");
            cache.Add(2, "two");

            using (var scope = new TransactionScope())
            {
                // Inside the scope, Set and Remove are kept for this transaction only.
                cache.Set(3, "three");
                cache.Remove(1);
                string value;
                Assert.True(cache.TryGetValue(3, out value));
                Assert.Equal("three", value);

                string outside = null;
                // That thread sees only the shared contents, where key 3 is not yet present, so
                // outside stays null.
                var t = new Thread(() => cache.TryGetValue(3, out outside));   // no ambient transaction there
                t.Start();
                t.Join();
                Assert.Null(outside);
                // Completing the scope commits on dispose, and the transaction's writes are then
                // applied to the shared cache.
                scope.Complete();
            }

            // After the commit, 1 is gone and 3 is present beside 2.
            Assert.Equal(new[] { 2, 3 }, cache.Keys.OrderBy(k => k).ToArray());
            Assert.Equal(1, cache.GetHitCount());                  // the hit inside the transaction is merged
        }

        [Fact]
        public void RollbackLeavesSharedCacheUntouched()
        {
            var cache = new TransactionalCacheDecorator<int, string>(new LRUCache<int, string>(10));
            // A unique index on the text itself, to show that index lookups follow the same
            // transactional view.
            cache.AddUniqueNamedIndex("Text", s => s);
            cache.Add(1, "one");

            using (new TransactionScope())
            {
                cache.Set(2, "two");
                // The index sees the transaction's own write.
                Assert.Equal("two", cache.GetByUniqueNamedIndex("Text", "two"));
                // Clear inside the transaction empties only this transaction's view.
                cache.Clear();
            }

            // Without Complete the transaction rolls back; the shared cache and its index keep
            // only 1.
            Assert.Equal(new[] { 1 }, cache.Keys.ToArray());
            Assert.Equal("one", cache.GetByUniqueNamedIndex("Text", "one"));
        }

        [Fact]
        public void TransactionSeesSharedEntriesLessItsOwnRemovalsAndWrites()
        {
            var cache = new TransactionalCacheDecorator<int, string>(new LRUCache<int, string>(10));
            cache.AddUniqueNamedIndex("Text", s => s);
            cache.AddNonUniqueNamedIndex("Length", s => s.Length);
            cache.Add(1, "one");
            cache.Add(2, "two");
            cache.Add(3, "six");

            using (new TransactionScope())
            {
                // Removing a shared entry inside the transaction reports true.
                Assert.True(cache.Remove(1));
                cache.Set(2, "zwei");
                // Keys merges the shared keys, minus the removed 1, with the rewritten 2.
                Assert.Equal(new[] { 2, 3 }, cache.Keys.OrderBy(k => k).ToArray());
                Assert.Equal("six", cache.GetValue(3));
                // Under length 3, "one" is removed and "two" became "zwei" of length 4, so only
                // "six" is left.
                Assert.Equal(new[] { "six" }, cache.GetByNonUniqueNamedIndex("Length", 3));
                // The old value "two" is hidden from the unique index.
                Assert.False(cache.ContainsNamedIndexKey("Text", "two"));
                Assert.Equal("zwei", cache.GetByUniqueNamedIndex("Text", "zwei"));
                // Clear hides every shared entry from this transaction only; the scope is not
                // completed, so the shared cache is left as it was.
                cache.Clear();
                Assert.Empty(cache.Values);
            }
        }
    }

    public class CachingStoreTests
    {
        /// <summary>
        /// Four patients: IDs 1 to 4, wards A, A, B, C and ages 30, 50, 40, 20. Persist adds to
        /// neither counter.
        /// </summary>
        internal static CountingPatientStore NewStore()
        {
            var store = new CountingPatientStore();
            store.Persist(new CachedPatient { ID = 1, Mrn = "M1", Ward = "A", Age = 30 });
            store.Persist(new CachedPatient { ID = 2, Mrn = "M2", Ward = "A", Age = 50 });
            store.Persist(new CachedPatient { ID = 3, Mrn = "M3", Ward = "B", Age = 40 });
            store.Persist(new CachedPatient { ID = 4, Mrn = "M4", Ward = "C", Age = 20 });
            return store;
        }

        internal static INaturalKeyedStore<CachedPatient, int, string> Decorate(CachingManager manager, CountingPatientStore inner)
        {
            // tests/App.config: CachedPatient with CacheSize 3 and QueryCacheSize 2.
            var section = (CachingConfigurationSection)ConfigurationManager.GetSection("CachingConfiguration");
            // The same manager passed in receives the caches the factory creates, so manager tests
            // can inspect them.
            var factory = new ConfigDrivenCachingStoreDecoratorFactory(manager, section.GetConfiguration(), true);
            return factory.Decorate<CachedPatient, int, string>(inner, new PatientCriteriaProvider());
        }

        /// <summary>
        /// A single ward filter listing the given wards.
        /// </summary>
        internal static IEnumerable<IQueryFilter> Wards(params string[] wards) { return new IQueryFilter[] { new WardFilter { Wards = wards } }; }

        /// <summary>
        /// Sorted IDs let assertions ignore the order in which results come back.
        /// </summary>
        private static int[] Ids(IEnumerable<CachedPatient> patients) { return patients.Select(p => p.ID.Value).OrderBy(i => i).ToArray(); }

        [Fact]
        public void ConfiguredDecoratorCachesItemsNaturalKeysAndQueries()
        {
            var manager = new CachingManager();
            var inner = NewStore();
            var store = Decorate(manager, inner);
            var all = new PartialLoadingDirective<CachedPatient>();

            // The configured type yields a natural-key caching store and two caches, named from
            // the type with Cache and QueryCache suffixes.
            Assert.IsType<CachingNaturalKeyedStore<CachedPatient, int, string>>(store);
            Assert.Equal(new[] { "CachedPatientCache", "CachedPatientQueryCache" }, manager.GetCacheNames());

            // The first query reaches the store and the second is answered from the query cache,
            // so Queries stays 1.
            Assert.Equal(new[] { 1, 2 }, Ids(store.Query(Wards("A"), all)));
            Assert.Equal(new[] { 1, 2 }, Ids(store.Query(Wards("A"), all)));
            Assert.Equal(1, inner.Queries);
            // Both lookups are answered from the items that the ward query loaded, so no Get
            // reaches the store.
            Assert.Equal("M2", store.Get(2).Mrn);
            Assert.Equal(1, store.Get("M1").ID);
            Assert.Equal(0, inner.Gets);

            // A miss: patient 3 is loaded from the store.
            store.Get(3);
            store.Get(4);                                          // cache of 3: evicts patient 2 of ward A
            Assert.Equal(2, inner.Gets);
            // The same ward query now reaches the store again.
            Assert.Equal(new[] { 1, 2 }, Ids(store.Query(Wards("A"), all)));
            Assert.Equal(2, inner.Queries);                        // the evicted item dropped the cached query

            // Deleting also removes patient 4 from the cache, so the next Get goes to the store
            // and returns null.
            store.Delete(4);
            Assert.Null(store.Get(4));
            Assert.Equal(3, inner.Gets);
        }

        [Fact]
        public void UncacheableOrOversizedQueriesAlwaysReachTheStore()
        {
            var inner = NewStore();
            var store = Decorate(new CachingManager(), inner);
            var all = new PartialLoadingDirective<CachedPatient>();
            // DeclinedFilter is neither a ward nor an age filter, so ShouldCache refuses the whole
            // query.
            var declined = new IQueryFilter[] { new WardFilter { Wards = new[] { "A" } }, new DeclinedFilter() };

            store.Query(declined, all);
            store.Query(declined, all);
            store.Query(Wards("A", "B", "C"), all);                 // four rows, more than the cache holds
            store.Query(Wards("A", "B", "C"), all);

            // All four queries reached the store: two were declined and two were too large to
            // cache.
            Assert.Equal(4, inner.Queries);
            // A ward filter without Wards is rejected with ArgumentNullException, the exception
            // WardFilter.Validate throws.
            Assert.Throws<ArgumentNullException>(() => store.Query(new IQueryFilter[] { new WardFilter() }, all));
        }

        private class DeclinedFilter : IQueryFilter { public void Validate() { } }

        [Fact]
        public void TransactionQueriesTheSharedCacheAndARollbackLeavesNoQueryWithoutItsItems()
        {
            var inner = NewStore();
            var store = Decorate(new CachingManager(), inner);
            var all = new PartialLoadingDirective<CachedPatient>();
            // This fills the shared query cache for ward A before the transaction starts.
            store.Query(Wards("A"), all);

            using (new TransactionScope())
            {
                // Answered from the shared query cache inside the transaction.
                Assert.Equal(new[] { 1, 2 }, Ids(store.Query(Wards("A"), all)));
                Assert.Equal("M1", store.Get(1).Mrn);
                // Ward B is not cached, so this query reaches the store and brings Queries to 2.
                Assert.Equal(new[] { 3 }, Ids(store.Query(Wards("B"), all)));
            }

            // Neither the item lookup nor the ward A query reached the store.
            Assert.Equal(0, inner.Gets);
            Assert.Equal(2, inner.Queries);
            // After the rollback, ward B must still return patient 3, whether or not the query
            // reaches the store.
            Assert.Equal(new[] { 3 }, Ids(store.Query(Wards("B"), all)));
        }

        [Fact]
        public void WritesInATransactionReachTheSharedCacheOnlyOnCommit()
        {
            var inner = NewStore();
            var store = Decorate(new CachingManager(), inner);
            using (var scope = new TransactionScope())
            {
                // Gets ID 5 from the inner store and is committed, so it also reaches the shared
                // cache.
                store.Persist(new CachedPatient { Mrn = "M5", Ward = "D" });
                scope.Complete();
            }
            using (new TransactionScope())
            {
                // The inner store keeps this row as ID 6, but the scope rolls back, so the shared
                // cache never receives it.
                store.Persist(new CachedPatient { Mrn = "M6", Ward = "D" });
            }
            // The counter is reset so that only the reads below are counted.
            inner.Gets = 0;

            // Served from the cache: no Get reaches the store.
            Assert.Equal("M5", store.Get(5).Mrn);
            Assert.Equal(0, inner.Gets);
            // Not in the shared cache, so the read reaches the store.
            Assert.Equal("M6", store.Get(6).Mrn);
            Assert.Equal(1, inner.Gets);
        }

        [Fact]
        public void RangeAndListCriteriaAnswerFromTheCacheWhateverTheirOrder()
        {
            var provider = new PatientCriteriaProvider();
            var filtersOne = new IQueryFilter[] { new WardFilter { Wards = new[] { "A", "B" } }, new AgeFilter { From = 30, To = 40 } };
            // The same filters in the other order, with ward A listed twice.
            var filtersTwo = new IQueryFilter[] { new AgeFilter { From = 30, To = 40 }, new WardFilter { Wards = new[] { "B", "A", "A" } } };
            var one = provider.GetQueryCriteria(filtersOne);
            var two = provider.GetQueryCriteria(filtersTwo);
            // Criteria compare equal and hash alike regardless of filter order and repeated wards,
            // so both queries share one cache entry.
            Assert.Equal(one, two);
            Assert.Equal(one.GetHashCode(), two.GetHashCode());
            // Changing the upper bound from 40 to 39 makes the criteria differ.
            Assert.NotEqual(one, provider.GetQueryCriteria(new IQueryFilter[] { new AgeFilter { From = 30, To = 39 }, new WardFilter { Wards = new[] { "A", "B" } } }));

            var cache = new LRUCache<int, CachedPatient>(10);
            // Only the Ward index is added; the age range is checked by scanning.
            provider.AddIndexes(cache);
            foreach (var p in NewStore().Rows.Values) cache.Add(p.ID.Value, p);
            // Wards A and B give patients 1, 2 and 3. Ages 30 to 40 keep 1 (30) and 3 (40) and
            // drop 2 (50).
            Assert.Equal(new[] { 1, 3 }, Ids(one.GetCacheQuery()(cache)));      // bounds are inclusive
            // The query keys are the ward values, the same kind of key that GetAffectedQueryKeys
            // reports for a patient.
            Assert.Equal(new object[] { "A", "B" }, one.GetQueryKeys().OrderBy(k => k));
        }

        [Fact]
        public void FactoryLeavesUnconfiguredStoresAndRejectsBadSettings()
        {
            var manager = new CachingManager();
            var inner = NewStore();
            var provider = new PatientCriteriaProvider();

            // With no configuration for the type, or with caching off, the factory returns the
            // inner store itself and registers no caches.
            var none = new ConfigDrivenCachingStoreDecoratorFactory(manager, new CachingConfiguration());
            Assert.Same(inner, none.Decorate<CachedPatient, int, string>(inner, provider));
            var off = new ConfigDrivenCachingStoreDecoratorFactory(manager, new CachingConfiguration(new CachingStoreConfiguration { EnableCaching = false }));
            Assert.Same(inner, off.Decorate<CachedPatient, int, string>(inner, provider));
            Assert.Empty(manager.GetCacheNames());

            // Caching is enabled but no CacheSize is set, so decorating is refused.
            var zeroSize = new ConfigDrivenCachingStoreDecoratorFactory(manager, new CachingConfiguration(new CachingStoreConfiguration { EnableCaching = true }));
            Assert.Throws<InvalidOperationException>(() => zeroSize.Decorate<CachedPatient, int, string>(inner, provider));
            var noProvider = new ConfigDrivenCachingStoreDecoratorFactory(manager, new CachingConfiguration(
                new CachingStoreConfiguration { EnableCaching = true, CacheSize = 5, EnableQueryCaching = true, QueryCacheSize = 5 }));
            // Query caching is asked for explicitly but no criteria provider is given, so
            // decorating is refused.
            Assert.Throws<InvalidOperationException>(() => noProvider.Decorate<CachedPatient, int, string>(inner, null));

            // Query caching is inferred from a size and a provider: without the provider only the item cache is made.
            var inferred = new ConfigDrivenCachingStoreDecoratorFactory(manager, new CachingConfiguration(
                new CachingStoreConfiguration { EnableCaching = true, CacheSize = 5, QueryCacheSize = 5 }));
            inferred.Decorate<CachedPatient, int, string>(inner, null);
            Assert.Equal(new[] { "CachedPatientCache" }, manager.GetCacheNames());
        }
    }

    public class StaticCacheTests
    {
        /// <summary>
        /// Hands the manager the caches it should register.
        /// </summary>
        private class Container : IManagedCacheContainer
        {
            public IEnumerable<IManagedCache> Caches;
            public IEnumerable<IManagedCache> GetManagedCaches() { return Caches; }
        }

        [Fact]
        public void LoadsOnceAnswersByKeyAndIndexAndCannotBeFlushed()
        {
            var loads = 0;
            // The loader counts its calls, so the test can check that the cache loads only once.
            var cache = new StaticCache<int, string>(() =>
            {
                loads++;
                return new[] { 1, 2, 3 }.ToDictionary(i => i, i => "v" + i);
            });
            cache.AddUniqueNamedIndex("Text", s => s);
            cache.LoadStaticCache();

            string value;
            Assert.True(cache.TryGetValue(2, out value));
            Assert.False(cache.TryGetValue(9, out value));
            Assert.Equal("v3", cache.GetByUniqueNamedIndex("Text", "v3"));
            // Unlike TryGetValue, GetValue throws for a missing key.
            Assert.Throws<KeyNotFoundException>(() => cache.GetValue(8));

            var manager = new CachingManager();
            manager.RegisterCacheContainer(new Container { Caches = new IManagedCache[] { new StaticManagedCache<int, string>(cache, "Codes") } });
            var info = manager.GetCacheInfo("Codes");
            Assert.True(info.IsStatic);
            // 3 objects and capacity 3 from the load, 1 hit from key 2, and 2 misses from keys 9
            // and 8. The index lookup adds to neither count.
            Assert.Equal(new long[] { 3, 3, 1, 2 }, new[] { info.Objects, info.Capacity, info.Hits, info.Misses });
            // Static caches cannot be flushed, and the loader has still run just once.
            Assert.Throws<InvalidOperationException>(() => manager.FlushCache("Codes"));
            Assert.Equal(1, loads);
            // A second cache under the name Codes is refused.
            Assert.Throws<InvalidOperationException>(() => manager.RegisterCacheContainer(
                new Container { Caches = new IManagedCache[] { new StaticManagedCache<int, string>(cache, "Codes") } }));
        }

        [Fact]
        public void ExpiringCacheDisposesIdleEntriesAndEverythingOnDispose()
        {
            var clock = new ManualClock();
            // Idle entries expire after 5 seconds, measured on the injected clock rather than on
            // real time.
            var cache = new DisposableCacheWithExpiration<string, DisposableThing>(TimeSpan.FromSeconds(5), clock);
            var created = 0;
            // GetOrAdd runs the factory only on a miss: the second call returns the same instance
            // and created stays 1.
            var kept = cache.GetOrAdd("kept", k => { created++; return new DisposableThing(); });
            Assert.Same(kept, cache.GetOrAdd("kept", k => { created++; return new DisposableThing(); }));
            var idle = new DisposableThing();
            cache.Add("idle", idle);
            // Add refuses a key that is already present.
            Assert.Throws<ArgumentException>(() => cache.Add("idle", new DisposableThing()));

            // Six seconds pass on the clock, beyond the 5-second timeout for both entries.
            clock.Now = clock.Now.AddSeconds(6);
            DisposableThing found;
            Assert.True(cache.TryGetValue("kept", out found));     // touched: stays
            // The sweep runs on real time even though idleness is measured on the clock, so the
            // test sleeps past one sweep.
            Thread.Sleep(1600);                                    // one sweep runs every second

            Assert.Equal(1, created);
            // The untouched entry is removed and disposed, leaving only kept.
            Assert.True(idle.Disposed);
            Assert.Equal(1, cache.Count);
            Assert.False(kept.Disposed);

            // Dispose disposes every remaining value, and the cache then refuses further use.
            cache.Dispose();
            Assert.True(kept.Disposed);
            Assert.Throws<ObjectDisposedException>(() => cache.TryGetValue("kept", out found));
            // A zero timeout is rejected.
            Assert.Throws<ArgumentException>(() => new DisposableCacheWithExpiration<string, DisposableThing>(TimeSpan.Zero));
        }
    }

    public class CachingManagerTests
    {
        [Fact]
        public void ListsInspectsAndFlushesCachesLocally()
        {
            var manager = new CachingManager();
            var inner = CachingStoreTests.NewStore();
            var store = CachingStoreTests.Decorate(manager, inner);
            // The query loads patients 1 and 2; Get(1) is a hit and Get(3) loads patient 3.
            store.Query(CachingStoreTests.Wards("A"), new PartialLoadingDirective<CachedPatient>());
            store.Get(1);
            store.Get(3);

            var info = manager.GetCacheInfo("CachedPatientCache");
            // Three patients in a cache of three, so nothing has been evicted yet.
            Assert.Equal(new long[] { 3, 3, 0 }, new[] { info.Objects, info.Capacity, info.Evictions });
            Assert.Equal(1, manager.GetCacheInfo("CachedPatientQueryCache").Objects);

            manager.FlushCache("CachedPatientQueryCache");
            Assert.Equal(0, manager.GetCacheInfo("CachedPatientQueryCache").Objects);
            // Once the item cache is flushed, Get(1) reaches the store, making 2 Gets with the
            // earlier Get(3).
            manager.FlushCache("CachedPatientCache");
            Assert.Equal(0, manager.GetCacheInfo("CachedPatientCache").Objects);
            store.Get(1);
            Assert.Equal(2, inner.Gets);
            // An unknown cache name throws KeyNotFoundException.
            Assert.Throws<KeyNotFoundException>(() => manager.GetCacheInfo("Unknown"));
        }

        /// <summary>
        /// Under Mono, opening a net.tcp ServiceHost and calling through a channel each leave an
        /// ambient TransactionScope on the calling thread, which later TransactionScope users on
        /// that thread trip over; the WCF part runs on a thread of its own.
        /// </summary>
        private static void OnOwnThread(Action action)
        {
            Exception failure = null;
            // The worker's exception is caught and kept for rethrow after Join, with its stack
            // trace preserved.
            var thread = new Thread(() => { try { action(); } catch (Exception e) { failure = e; } });
            thread.Start();
            thread.Join();
            if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }

        [Fact]
        public void ServesTheManagerOverNetTcp()
        {
            var manager = new CachingManager();
            var store = CachingStoreTests.Decorate(manager, CachingStoreTests.NewStore());
            store.Get(1);
            // Port 18201 is not used by any other net.tcp test here.
            const string uri = "net.tcp://127.0.0.1:18201/CachingManager";

            OnOwnThread(() =>
            {
                // CachingManagerService exposes the local manager, so calls over the wire act on
                // the caches created above.
                using (new ServiceHostWrapper(typeof(ICachingManager), new CachingManagerService(manager), new InsecureServiceHostBuilder(uri)))
                using (var clientProvider = new InsecureClientProvider<ICachingManager>(uri, true))
                {
                    var client = clientProvider.GetClient();
                    Assert.Equal(new[] { "CachedPatientCache", "CachedPatientQueryCache" }, client.GetCacheNames());
                    var info = client.GetCacheInfo("CachedPatientCache");
                    Assert.Equal("CachedPatientCache", info.Name);
                    // The one patient loaded by Get(1) before the host opened.
                    Assert.Equal(1, info.Objects);
                    // A flush sent over the wire empties the local manager's cache, taking it from
                    // 1 object to 0.
                    client.FlushCache("CachedPatientCache");
                    Assert.Equal(0, manager.GetCacheInfo("CachedPatientCache").Objects);
                }
            });
        }
    }
}
