/*
 * Serves offset-and-limit pages over a row source that may shift between calls, by remembering
 * each handed-out key and re-reading those by key. Query answers the part of the window inside the
 * known keys through the key getter, then reads further rows only forward from an internal
 * position, dropping already seen keys, until the window is full or the source's row count is
 * reached. All mutable state is locked on _loadedIds. A changed row count, a key lookup returning
 * the wrong number of items, or too many rows without a new key marks the handler invalid, after
 * which every Query call throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace IxlaNo.Data
{
    /// <summary>
    /// Page result that also carries the identifier of the handler instance that produced it, the
    /// same Guid for every page from one handler.
    /// </summary>
    [DataContract]
    public class ExtendedPagedResult<TConcept> : PagedResult<TConcept>
    {
        [DataMember]
        public Guid QueryID { get; set; }
    }

    public class PagedQueryHandler<TConcept, TKey> : IPagedQueryHandler
        where TConcept : IKeyedConcept<TKey>
        where TKey : struct
    {
        /// <summary>
        /// Offset-based source; the private constructor wraps it and always passes the count of
        /// rows already consumed as the offset.
        /// </summary>
        public delegate PagedResult<TConcept> QueryItemsDelegate(int offset, int limit);
        /// <summary>
        /// Returns up to limit rows following those returned by its previous calls, with the
        /// source's total row count in Item2; it receives no offset, so it must track its own
        /// position.
        /// </summary>
        public delegate Tuple<List<TConcept>, int> QueryMoreItemsDelegate(int limit);
        /// <summary>
        /// Must return one item per given key; only the count of the result is checked, not its
        /// order.
        /// </summary>
        public delegate List<TConcept> GetItemsDelegate(ICollection<TKey> ids);

        private readonly Guid _id;
        private readonly QueryMoreItemsDelegate _queryMoreItems;
        private readonly GetItemsDelegate _getItems;
        /// <summary>
        /// Limit both on how far past the known keys a requested offset may start and on how many
        /// rows in a row may be read without adding a new key.
        /// </summary>
        private readonly int _maxConsecutiveMisses;

        private int _currentConsecutiveMisses;
        /// <summary>
        /// Keys in first-seen order, so a key's index is its page offset; _loadedIDSet mirrors it
        /// for duplicate checks, and this list also serves as the lock object.
        /// </summary>
        private readonly List<TKey> _loadedIds;
        private readonly HashSet<TKey> _loadedIDSet;
        /// <summary>
        /// Number of source rows consumed so far; it exceeds _loadedIds.Count by the number of rows
        /// dropped as duplicates.
        /// </summary>
        private int _loadedOffset;
        /// <summary>
        /// Unknown until the first source call; after that every call must report the same total.
        /// </summary>
        private int? _totalRows;

        /// <summary>
        /// Once set it stays set, and every later Query throws.
        /// </summary>
        private bool _invalid;

        public PagedQueryHandler(QueryItemsDelegate queryItems, GetItemsDelegate getItems, int maxConsecutiveMisses)
            : this(queryItems, null, getItems, maxConsecutiveMisses)
        {  }

        public PagedQueryHandler(QueryMoreItemsDelegate queryMoreItems, GetItemsDelegate getItems, int maxConsecutiveMisses)
            : this(null, queryMoreItems, getItems, maxConsecutiveMisses)
        {  }

        private PagedQueryHandler(QueryItemsDelegate queryItems, QueryMoreItemsDelegate queryMoreItems, GetItemsDelegate getItems, int maxConsecutiveMisses)
        {
            if (getItems == null)
            {
                throw new ArgumentNullException("getItems");
            }

            if (maxConsecutiveMisses <= 0)
            {
                throw new ArgumentOutOfRangeException("maxConsecutiveMisses");
            }

            _id = Guid.NewGuid();
            // The count-based delegate is used when given; otherwise the offset-based one is
            // wrapped.
            if (queryMoreItems != null)
            {
                _queryMoreItems = queryMoreItems;
            }
            else if (queryItems != null)
            {
                // _loadedOffset is read when the wrapper runs, so the source is asked for rows
                // after all rows consumed so far, never at the caller's offset.
                _queryMoreItems = limit =>
                {
                    var result = queryItems(_loadedOffset, limit);
                    return Tuple.Create(result.Results, result.TotalRows);
                };
            }
            else
            {
                throw new ArgumentNullException("queryItems", "queryItems and queryMoreItems cannot be both null");
            }

            _getItems = getItems;
            _maxConsecutiveMisses = maxConsecutiveMisses;
            _currentConsecutiveMisses = 0;
            _loadedIds = new List<TKey>();
            _loadedIDSet = new HashSet<TKey>();
            _loadedOffset = 0;
            _totalRows = null;
            _invalid = false;
        }

        public bool Invalid
        {
            get
            {
                // Read under the same lock that Query holds while the flag is set.
                lock (_loadedIds)
                {
                    return _invalid;
                }
            }
        }

        public ExtendedPagedResult<TConcept> Query(int offset, int limit)
        {
            if (offset < 0)
            {
                throw new ArgumentOutOfRangeException("offset");
            }

            if (limit <= 0)
            {
                throw new ArgumentOutOfRangeException("limit");
            }

            lock(_loadedIds)
            {
                if (_invalid)
                {
                    throw new PagedQueryDataModifiedException();
                }

                // Exclusive end: offset 10 with limit 5 gives 15.
                int lastOffset = offset + limit; // lastOffset (exclusive)
                int currentOffset = offset;
                var resultItems = new List<TConcept>();

                // copy items from _loadedIds
                if (currentOffset < _loadedIds.Count)
                {
                    // With 12 known keys, offset 10 and limit 5, keys 10 and 11 are re-read by key
                    // and currentOffset becomes 12.
                    int copyEndOffset = Math.Min(lastOffset, _loadedIds.Count);
                    var tempDataItems = GetItems(currentOffset, copyEndOffset - currentOffset);
                    resultItems.AddRange(tempDataItems);
                    currentOffset = copyEndOffset;
                }

                // if none where found query more items
                // but do not allow to query more items when user skipped too far
                if (currentOffset >= _loadedIds.Count)
                {
                    // With 12 known keys, an offset of 20 and a miss limit of 5, the gap of 8 is
                    // refused before any source call.
                    if (currentOffset - _loadedIds.Count > _maxConsecutiveMisses)
                    {
                        throw new PagedQuerySkipTooFarException(_maxConsecutiveMisses);
                    }

                    // Reads rows that fill the gap up to the requested offset; they are not
                    // returned since no result list is passed, and each pass asks for the
                    // remaining gap only while the source reports that many rows left.
                    while (currentOffset > _loadedIds.Count && CanQueryMoreItems(currentOffset - _loadedIds.Count))
                    {
                        QueryMoreItems(currentOffset - _loadedIds.Count);
                    }

                    // if skip too far already return 
                    if (currentOffset > _loadedIds.Count)
                    {
                        int computedTotalRows = GetCorrectedTotalRows();
                        return new ExtendedPagedResult<TConcept>()
                        {
                            QueryID = _id,
                            TotalRows = computedTotalRows,
                            Offset = computedTotalRows,
                            Limit = 0,
                            Results = new List<TConcept>()
                        };
                    }
                }

                // currentOffset grows only by new keys, so a batch of duplicates leads to another
                // pass, ending once the source has no rows left or the miss limit throws.
                while(currentOffset < lastOffset && CanQueryMoreItems(1))
                {
                    currentOffset += QueryMoreItems(lastOffset - currentOffset, resultItems);
                }

                // Limit reports how many items were delivered, which is below the requested limit
                // when the source runs out.
                return new ExtendedPagedResult<TConcept>()
                {
                    QueryID = _id,
                    TotalRows = GetCorrectedTotalRows(),
                    Offset = offset,
                    Limit = currentOffset - offset,
                    Results = resultItems
                };
            }
        }

        private List<TConcept> GetItems(int from, int count)
        {
            var ids = _loadedIds.GetRange(from, count);
            var getItems = _getItems(ids);
            // A null result or a count differing from the key count is taken as modified data and
            // makes the handler invalid for good.
            if (getItems == null || getItems.Count != ids.Count)
            {
                _invalid = true;
                throw new PagedQueryDataModifiedException();
            }

            return getItems;
        }

        private bool CanQueryMoreItems(int count)
        {
            if (_totalRows == null)
            {
                return true;
            }

            // Compares rows left in the source with count: total 100, 95 consumed and count 10
            // gives false.
            return _totalRows - _loadedOffset >= count;
        }

        private int QueryMoreItems(int count, List<TConcept> resultItems = null)
        {
            // The read is clamped to the known total: 95 consumed, count 10 and total 100 asks for
            // 5 rows.
            int last = _loadedOffset + count;
            if (_totalRows != null && last > _totalRows)
            {
                last = _totalRows.Value;
            }

            var queryResult = _queryMoreItems(last - _loadedOffset);
            if (_totalRows == null)
            {
                _totalRows = queryResult.Item2;
                // On the first call the total only becomes known now, so the end is clamped
                // afterwards.
                if (last > _totalRows)
                {
                    last = _totalRows.Value;
                }
            }
            else if (_totalRows.Value != queryResult.Item2)
            {
                // The source's total differs from the first one seen, so the data is taken as
                // modified.
                _invalid = true;
                throw new PagedQueryDataModifiedException();
            }

            int addedItems = AppendRemovingDuplicates(queryResult.Item1, resultItems);
            if (addedItems > 0)
            {
                _currentConsecutiveMisses = 0;
            }
            else
            {
                // Misses grow by the number of rows requested, not returned: with a limit of 5,
                // two reads of 3 rows with no new key reach 6 and throw.
                _currentConsecutiveMisses += last - _loadedOffset;
                if (_currentConsecutiveMisses > _maxConsecutiveMisses)
                {
                    _invalid = true;
                    throw new PagedQueryTooManyMissesException(_currentConsecutiveMisses);
                }
            }

            // The read position moves past the whole requested span even if the source returned
            // fewer rows.
            _loadedOffset = last;
            return addedItems;
        }

        private int AppendRemovingDuplicates(List<TConcept> queryItems, List<TConcept> resultItems)
        {
            if (queryItems == null)
            {
                return 0;
            }

            int addedItems = 0;
            foreach (var item in queryItems)
            {
                var id = item.ID.Value;
                // Keys seen in any earlier batch or earlier in this batch are skipped, and only
                // new items go to the caller's list.
                if (!_loadedIDSet.Contains(id))
                {
                    _loadedIds.Add(id);
                    _loadedIDSet.Add(id);
                    if (resultItems != null)
                    {
                        resultItems.Add(item);
                    }

                    addedItems++;
                }
            }
            return addedItems;
        }

        private int GetCorrectedTotalRows()
        {
            // Source total less the rows dropped as duplicates: total 100, 40 consumed and 37
            // distinct keys gives 97.
            return _totalRows.Value - (_loadedOffset - _loadedIds.Count);
        }
    }
}
