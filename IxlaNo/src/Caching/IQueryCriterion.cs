/*
 * One query condition: it tests a concept, adds the property it needs to a loading directive and
 * may offer an index lookup.
 */
using System;
using System.Collections.Generic;
using IxlaNo.Data;

namespace IxlaNo.Caching
{
	public interface IQueryCriterion<TConcept, TKey> : IEquatable<IQueryCriterion<TConcept, TKey>>
	{
		void IncludeCriterionProperty( PartialLoadingDirectiveBuilder<TConcept> builder );

		bool SatisfiesCriterion( TConcept concept );

		bool CanUseIndexLookup();

		Func<IMultiIndexKeyValueStore<TKey, TConcept>, IEnumerable<TConcept>> GetIndexLookup();
	}
}
