using System;
using System.Collections.Generic;
using System.Linq;
using IxlaNo.Data;

namespace IxlaNo.Caching
{
	/// <summary>
	/// The cacheable criteria of one query; an item answers the query when it satisfies all of
	/// them. Criteria sets that are equal in any order are equal, so a repeated query finds its
	/// cached entry.
	/// </summary>
	public class QueryCriteria<TConcept, TKey> : IEquatable<QueryCriteria<TConcept, TKey>>
	{
		private HashSet<IQueryCriterion<TConcept, TKey>> _criteria;

		public QueryCriteria(IEnumerable<IQueryCriterion<TConcept, TKey>> criteria)
		{
			_criteria = new HashSet<IQueryCriterion<TConcept, TKey>>(criteria);
		}

		public void IncludeCriteriaProperties(PartialLoadingDirectiveBuilder<TConcept> builder)
		{
			foreach (var criterion in _criteria)
			{
				criterion.IncludeCriterionProperty(builder);
			}
		}

		/// <summary>
		/// The first criterion that can use an index lookup supplies the candidates, otherwise every
		/// cached item is one; the candidates are then tested against all criteria.
		/// </summary>
		public Func<IMultiIndexKeyValueStore<TKey, TConcept>, IEnumerable<TConcept>> GetCacheQuery()
		{
			var indexedCriterion = _criteria.FirstOrDefault(c => c.CanUseIndexLookup());
			return cache => (indexedCriterion == null ? cache.Values : indexedCriterion.GetIndexLookup()(cache))
				.Where(concept => _criteria.All(c => c.SatisfiesCriterion(concept)));
		}

		/// <summary>
		/// The keys of the key criteria, in the terms of IQueryCriteriaProvider.GetAffectedQueryKeys.
		/// </summary>
		public IEnumerable<object> GetQueryKeys()
		{
			return _criteria.OfType<IKeyQueryCriterion<TConcept, TKey>>().SelectMany(c => c.GetKeys());
		}

		public override int GetHashCode()
		{
			// XOR does not depend on order, like SetEquals in Equals.
			int hashValue = 0;
			foreach (var criterion in _criteria)
			{
				hashValue ^= criterion.GetHashCode();
			}
			return hashValue;
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as QueryCriteria<TConcept, TKey>);
		}

		public bool Equals(QueryCriteria<TConcept, TKey> other)
		{
			return other != null && _criteria.SetEquals(other._criteria);
		}
	}
}
