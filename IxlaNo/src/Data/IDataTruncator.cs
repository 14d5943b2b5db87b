/*
 * Trims string data to maximum lengths: every property of a keyed concept, the properties of a
 * natural key, or one property selected by expression.
 */
using System;
using System.Linq.Expressions;

namespace IxlaNo.Data
{
	public interface IDataTruncator
	{
		void TruncateAllPropertiesToMaxLength<TKey>( IKeyedConcept<TKey> concept )
			where TKey : struct;

		TNaturalKey GetNaturalKeyWithPropertiesTruncatedToMaxLength<TNaturalKey>( INaturalKeyedConcept<TNaturalKey> concept );

		void TruncatePropertyToMaxLength<TConcept>( TConcept concept, Expression<Func<TConcept, string>> propertyExpression, string propertyValue );
	}
}
