using System;
using System.Collections.Generic;

namespace IxlaNo.Caching
{
	/// <summary>
	/// A KeyQueryCriterion is used to query the cache. When this type of query
	/// criterion is used a certain property value of the concept being queried
	/// will be used to query the cache. This requires the creation of an index
	/// in the cache on the associate property.
	/// </summary>
	public interface IKeyQueryCriterion<TConcept, TKey>
		: IQueryCriterion<TConcept, TKey>, IEquatable<IQueryCriterion<TConcept, TKey>>
	{
		/// <summary>
		/// The values used to look up the index named by this criterion.
		/// </summary>
		IEnumerable<object> GetKeys();

		/// <summary>
		/// Splits one criterion into finer criteria.
		/// </summary>
		IEnumerable<IKeyQueryCriterion<TConcept, TKey>> GetGranularCriteria();
	}
}
