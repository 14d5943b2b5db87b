/*
 * Mutable counterpart of PartialLoadingDirective, using the same meaning of ExcludeAll and of the
 * name set. Callers switch the mode, include or exclude single properties, and obtain nested
 * builders for sub-objects. GetDirective first normalizes this builder itself, pruning
 * sub-builders and names, and then copies the tree into a new directive, recursing through each
 * sub-builder's GetDirective.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using IxlaNo.EnumerableExtensions;

namespace IxlaNo.Data
{
    public class PartialLoadingDirectiveBuilder<TConcept> : IPartialLoadingDirectiveBuilder
    {
        private HashSet<string> _propertyNames = new HashSet<string>();
        private Dictionary<string, IPartialLoadingDirectiveBuilder> _subObjectDirectives = new Dictionary<string, IPartialLoadingDirectiveBuilder>();
        private ExpressionParser _parser = new ExpressionParser();

        public PartialLoadingDirectiveBuilder()
        {
        }

        /// <summary>
        /// Copies the mode and the names, and turns each stored sub-directive back into a builder
        /// through its GetBuilder.
        /// </summary>
        public PartialLoadingDirectiveBuilder(PartialLoadingDirective<TConcept> existingDirective)
        {
            ExcludeAll = existingDirective.ExcludeAll;
            _propertyNames.AddRange(existingDirective.PropertyNames);
            foreach (var kv in existingDirective.SubObjectDirectives)
            {
                _subObjectDirectives.Add(kv.Key, kv.Value.GetBuilder());
            }
        }

        /// <summary>
        /// Clears the names and sub-builders only when the mode actually changes; calling it in the
        /// current mode keeps them.
        /// </summary>
        public void SetAllInclusive()
        {
            if (ExcludeAll)
            {
                ExcludeAll = false;
                _propertyNames.Clear();
                _subObjectDirectives.Clear();
            }
        }

        public void SetAllExclusive()
        {
            if (!ExcludeAll)
            {
                ExcludeAll = true;
                _propertyNames.Clear();
                _subObjectDirectives.Clear();
            }
        }

        public void Include<TProperty>(Expression<Func<TConcept, TProperty>> path)
        {
            Include(_parser.GetPropertyName(path));
        }

        /// <summary>
        /// With ExcludeAll set, the name joins the list of loaded properties; otherwise it leaves
        /// the list of skipped ones.
        /// </summary>
        public void Include(string propertyName)
        {
            if (ExcludeAll)
            {
                _propertyNames.Add(propertyName);
            }
            else
            {
                _propertyNames.Remove(propertyName);
            }
        }

        public void Exclude<TProperty>(Expression<Func<TConcept, TProperty>> path)
        {
            Exclude(_parser.GetPropertyName(path));
        }

        public void Exclude(string propertyName)
        {
            if (ExcludeAll)
            {
                _propertyNames.Remove(propertyName);
            }
            else
            {
                _propertyNames.Add(propertyName);
            }

            // Excluding also drops any nested builder, so a sub-object directive cannot make the
            // property load again.
            _subObjectDirectives.Remove(propertyName);
        }

        public PartialLoadingDirectiveBuilder<TSubType> GetSubObjectDirectiveBuilder<TSubType>(Expression<Func<TConcept, TSubType>> path)
        {
            return GetSubObjectDirectiveBuilder<TSubType>(_parser.GetPropertyName(path));
        }

        public PartialLoadingDirectiveBuilder<TSubType> GetSubObjectDirectiveBuilder<TSubType>(Expression<Func<TConcept, IEnumerable<TSubType>>> path)
        {
            return GetSubObjectDirectiveBuilder<TSubType>(_parser.GetPropertyName(path));
        }

        /// <summary>
        /// Empty sub-builders are removed first, and a removed one whose mode differs from this
        /// builder's becomes a listed name. Only after that are names dropped that still have a
        /// sub-builder, so each property ends up either listed or nested, never both. Example: in
        /// exclude mode, a sub-builder set all-exclusive with nothing added turns its key into an
        /// excluded name.
        /// </summary>
        public PartialLoadingDirective<TConcept> GetDirective()
        {
            RemoveEmptySubObjectBuilders();
            RemoveInconsistentProperties();
            var result = new PartialLoadingDirective<TConcept>(ExcludeAll);
            result.PropertyNames.AddRange(_propertyNames);
            foreach (var kv in _subObjectDirectives)
            {
                result.SubObjectDirectives.Add(kv.Key, kv.Value.GetDirective());
            }
            return result;
        }

        /// <summary>
        /// A new sub-builder starts in this builder's mode and is stored for later calls; an
        /// existing one built for another type throws.
        /// </summary>
        public PartialLoadingDirectiveBuilder<T> GetSubObjectDirectiveBuilder<T>(string propertyName)
        {
            if (!_subObjectDirectives.ContainsKey(propertyName))
            {
                var partialLoadingDirectiveBuilder = new PartialLoadingDirectiveBuilder<T>();
                if (ExcludeAll)
                {
                    partialLoadingDirectiveBuilder.SetAllExclusive();
                }
                _subObjectDirectives.Add(propertyName, partialLoadingDirectiveBuilder);
                return partialLoadingDirectiveBuilder;
            }
            var subObjectDirectiveBuilder = _subObjectDirectives[propertyName] as PartialLoadingDirectiveBuilder<T>;
            if (subObjectDirectiveBuilder == null)
            {
                throw new Exception("Type mismatch");
            }
            return subObjectDirectiveBuilder;
        }

        public bool IsEmpty()
        {
            if (_propertyNames.Count > 0)
            {
                return false;
            }
            // A sub-builder in the other mode counts as content even with nothing listed, because
            // it changes what the sub-object loads.
            return _subObjectDirectives.Values.All(d => d.IsEmpty() && d.ExcludeAll == ExcludeAll);
        }

        IPartialLoadingDirective IPartialLoadingDirectiveBuilder.GetDirective()
        {
            return GetDirective();
        }

        private void RemoveEmptySubObjectBuilders()
        {
            var toRemove = new List<string>();
            foreach (var key in _subObjectDirectives.Keys)
            {
                if (_subObjectDirectives[key].IsEmpty())
                {
                    if (_subObjectDirectives[key].ExcludeAll != ExcludeAll)
                    {
                        _propertyNames.Add(key);
                    }
                    toRemove.Add(key);
                }
            }
            toRemove.ForEach(k => _subObjectDirectives.Remove(k));
        }

        private void RemoveInconsistentProperties()
        {
            _propertyNames.RemoveWhere(n => _subObjectDirectives.ContainsKey(n));
        }

        public bool ExcludeAll { get; private set; }
    }
}
