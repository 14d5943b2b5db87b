/*
 * Writes concepts that carry both a store key and a natural key. PersistSnapshot makes a store
 * match a new list by deleting existing items whose natural key is absent and then persisting the
 * list. ProducingNaturalKeyedStoreAdapter wraps an inner store and adds get-or-create "produce"
 * calls: under per-natural-key and per-key locks it returns an existing item or persists a new
 * one, running optional reference producers around each write (natural-key references first, then
 * BeforePersist and AfterPersist).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxlaNo.Threading;

namespace IxlaNo.Data
{
  public static class NaturalKeyStoreExtensions
  {
    /// <summary>
    /// Example: newItems with natural keys {A, B} and existingItems {A, C} delete only C's ID and
    /// then persist A and B; when nothing is to be deleted, Delete is not called.
    /// </summary>
    public static List<MutationResult<TKey>> PersistSnapshot<TConcept, TKey, TNaturalKey>(this INaturalKeyedStore<TConcept, TKey, TNaturalKey> store
      , List<TConcept> newItems
      , IEnumerable<TConcept> existingItems)
      where TConcept : IKeyedConcept<TKey>, INaturalKeyedConcept<TNaturalKey>
      where TKey : struct, IEquatable<TKey>
      where TNaturalKey : IEquatable<TNaturalKey>
    {
      var keysToKeep = new HashSet<TNaturalKey>(newItems.Select(t => t.NaturalKey));
      var keysToDelete = new List<TKey>();
      foreach (var existingItem in existingItems)
      {
        if (!keysToKeep.Contains(existingItem.NaturalKey))
          keysToDelete.Add(existingItem.ID.GetValueOrDefault());
      }
      if (keysToDelete.Count > 0)
        store.Delete(keysToDelete);
      return store.Persist(newItems);
    }
  }
  public class ProducingNaturalKeyedStoreAdapter<TConcept, TKey, TNaturalKey> : IProducingNaturalKeyedStore<TConcept, TKey, TNaturalKey>
    where TConcept : IKeyedConcept<TKey>, INaturalKeyedConcept<TNaturalKey>
    where TKey : struct, IEquatable<TKey>
    where TNaturalKey : IEquatable<TNaturalKey>, new()
  {
    private enum NaturalKeyState
    {
      DoNotChange,
      MightChange
    }

    /// <summary>
    /// An instance made by the parameterless constructor counts as "no natural key supplied" in the
    /// checks below.
    /// </summary>
    private static TNaturalKey _defaultNaturalKey = new TNaturalKey();

    private INaturalKeyedStore<TConcept, TKey, TNaturalKey> _innerStore;
    /// <summary>
    /// Locks are taken per value, one per natural key and one per store key, and released when the
    /// using block disposes them.
    /// </summary>
    private LockDictionary<TNaturalKey> _naturalKeyLocks = new LockDictionary<TNaturalKey>();
    private LockDictionary<TKey> _keyLocks = new LockDictionary<TKey>();
    /// <summary>
    /// Entered as DoNotChange when creating by natural key and as MightChange by the Persist
    /// methods.
    /// </summary>
    private MutexSwitch _naturalKeyMutexSwitch = new MutexSwitch();

    public ProducingNaturalKeyedStoreAdapter(INaturalKeyedStore<TConcept, TKey, TNaturalKey> innerStore)
    {
      _innerStore = innerStore;
    }

    /// <summary>
    /// Natural-key references are produced first, outside any lock, before the locked get-or-create
    /// in ProducePrimitive.
    /// </summary>
    public ProduceResult<TConcept, TKey> Produce(TConcept item)
    {
      var producers = GetReferenceProducersAndProduceNaturalKeyReferences(item);
      return ProducePrimitive(item, producers);
    }

    /// <summary>
    /// Produces items one at a time. An item without ID whose natural key was already produced
    /// earlier in the same call gets a None result with the earlier item's ID from a local cache,
    /// though its reference producers still run ProduceNaturalKeyReferences. Example: [X(key K),
    /// Y(key K)] persists X once and answers Y with X's ID.
    /// </summary>
    public List<ProduceResult<TConcept, TKey>> Produce(ICollection<TConcept> items)
    {
      var results = new List<ProduceResult<TConcept, TKey>>();
      var producedItemCache = new Dictionary<TNaturalKey, TConcept>();
      foreach (var item in items)
          {
        var producers = this.GetReferenceProducersAndProduceNaturalKeyReferences(item);
        TConcept producedItem;
        if (!item.ID.HasValue && item.NaturalKey != null && producedItemCache.TryGetValue(item.NaturalKey, out producedItem))
        {
          results.Add(new ProduceResult<TConcept, TKey>(new MutationResult<TKey>(producedItem.ID.Value, ActionTaken.None, DateTime.UtcNow), producedItem));
        }
        else
        {
          var result = this.ProducePrimitive(item, producers);
          if (result.Item.NaturalKey != null)
            producedItemCache[result.Item.NaturalKey] = result.Item;
          results.Add(result);
        }
      }
      return results;
    }

    /// <summary>
    /// Get-or-create under the natural-key lock: with an ID the stored item is checked by ID;
    /// without one it is looked up by natural key and persisted only when not found. BeforePersist
    /// and AfterPersist run only when a write actually happens.
    /// </summary>
    private ProduceResult<TConcept, TKey> ProducePrimitive(TConcept item, List<IReferenceProducer> producers)
    {
      using (_naturalKeyLocks.GetLock(item.NaturalKey))
      {
        if (item.ID.HasValue)
        {
          using (_keyLocks.GetLock(item.ID.Value))
          {
            var existingItem = _innerStore.Get(item.ID.Value);
            if (existingItem != null)
            {
              // The submitted natural key is compared in the form DataTruncator produces, with its
              // properties cut to their maximum lengths.
              var itemNaturalKeyWithPropertiesTruncatedToMaxLength =
                new DataTruncator().GetNaturalKeyWithPropertiesTruncatedToMaxLength<TNaturalKey>(item);
              // Accepts the existing item when both keys are null, when they are equal, or when
              // the submitted key equals the default; any other mismatch throws.
              if ((existingItem.NaturalKey == null && itemNaturalKeyWithPropertiesTruncatedToMaxLength == null)
                || (existingItem.NaturalKey != null && existingItem.NaturalKey.Equals(itemNaturalKeyWithPropertiesTruncatedToMaxLength))
                || (itemNaturalKeyWithPropertiesTruncatedToMaxLength.Equals(_defaultNaturalKey)))
              {
                return new ProduceResult<TConcept, TKey>(new MutationResult<TKey>(existingItem.ID.Value, ActionTaken.None, DateTime.UtcNow), existingItem);
              }

              throw new ProduceException("Key does not match that of the already existing {0} with ID '{1}'", typeof(TConcept).Name, item.ID.Value);
            }

            // No item has this ID, so creating it needs a real natural key that must not already
            // belong to another item.
            if (item.NaturalKey == null || item.NaturalKey.Equals(_defaultNaturalKey))
              throw new ProduceException("No {0} with ID '{1}' exists and no key has been supplied.", typeof(TConcept).Name, item.ID.Value);

            TConcept existingItemByNaturalKey = _innerStore.Get(item.NaturalKey);
            if (existingItemByNaturalKey != null)
              throw new ProduceException("{0} with this key already exists, but with a different ID. Existing: '{1}' Submitted: '{2}'"
                , typeof(TConcept).Name, existingItemByNaturalKey.ID.Value, item.ID.Value);

            return new ProduceResult<TConcept, TKey>(SupplementedPersist(item, producers), item);
          }
        }

        // Without an ID the natural key alone decides: an existing match is returned unchanged,
        // otherwise the item is persisted.
        using (_naturalKeyMutexSwitch.Enter(NaturalKeyState.DoNotChange))
        {
          if (item.NaturalKey == null || item.NaturalKey.Equals(_defaultNaturalKey))
            throw new ProduceException("{0}: ID is null and no key has been supplied.", typeof(TConcept).Name);

          var existingItemByKey = _innerStore.Get(item.NaturalKey);
          if (existingItemByKey != null)
            return new ProduceResult<TConcept, TKey>(new MutationResult<TKey>(existingItemByKey.ID.Value, ActionTaken.None, DateTime.UtcNow), existingItemByKey);

          var persistResult = SupplementedPersist(item, producers);
          // Copies the generated ID back onto the submitted item so the returned Item carries it.
          item.ID = persistResult.ID;
          return new ProduceResult<TConcept, TKey>(persistResult, item);
        }
      }
    }

    /// <summary>
    /// Plain persist without the get-or-create checks; BeforePersist runs under the natural-key
    /// lock and AfterPersist after all locks are released. Items without an ID skip the key lock
    /// and the switch.
    /// </summary>
    public MutationResult<TKey> Persist(TConcept item)
    {
      var producers = GetReferenceProducers(new[] { item });

      // Natural key references are produced outside the locks.
      producers.ForEach(p => p.ProduceNaturalKeyReferences());
      MutationResult<TKey> result;
      using (_naturalKeyLocks.GetLock(item.NaturalKey))
      {
        producers.ForEach(p => p.BeforePersist());
        if (item.ID.HasValue)
        {
          using (_keyLocks.GetLock(item.ID.Value))
          {
            // We are updating, so if the natural key changes,
            // there will be no concern about a duplicate natual key.
            using (_naturalKeyMutexSwitch.Enter(NaturalKeyState.MightChange))
            {
              result = InnerPersist(item);
            }
          }
        }
        else
        {
          result = InnerPersist(item);
        }
      }
      producers.ForEach(p => p.AfterPersist());
      return result;
    }

    /// <summary>
    /// Batch variant: takes the locks for all natural keys and all present IDs together, then runs
    /// every producer hook and the one inner batch persist inside them.
    /// </summary>
    public List<MutationResult<TKey>> Persist(IEnumerable<TConcept> items)
    {
      var referenceProducers = GetReferenceProducers(items);
      referenceProducers.ForEach(p => p.ProduceNaturalKeyReferences());
      using (_naturalKeyLocks.GetLocks(items.Select(item => item.NaturalKey), Comparer<TNaturalKey>.Default))
      {
        using (_keyLocks.GetLocks(items.Where(item => item.ID != null).Select(item => item.ID.Value), Comparer<TKey>.Default))
        {
          using (_naturalKeyMutexSwitch.Enter(NaturalKeyState.MightChange))
          {
            referenceProducers.ForEach(p => p.BeforePersist());
            var results = _innerStore.Persist(items);
            referenceProducers.ForEach(p => p.AfterPersist());
            return results;
          }
        }
      }
    }

    /// <summary>
    /// Reads, deletes and queries below delegate directly to the inner store and take none of the
    /// adapter's locks.
    /// </summary>
    public TConcept Get(TNaturalKey key)
    {
      return _innerStore.Get(key);
    }

    public List<TConcept> Get(IEnumerable<TNaturalKey> keys)
    {
      return _innerStore.Get(keys);
    }

    public TConcept Get(TKey key)
    {
      return _innerStore.Get(key);
    }

    public List<TConcept> Get(IEnumerable<TKey> keys)
    {
      return _innerStore.Get(keys);
    }

    public MutationResult<TKey> Delete(TKey key)
    {
      return _innerStore.Delete(key);
    }

    public List<MutationResult<TKey>> Delete(IEnumerable<TKey> keys)
    {
      return _innerStore.Delete(keys);
    }

    public List<TConcept> Query(IEnumerable<IQueryFilter> filters, PartialLoadingDirective<TConcept> loadingDirective)
    {
      return _innerStore.Query(filters, loadingDirective);
    }

    public PagedResult<TConcept> Query(IEnumerable<IQueryFilter> filters
      , PartialLoadingDirective<TConcept> loadingDirective, SortingDirective<TConcept> sortingDirective
      , int offset, int limit)
    {
      return _innerStore.Query(filters, loadingDirective, sortingDirective, offset, limit);
    }

    /// <summary>
    /// Optional factory for reference producers of a set of items; when null, no producer hooks
    /// run.
    /// </summary>
    public Func<IEnumerable<TConcept>, List<IReferenceProducer>> ReferenceProducerGetter { get; set; }

    private List<IReferenceProducer> GetReferenceProducersAndProduceNaturalKeyReferences(TConcept item)
    {
      var producers = GetReferenceProducers(new[] { item });
      foreach (var producer in producers)
        producer.ProduceNaturalKeyReferences();
      return producers;
    }

    private List<IReferenceProducer> GetReferenceProducers(IEnumerable<TConcept> items)
    {
      if (ReferenceProducerGetter == null)
        return new List<IReferenceProducer>();
      return ReferenceProducerGetter(items);
    }

    private MutationResult<TKey> SupplementedPersist(TConcept item, List<IReferenceProducer> referenceProducers)
    {
      referenceProducers.ForEach(p => p.BeforePersist());
      MutationResult<TKey> result = InnerPersist(item);
      referenceProducers.ForEach(p => p.AfterPersist());
      return result;
    }

    /// <summary>
    /// Turns a duplicate-key failure from the inner store into a ProduceException naming the ID
    /// that already holds the natural key; other exceptions are rethrown with their stack intact.
    /// </summary>
    private MutationResult<TKey> InnerPersist(TConcept item)
    {
      try
      {
        return _innerStore.Persist(item);
      }
      catch (Exception ex)
      {
        if (SqlDatabaseContext.IsDuplicateKeyException(ex))
        {
          var existingItemByKey = _innerStore.Get(item.NaturalKey);
          throw new ProduceException(ex, "{0} with this key already exists, but with a different ID. Existing: '{1}' Submitted: '{2}'",
            typeof(TConcept).Name, existingItemByKey.ID.GetValueOrDefault(), item.ID.GetValueOrDefault());
        }
        else
          throw;
      }
    }
  }


}
