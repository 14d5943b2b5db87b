/*
 * Keeps values by key and drops those not accessed within the expiration span, disposing any value
 * that implements IDisposable. Every operation locks the dictionary. A timer sweeps expired
 * entries every tenth of the span, but never more often than once a second, so an entry can
 * outlive its last access by up to one extra interval. After Dispose, the timer is null, and the
 * operations that check it (all but Count) throw ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace IxlaNo.Caching
{
    /// <summary>
    /// Default clock, based on the system UTC time. Tests can supply another ITimeProvider.
    /// </summary>
    public class TimeProvider : ITimeProvider
    {
        public DateTime GetUtcNow()
        {
            return DateTime.UtcNow;
        }
    }

    public class DisposableCacheWithExpiration<TKey, TValue> : IDisposable
    where TValue : class
    {
        /// <summary>
        /// Pairs a value with its last access time. Disposing the pair disposes the value if the
        /// value supports it.
        /// </summary>
        private class CachedValue : IDisposable
        {
            public CachedValue(TValue value, DateTime utcNow)
            {
                Value = value;
                _lastAccess = utcNow;
            }
            public TValue Value { get; private set; }
            private DateTime _lastAccess;

            public void Dispose()
            {
                var disposable = Value as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }

            public void Access(DateTime utcNow)
            {
                _lastAccess = utcNow;
            }

            /// <summary>
            /// Strictly earlier: an access at exactly the cutoff time survives.
            /// </summary>
            public bool IsLastAccessOlderThan(DateTime dateTime)
            {
                return _lastAccess.CompareTo(dateTime) < 0;
            }
        }

        private readonly ITimeProvider _timeProvider;
        private readonly TimeSpan _cachedExpiration;
        private readonly Dictionary<TKey, CachedValue> _cache;

        /// <summary>
        /// Doubles as the disposed flag: null means Dispose has run.
        /// </summary>
        private Timer _cleanupTimer;

        public DisposableCacheWithExpiration(TimeSpan cachedExpiration)
            : this(cachedExpiration, new TimeProvider())
        { }

        public DisposableCacheWithExpiration(TimeSpan cachedExpiration, ITimeProvider timeProvider)
        {
            // Zero and negative spans are rejected.
            if (cachedExpiration.CompareTo(TimeSpan.Zero) <= 0)
            {
                throw new ArgumentException("Must be graeater than zero", "cachedExpiration");
            }

            if (timeProvider == null)
            {
                throw new ArgumentNullException("timeProvider");
            }

            _timeProvider = timeProvider;
            _cache = new Dictionary<TKey, CachedValue>();
            _cachedExpiration = cachedExpiration;

            // For example, a 30-second span gives 3000 ms; a 5-second span gives 500 ms, which is
            // raised to 1000 ms.
            var timerInterval = Convert.ToInt64(Math.Max(1000, cachedExpiration.TotalMilliseconds / 10.0));

            _cleanupTimer = new Timer(Cleanup, null, timerInterval, timerInterval);
        }

        public int Count
        {
            get
            {
                lock (_cache)
                {
                    return _cache.Count;
                }
            }
        }

        public TValue GetOrAdd(TKey key, Func<TKey, TValue> create)
        {
            if (create == null)
            {
                throw new ArgumentNullException("create");
            }

            CachedValue cachedValue;

            lock (_cache)
            {
                if (_cleanupTimer == null)
                {
                    throw new ObjectDisposedException("DisposableCacheWithExpiration");
                }

                if (!_cache.TryGetValue(key, out cachedValue))
                {
                    // The factory runs inside the lock, so other callers wait for it, and a
                    // failing factory adds nothing.
                    cachedValue = new CachedValue(create(key), _timeProvider.GetUtcNow());
                    _cache.Add(key, cachedValue);
                }
                else
                {
                    // A hit refreshes the entry's last access time, which postpones its expiry.
                    cachedValue.Access(_timeProvider.GetUtcNow());
                }
            }

            return cachedValue.Value;
        }

        public void Add(TKey key, TValue value)
        {
            lock (_cache)
            {
                if (_cleanupTimer == null)
                {
                    throw new ObjectDisposedException("DisposableCacheWithExpiration");
                }

                // Dictionary.Add throws if the key is already present; use GetOrAdd to tolerate
                // existing keys.
                _cache.Add(key, new CachedValue(value, _timeProvider.GetUtcNow()));
            }
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            lock (_cache)
            {
                if (_cleanupTimer == null)
                {
                    throw new ObjectDisposedException("DisposableCacheWithExpiration");
                }

                CachedValue cachedValue;
                if (_cache.TryGetValue(key, out cachedValue))
                {
                    cachedValue.Access(_timeProvider.GetUtcNow());
                    value = cachedValue.Value;
                    return true;
                }
            }

            value = default(TValue);
            return false;
        }

        public bool Remove(TKey key)
        {
            lock (_cache)
            {
                if (_cleanupTimer == null)
                {
                    throw new ObjectDisposedException("DisposableCacheWithExpiration");
                }

                CachedValue cachedValue;
                if (_cache.TryGetValue(key, out cachedValue))
                {
                    _cache.Remove(key);
                    // A removed value is disposed at once, even if a caller still holds it.
                    cachedValue.Dispose();
                    return true;
                }
            }

            return false;
        }

        public void Dispose()
        {
            lock (_cache)
            {
                foreach (var item in _cache.Values)
                {
                    item.Dispose();
                }

                _cache.Clear();

                // The null check lets Dispose be called more than once.
                if (_cleanupTimer != null)
                {
                    _cleanupTimer.Dispose();
                    _cleanupTimer = null;
                }
            }
        }

        private void Cleanup(object state)
        {
            // The cutoff is computed once, before locking; entries last accessed before it are
            // removed.
            var expireTime = _timeProvider.GetUtcNow().Subtract(_cachedExpiration);

            lock (_cache)
            {
                // The keys are copied first, because removing from the dictionary while
                // enumerating its Keys would throw.
                foreach (var key in new List<TKey>(_cache.Keys))
                {
                    var cachedValue = _cache[key];
                    if (cachedValue.IsLastAccessOlderThan(expireTime))
                    {
                        _cache.Remove(key);
                        cachedValue.Dispose();
                    }
                }
            }
        }
    }
}
