/*
 * Gives mutual exclusion per key: GetLock returns a handle holding a monitor on an object shared
 * by every holder of that key, and disposing the handle releases it. Lock objects live in _locks
 * with a reference count, created on the first acquire and removed when the count falls back to
 * zero, so the dictionary holds only keys that are held or awaited. GetLocks takes several keys in
 * the order given by the comparer, so callers locking overlapping key sets with the same comparer
 * take them in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxlaNo.Threading
{
    public class LockDictionary<TLockedObjectKey>
    {
        private readonly Dictionary<TLockedObjectKey, LockEntry> _locks;

        public LockDictionary()
        {
            _locks = new Dictionary<TLockedObjectKey, LockEntry>();
        }

        public LockDictionary(IEqualityComparer<TLockedObjectKey> comparer)
        {
            _locks = new Dictionary<TLockedObjectKey, LockEntry>(comparer);
        }

        public ILockHandle GetLock(TLockedObjectKey key)
        {
            return new LockHandle(key, this);
        }

        public ILockHandle GetLocks(IEnumerable<TLockedObjectKey> keys, IComparer<TLockedObjectKey> comparer)
        {
            return new MultipleLockHandle(keys, comparer, this);
        }

        private class LockHandle : ILockHandle
        {
            readonly LockDictionary<TLockedObjectKey> _lockPool;
            readonly TLockedObjectKey _key;
            readonly object _lockObject;

            public LockHandle(TLockedObjectKey key, LockDictionary<TLockedObjectKey> lockPool)
            {
                _lockPool = lockPool;
                _key = key;
                // The count is raised under the pool lock before Monitor.Enter, so the entry
                // cannot be removed while this thread waits on its object.
                _lockObject = lockPool.AcquireLock(key);
                System.Threading.Monitor.Enter(_lockObject);
            }

            public void Dispose()
            {
                System.Threading.Monitor.Exit(_lockObject);
                // Exits the monitor before dropping the count, because the release may remove the
                // entry and a later acquirer would then get a new object.
                _lockPool.ReleaseLock(_key);
            }
        }

        private class MultipleLockHandle : ILockHandle
        {
            readonly List<LockHandle> _innerLockHandles = new List<LockHandle>();

            public MultipleLockHandle(IEnumerable<TLockedObjectKey> keys, IComparer<TLockedObjectKey> comparer,
                LockDictionary<TLockedObjectKey> lockPool)
            {
                // Locks are taken one by one as AddRange enumerates. Example: keys b, a with an
                // ordinal comparer lock a, then b; a repeated key enters the same monitor twice,
                // which Monitor allows, and counts twice.
                _innerLockHandles.AddRange(
                    keys.OrderBy(k => k, comparer)
                        .Select(k => new LockDictionary<TLockedObjectKey>.LockHandle(k, lockPool))
                );
            }

            public void Dispose()
            {
                foreach (var innerLockHandle in _innerLockHandles)
                    innerLockHandle.Dispose();
                // Clearing makes a second Dispose do nothing.
                _innerLockHandles.Clear();
            }
        }

        private class LockEntry
        {
            public LockEntry()
            {
                LockObject = new object();
                RefCount = 0;
            }

            public object LockObject { get; }
            public int RefCount { get; set; }
        }

        private object AcquireLock(TLockedObjectKey key)
        {
            // Every access to _locks is done under a lock on the dictionary itself.
            lock (GetLockPoolLock())
            {
                LockEntry entry;
                if (!_locks.TryGetValue(key, out entry))
                {
                    entry = new LockEntry();
                    _locks.Add(key, entry);
                }

                ++entry.RefCount;
                return entry.LockObject;
            }
        }

        private void ReleaseLock(TLockedObjectKey key)
        {
            lock (GetLockPoolLock())
            {
                LockEntry entry = _locks[key];
                // A count already at zero means a release with no matching acquire.
                if (entry.RefCount <= 0)
                    throw new InvalidOperationException("internal error in lock pool");
                --entry.RefCount;
                // Example: two handles for key x give a count of 2; the first dispose leaves 1,
                // the second reaches 0 and removes the entry.
                if (entry.RefCount == 0)
                    _locks.Remove(key);
            }
        }

        private object GetLockPoolLock()
        {
            return _locks;
        }
    }
}
