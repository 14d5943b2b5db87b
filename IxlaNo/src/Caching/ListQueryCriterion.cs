/*
 * Matches concepts whose property value lies in a fixed set, held in a HashSet built with the
 * given comparer. Concepts are tested through a lazily compiled property accessor, or, when an
 * index name is set, fetched from the store's unique or non-unique named index. Equality rests on
 * the value set and the accessor expression's text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Accessors = System.Linq.Expressions;
using IxlaNo.EnumerableExtensions;

namespace IxlaNo.Caching
{
	public class ListQueryCriterion<TConcept, TKey, TPropertyType> : IKeyQueryCriterion<TConcept, TKey>
	{
		private Accessors.Expression<Func<TConcept, TPropertyType>> _propertyAccessor;
		/// <summary>
		/// Text such as "x =&gt; x.Id"; Equals compares it ordinally, so separately built but
		/// identical expressions match.
		/// </summary>
		private string _propertyAccessorString;
		private Func<TConcept, TPropertyType> _compiledPropertyAccessor;

		private HashSet<TPropertyType> _values;

		private string _indexName;
		private bool _isUniqueIndex;

		private IEqualityComparer<TPropertyType> _comparer;

		private Action<IxlaNo.Data.PartialLoadingDirectiveBuilder<TConcept>> _includePropertyAction;

		public ListQueryCriterion(Accessors.Expression<Func<TConcept, TPropertyType>> propertyAccessor, IEnumerable<TPropertyType> values, IEqualityComparer<TPropertyType> comparer, Action<IxlaNo.Data.PartialLoadingDirectiveBuilder<TConcept>> includePropertyAction)
			: this(propertyAccessor, values, comparer, includePropertyAction, null, false)
		{
		}

		public ListQueryCriterion(Accessors.Expression<Func<TConcept, TPropertyType>> propertyAccessor, IEnumerable<TPropertyType> values, IEqualityComparer<TPropertyType> comparer, Action<IxlaNo.Data.PartialLoadingDirectiveBuilder<TConcept>> includePropertyAction, string indexName, bool isUniqueIndex)
		{
			// Duplicates collapse here: values 1, 1, 2 give the set {1, 2}; a null comparer makes
			// the HashSet use the default equality comparer.
			_values = new HashSet<TPropertyType>(comparer);
			_propertyAccessor = propertyAccessor;
			_propertyAccessorString = propertyAccessor.ToString();
			_values.AddRange(values);
			_indexName = indexName;
			_isUniqueIndex = isUniqueIndex;
			_comparer = comparer;
			_includePropertyAction = includePropertyAction;
		}

		public IEnumerable<object> GetKeys()
		{
			// Values are boxed to object, in HashSet enumeration order rather than input order.
			return _values.Select(v => (object)v);
		}

		public void IncludeCriterionProperty(IxlaNo.Data.PartialLoadingDirectiveBuilder<TConcept> builder)
		{
			_includePropertyAction(builder);
		}

		public bool SatisfiesCriterion(TConcept concept)
		{
			return _values.Contains(CompiledPropertyAccessor(concept));
		}

		public bool CanUseIndexLookup()
		{
			// A null or empty index name, as the four-argument constructor passes, rules out index
			// lookup.
			return !String.IsNullOrEmpty(_indexName);
		}

		public Func<IMultiIndexKeyValueStore<TKey, TConcept>, IEnumerable<TConcept>> GetIndexLookup()
		{
			// The cast gives the conditional operator a delegate type, which two method groups
			// alone lack.
			return _isUniqueIndex ? UniqueIndexLookup : (Func<IMultiIndexKeyValueStore<TKey, TConcept>, IEnumerable<TConcept>>)NonUniqueIndexLookup;
		}

		public IEnumerable<IKeyQueryCriterion<TConcept, TKey>> GetGranularCriteria()
		{
			// Splits the set into single-value criteria: {1, 2} yields one criterion for 1 and one
			// for 2. They come from the four-argument constructor, so they carry no index name and
			// report CanUseIndexLookup false.
			return _values.Select(v => new ListQueryCriterion<TConcept, TKey, TPropertyType>(_propertyAccessor, new TPropertyType[] { v }, _comparer, _includePropertyAction));
		}

		private Func<TConcept, TPropertyType> CompiledPropertyAccessor
		{
			get
			{
				// Compiled on first use and reused for later checks on this instance.
				if (_compiledPropertyAccessor == null)
					_compiledPropertyAccessor = _propertyAccessor.Compile();
				return _compiledPropertyAccessor;
			}
		}

		private IEnumerable<TConcept> UniqueIndexLookup(IMultiIndexKeyValueStore<TKey, TConcept> cache)
		{
			foreach (TPropertyType value in _values)
			{
				TConcept concept;
				// Values absent from the index are skipped, so fewer concepts than values may come
				// back.
				if (cache.TryGetByUniqueNamedIndex(_indexName, value, out concept))
					yield return concept;
			}
		}

		private IEnumerable<TConcept> NonUniqueIndexLookup(IMultiIndexKeyValueStore<TKey, TConcept> cache)
		{
			foreach (TPropertyType value in _values)
			{
				List<TConcept> concepts;
				if (cache.TryGetByNonUniqueNamedIndex(_indexName, value, out concepts))
				{
					foreach (TConcept concept in concepts)
						yield return concept;
				}
			}
		}

		/// <summary>
		/// XOR over the values does not depend on order, so sets that SetEquals treats as equal
		/// hash the same whatever their insertion order. It hashes with the set's comparer, as
		/// SetEquals compares, and a null value as 0; an empty set hashes to 0.
		/// </summary>
		public override int GetHashCode()
		{
			int hashValue = 0;
			foreach (TPropertyType value in _values)
			{
				hashValue ^= value == null ? 0 : _values.Comparer.GetHashCode(value);
			}
			return hashValue;
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as IQueryCriterion<TConcept, TKey>);
		}

		public bool Equals(IQueryCriterion<TConcept, TKey> other)
		{
			if (other == null) return false;
			if (!(other is ListQueryCriterion<TConcept, TKey, TPropertyType>)) return false;
			ListQueryCriterion<TConcept, TKey, TPropertyType> otherCriteria = (ListQueryCriterion<TConcept, TKey, TPropertyType>)other;
			// Sets are compared with this instance's comparer; index name and uniqueness play no
			// part, so an indexed criterion equals an unindexed one with the same values and
			// expression text.
			if (!_values.SetEquals(otherCriteria._values)) return false;
			if (!StringComparer.Ordinal.Equals(this._propertyAccessorString, otherCriteria._propertyAccessorString)) return false;
			return true;
		}
	}
}
