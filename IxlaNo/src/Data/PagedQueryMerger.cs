/*
 * Merges two paged, separately typed queries into one ordered list of TResult, in the manner of a
 * merge step. Each source sits behind a private fetcher that loads pages on demand, caches the
 * current page and converts items as they are taken out. The compare delegate picks which head
 * comes next, and ties go to the first source. The fetchers keep their position between calls, so
 * each QueryMoreItems call continues where the previous one stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxlaNo.EnumerableExtensions;

namespace IxlaNo.Data
{
    public class PagedQueryMerger<TFirst, TSecond, TResult>
    {
        /// <summary>
        /// Called with a start offset and a row count. The returned PagedResult's TotalRows is read
        /// as a value, so it has to carry the source's total row count along with the rows.
        /// </summary>
        public delegate PagedResult<TConcept> QueryItemsDelegate<TConcept>(int offset, int limit);

        private readonly PagedQueryFetcher<TFirst> _first;
        private readonly PagedQueryFetcher<TSecond> _second;
        private readonly Func<TFirst, TSecond, int> _compare;

        public PagedQueryMerger(QueryItemsDelegate<TFirst> firstQueryItems, QueryItemsDelegate<TSecond> secondQueryItems, Func<TFirst, TResult> convertFromFirst, Func<TSecond, TResult> convertFromSecond, Func<TFirst, TSecond, int> compare, int maxConsecutiveMisses)
        {
            _first = new PagedQueryFetcher<TFirst>(firstQueryItems, convertFromFirst, maxConsecutiveMisses);
            _second = new PagedQueryFetcher<TSecond>(secondQueryItems, convertFromSecond, maxConsecutiveMisses);
            _compare = compare;
        }

        public Tuple<List<TResult>, int> QueryMoreItems(int limit)
        {
            if (limit <= 0)
            {
                throw new ArgumentOutOfRangeException("limit");
            }
            var result = new List<TResult>();

            while (result.Count < limit && _first.CanFetch(limit) && _second.CanFetch(limit))
                // both are available, so need to filter based on comparison
            {
                // A run is taken from the first source for as long as its head is not greater than
                // the second source's head.
                if (_compare(_first.Peek(), _second.Peek()) <= 0)
                {
                    result.Add(_first.Fetch());
                    while (result.Count < limit && _first.CanFetch(limit) && _compare(_first.Peek(), _second.Peek()) <= 0)
                    {
                        result.Add(_first.Fetch());
                    }
                }
                // Peek on an exhausted first source would throw, so the run from the second source
                // is taken only while the first source still has items.
                if (_first.CanFetch(limit))
                {
                    while (result.Count < limit && _second.CanFetch(limit) && _compare(_first.Peek(), _second.Peek()) > 0)
                    {
                        result.Add(_second.Fetch());
                    }
                }
            }
            // Once either source is drained, the rest of the other source is appended in its own
            // order, still bounded by limit.
            while (result.Count < limit && _first.CanFetch(limit))
            {
                result.Add(_first.Fetch());
            }
            while (result.Count < limit && _second.CanFetch(limit))
            {
                result.Add(_second.Fetch());
            }
            return Tuple.Create(result, _first.TotalRows.Value + _second.TotalRows.Value); 
        }

        /// <summary>
        /// Walks one source while holding only the most recently loaded page in _cached, with
        /// _cachedIndex as the read position within it.
        /// </summary>
        private class PagedQueryFetcher<TConcept>
        {
            private readonly QueryItemsDelegate<TConcept> _queryItems;
            private readonly Func<TConcept, TResult> _convert;
            private readonly int _maxConsecutiveMisses;
            private List<TConcept> _cached;
            private int _cachedIndex;
            private int _loadedOffset;
            private int? _totalRows;

            public PagedQueryFetcher(QueryItemsDelegate<TConcept> queryItems, Func<TConcept, TResult> convert, int maxConsecutiveMisses)
            {
                _queryItems = queryItems;
                _convert = convert;
                _maxConsecutiveMisses = maxConsecutiveMisses;
                _cached = new List<TConcept>(); //don't forget to reset cache to empty
                _cachedIndex = 0;
                _loadedOffset = 0;
                _totalRows = null;
            }

            public int? TotalRows
            {
                get { return _totalRows; }
            }

            /// <summary>
            /// limit is only the page size used if a new page must be loaded; an unread cached item
            /// answers without any query.
            /// </summary>
            public bool CanFetch(int limit)
            {
                return _cachedIndex < _cached.Count || QueryMoreItems(limit);
            }

            public TResult Fetch()
            {
                if (!CanFetch(1))
                {
                    throw new InvalidOperationException("No available items");
                }
                return _convert(_cached[_cachedIndex++]);
            }

            public TConcept Peek()
            {
                if (!CanFetch(1))
                {
                    throw new InvalidOperationException("No available items");
                }
                return _cached[_cachedIndex];
            }

            /// <summary>
            /// Loads pages forward from _loadedOffset until one has results, and returns false once
            /// the known total is reached. The offset moves by the whole requested span, not by the
            /// number of rows returned. Each empty span adds its size to totalOfMisses, which
            /// starts at zero on every call, and going above _maxConsecutiveMisses throws. Example:
            /// with limit 10, a total of 25 and offset 20, the request is for 5 rows at offset 20.
            /// </summary>
            private bool QueryMoreItems(int limit)
            {
                var totalOfMisses = 0;

                while (!_totalRows.HasValue || _loadedOffset < _totalRows.Value)
                {
                    var loadUntil = _loadedOffset + limit;
                    // Before the first reply the total is unknown, so the first request asks for
                    // limit rows without clamping.
                    if (_totalRows != null && loadUntil > _totalRows.Value)
                    {
                        loadUntil = _totalRows.Value;
                    }
                    var nextRange = _queryItems(_loadedOffset, loadUntil - _loadedOffset);

                    _totalRows = nextRange.TotalRows;
                    // The reply's total may be lower than assumed, so the span is clamped again
                    // before it is counted.
                    if (loadUntil > _totalRows.Value)
                    {
                        loadUntil = _totalRows.Value;
                    }
                    var missedCount = loadUntil - _loadedOffset;
                    _loadedOffset = loadUntil;

                    if (nextRange.Results != null && nextRange.Results.Count > 0)
                    {
                        // A non-empty page replaces the cache outright; earlier pages are not
                        // kept.
                        _cached = nextRange.Results;
                        _cachedIndex = 0;
                        return true;
                    }

                    totalOfMisses += missedCount;
                    if (totalOfMisses > _maxConsecutiveMisses)
                    {
                        throw new PagedQueryTooManyMissesException(totalOfMisses);
                    }
                }
                return false;
            }
        }
    }
}
