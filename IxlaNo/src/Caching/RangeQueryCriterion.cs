/*
 * Matches concepts whose property falls in a range from start to end, judged by the given comparer
 * through Range.IsWithinRange. No index lookup is offered, so matching means evaluating each
 * concept with a lazily compiled accessor. Equality compares both bounds with the comparer and the
 * accessor expression's text ordinally.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace IxlaNo.Caching
{
	public class RangeQueryCriterion<TConcept, TKey, TPropertyType> : IQueryCriterion<TConcept, TKey>
	{
		private Expression<Func<TConcept, TPropertyType>> _propertyAccessor;
		private string _propertyAccessorString;
		private Func<TConcept, TPropertyType> _compiledPropertyAccessor;

		/// <summary>
		/// Used both for range membership and for comparing bounds in Equals.
		/// </summary>
		private IComparer<TPropertyType> _comparer;

		private TPropertyType _start;
		private TPropertyType _end;

		private Action<IxlaNo.Data.PartialLoadingDirectiveBuilder<TConcept>> _includePropertyAction;

		public RangeQueryCriterion(Expression<Func<TConcept, TPropertyType>> propertyAccessor, TPropertyType start, TPropertyType end, IComparer<TPropertyType> comparer, Action<IxlaNo.Data.PartialLoadingDirectiveBuilder<TConcept>> includePropertyAction)
		{
			_propertyAccessor = propertyAccessor;
			_propertyAccessorString = _propertyAccessor.ToString();
			_comparer = comparer;

			_start = start;
			_end = end;

			_includePropertyAction = includePropertyAction;
		}

		public void IncludeCriterionProperty(IxlaNo.Data.PartialLoadingDirectiveBuilder<TConcept> builder)
		{
			_includePropertyAction(builder);
		}

		public bool SatisfiesCriterion(TConcept concept)
		{
			// A new Range is built on every call; the accessor is compiled on the first call only.
			return new Range<TPropertyType>(_start, _end).IsWithinRange(CompiledPropertyAccessor(concept), _comparer);
		}

		public bool CanUseIndexLookup()
		{
			// Always false, so GetIndexLookup throws InvalidOperationException; callers must
			// consult this first.
			return false;
		}

		public Func<IMultiIndexKeyValueStore<TKey, TConcept>, IEnumerable<TConcept>> GetIndexLookup()
		{
			throw new InvalidOperationException();
		}

		private Func<TConcept, TPropertyType> CompiledPropertyAccessor
		{
			get
			{
				if (_compiledPropertyAccessor == null)
					_compiledPropertyAccessor = _propertyAccessor.Compile();
				return _compiledPropertyAccessor;
			}
		}

		/// <summary>
		/// Hashes only the property: the comparer that Equals judges the bounds with gives no hash,
		/// so ranges on the same property share a hash and Equals tells them apart.
		/// </summary>
		public override int GetHashCode()
		{
			return _propertyAccessorString.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as IQueryCriterion<TConcept, TKey>);
		}

		public bool Equals(IQueryCriterion<TConcept, TKey> other)
		{
			if (other == null) return false;
			if (!(other is RangeQueryCriterion<TConcept, TKey, TPropertyType>)) return false;
			RangeQueryCriterion<TConcept, TKey, TPropertyType> otherRangeCriteria = (RangeQueryCriterion<TConcept, TKey, TPropertyType>)other;
			// Bounds count as equal when the comparer returns 0, so two distinct criteria for 10
			// to 20 on "x => x.Age" are equal.
			if (_comparer.Compare(_start, otherRangeCriteria._start) != 0) return false;
			if (_comparer.Compare(_end, otherRangeCriteria._end) != 0) return false;
			if (!StringComparer.Ordinal.Equals(this._propertyAccessorString, otherRangeCriteria._propertyAccessorString)) return false;
			return true;
		}
	}
}
