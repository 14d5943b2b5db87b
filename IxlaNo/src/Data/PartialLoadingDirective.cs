/*
 * Describes, for one concept type, which properties should be loaded, with a nested directive for
 * each sub-object. ExcludeAll sets the meaning of PropertyNames: when it is true the set lists the
 * only properties to load, and when it is false it lists the properties to skip. A directive that
 * is not ExcludeAll and has no names and only empty sub-directives loads everything, and
 * ShouldLoad, Merge and IsSupersetOf test for that case first. The members marked DataMember carry
 * the state through data contract serialization, and GetBuilder turns a directive back into an
 * editable builder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using IxlaNo.EnumerableExtensions;

namespace IxlaNo.Data
{
    [DataContract]
    public class PartialLoadingDirective<TConcept> : IPartialLoadingDirective
    {
        /// <summary>
        /// Created on first use by GetExpressionParser; it is not a data member.
        /// </summary>
        private ExpressionParser _parser;

        [DataMember]
        internal HashSet<string> PropertyNames { get; private set; }

        /// <summary>
        /// Keyed by property name; each value describes how that sub-object is loaded in turn.
        /// </summary>
        [DataMember]
        internal Dictionary<string, IPartialLoadingDirective> SubObjectDirectives { get; private set; }

        public PartialLoadingDirective()
        {
            PropertyNames = new HashSet<string>();
            SubObjectDirectives = new Dictionary<string, IPartialLoadingDirective>();
        }

        public PartialLoadingDirective(bool excludeAll)
            : this()
        {
            ExcludeAll = excludeAll;
        }

        public bool IsAllInclusive()
        {
            return !ExcludeAll && IsEmpty();
        }

        public bool ShouldLoad<TProperty>(Expression<Func<TConcept, TProperty>> path)
        {
            if (IsAllInclusive())
            {
                return true;
            }

            return ShouldLoad(GetExpressionParser().GetPropertyName(path));
        }

        /// <summary>
        /// With ExcludeAll set, a property loads if it is listed or has a non-empty sub-directive.
        /// Otherwise it loads unless it is listed, and a listed name still loads when a non-empty
        /// sub-directive exists for it. Example: with ExcludeAll false, PropertyNames {Address} and
        /// no sub-directives, ShouldLoad("Address") is false and ShouldLoad("Name") is true.
        /// </summary>
        public bool ShouldLoad(string propertyName)
        {
            if (IsAllInclusive())
            {
                return true;
            }
            if (ExcludeAll)
            {
                return PropertyNames.Contains(propertyName) ||
                    (SubObjectDirectives.ContainsKey(propertyName) && !SubObjectDirectives[propertyName].IsEmpty());
            }
            return (!PropertyNames.Contains(propertyName)) ||
                (SubObjectDirectives.ContainsKey(propertyName) && !SubObjectDirectives[propertyName].IsEmpty());
        }

        public PartialLoadingDirective<TSubType> GetSubObjectLoadingDirective<TSubType>(Expression<Func<TConcept, TSubType>> path)
        {
            return EnsureSubObjectDirectiveExists<TSubType>(GetExpressionParser().GetPropertyName(path));
        }

        public PartialLoadingDirective<TSubType> GetSubObjectLoadingDirective<TSubType>(Expression<Func<TConcept, IEnumerable<TSubType>>> path)
        {
            return EnsureSubObjectDirectiveExists<TSubType>(GetExpressionParser().GetPropertyName(path));
        }

        public PartialLoadingDirective<TSubType> GetSubObjectLoadingDirective<TSubType>(string propertyName)
        {
            return EnsureSubObjectDirectiveExists<TSubType>(propertyName);
        }

        /// <summary>
        /// Produces a directive that loads what either side loads. Two include lists are united,
        /// two exclude lists are intersected, and a mixed pair keeps the exclude list minus the
        /// include list, in exclude mode. Example: this includes {A, B} and other excludes {B, C},
        /// so the result excludes {C}. If either side is all-inclusive, that side itself is
        /// returned rather than a copy.
        /// </summary>
        public PartialLoadingDirective<TConcept> Merge(PartialLoadingDirective<TConcept> other)
        {
            if (IsAllInclusive())
            {
                return this;
            }
            if (other.IsAllInclusive())
            {
                return other;
            }

            var result = new PartialLoadingDirective<TConcept>(ExcludeAll && other.ExcludeAll);

            if (ExcludeAll && other.ExcludeAll)
            {
                result.PropertyNames.AddRange(PropertyNames);
                result.PropertyNames.AddRange(other.PropertyNames);
            }
            else if (!ExcludeAll && !other.ExcludeAll)
            {
                result.PropertyNames.AddRange(PropertyNames.Intersect(other.PropertyNames));
            }
            else if (ExcludeAll && !other.ExcludeAll)
            {
                result.PropertyNames.AddRange(other.PropertyNames.Except(PropertyNames));
            }
            else if (!ExcludeAll && other.ExcludeAll)
            {
                result.PropertyNames.AddRange(PropertyNames.Except(other.PropertyNames));
            }

            // A sub-directive from this side is kept as is when other skips the property, and
            // merged with other's when both have one. It is dropped when other loads the property
            // without a sub-directive of its own.
            foreach (var k in SubObjectDirectives.Keys)
            {
                if (!other.ShouldLoad(k))
                {
                    result.SubObjectDirectives.Add(k, SubObjectDirectives[k]);
                }
                else if (other.SubObjectDirectives.ContainsKey(k))
                {
                    result.SubObjectDirectives.Add(k, SubObjectDirectives[k].Merge(other.SubObjectDirectives[k]));
                }
            }
            // A sub-directive that only other has is kept when this side does not load the
            // property, and is dropped otherwise.
            foreach (var k in other.SubObjectDirectives.Keys.Where(k => !SubObjectDirectives.ContainsKey(k)))
            {
                if (!ShouldLoad(k))
                {
                    result.SubObjectDirectives.Add(k, other.SubObjectDirectives[k]);
                }
            }
            return result;
        }

        /// <summary>
        /// Compares the mode, the names and the sub-directive keys, then recurses into each shared
        /// sub-directive. Two all-inclusive directives match at once.
        /// </summary>
        public bool IsEquivalent(PartialLoadingDirective<TConcept> other)
        {
            if (IsAllInclusive() && other.IsAllInclusive())
            {
                return true;
            }
            if (ExcludeAll != other.ExcludeAll)
            {
                return false;
            }
            if (!PropertyNames.SetEquals(other.PropertyNames))
            {
                return false;
            }
            if (SubObjectDirectives.Keys.Any(k => !other.SubObjectDirectives.ContainsKey(k)))
            {
                return false;
            }
            if (other.SubObjectDirectives.Keys.Any(k => !SubObjectDirectives.ContainsKey(k)))
            {
                return false;
            }

            return SubObjectDirectives.Keys.All(k => SubObjectDirectives[k].IsEquivalent(other.SubObjectDirectives[k]));
        }

        /// <summary>
        /// True when this directive loads at least what other loads. In exclude mode, every name
        /// this skips must also be skipped by other, and for each of this side's sub-directives
        /// whose property other loads, other needs a sub-directive that this one covers. When both
        /// are in include mode, this side's names must contain other's, and each of other's
        /// sub-directives must be matched here by a name or by a covering sub-directive. An
        /// include-mode directive never covers an exclude-mode one.
        /// </summary>
        public bool IsSupersetOf(PartialLoadingDirective<TConcept> other)
        {
            if (IsAllInclusive())
            {
                return true;
            }
            if (other.IsAllInclusive())
            {
                return false;
            }

            if (IsEquivalent(other))
            {
                return true;
            }

            if (!ExcludeAll)
            {
                // this peforms inclusive acounting
                foreach (var propertyName in PropertyNames)
                {
                    if (other.ShouldLoad(propertyName))
                    {
                        return false;
                    }
                }
                foreach (var key in SubObjectDirectives.Keys)
                {
                    if (other.ShouldLoad(key))
                    {
                        if (!other.SubObjectDirectives.ContainsKey(key))
                        {
                            return false;
                        }
                        if (!SubObjectDirectives[key].IsSupersetOf(other.SubObjectDirectives[key]))
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
            else if (ExcludeAll && other.ExcludeAll)
            {
                if (!PropertyNames.IsSupersetOf(other.PropertyNames))
                {
                    return false;
                }
                if (other.SubObjectDirectives.Keys.Any(k => !SubObjectDirectives.ContainsKey(k) && !PropertyNames.Contains(k)))
                {
                    return false;
                }
                foreach (var k in SubObjectDirectives.Keys.Where(k => other.SubObjectDirectives.ContainsKey(k)))
                {
                    if (!SubObjectDirectives[k].IsSupersetOf(other.SubObjectDirectives[k]))
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// The mode is not considered, so an include-mode directive with nothing listed also counts
        /// as empty, even though it loads nothing.
        /// </summary>
        public bool IsEmpty()
        {
            if (PropertyNames.Count > 0)
            {
                return false;
            }
            return SubObjectDirectives.Values.All(v => v.IsEmpty());
        }

        /// <summary>
        /// A null other and an other of a different concept type both raise ArgumentNullException.
        /// </summary>
        IPartialLoadingDirective IPartialLoadingDirective.Merge(IPartialLoadingDirective other)
        {
            var typedOther = other as PartialLoadingDirective<TConcept>;
            if (typedOther == null)
            {
                throw new ArgumentNullException("other");
            }
            return Merge(typedOther);
        }

        bool IPartialLoadingDirective.IsEquivalent(IPartialLoadingDirective other)
        {
            var typedOther = other as PartialLoadingDirective<TConcept>;
            if (typedOther == null)
            {
                return false;
            }
            return IsEquivalent(typedOther);
        }

        /// <summary>
        /// Against a directive of another concept type, only an all-inclusive directive counts as a
        /// superset.
        /// </summary>
        bool IPartialLoadingDirective.IsSupersetOf(IPartialLoadingDirective other)
        {
            var typedOther = other as PartialLoadingDirective<TConcept>;
            if (typedOther == null)
            {
                return IsAllInclusive();
            }
            return IsSupersetOf(typedOther);
        }

        IPartialLoadingDirectiveBuilder IPartialLoadingDirective.GetBuilder()
        {
            return new PartialLoadingDirectiveBuilder<TConcept>(this);
        }

        /// <summary>
        /// When no sub-directive is stored, a new one is returned without being added to
        /// SubObjectDirectives. It takes this directive's mode, flipped when the property is
        /// listed. Example: in exclude mode with "Address" listed, the new sub-directive is in
        /// include mode with nothing listed, so it loads nothing. A stored sub-directive of another
        /// type throws.
        /// </summary>
        private PartialLoadingDirective<T> EnsureSubObjectDirectiveExists<T>(string propertyName)
        {
            if (!SubObjectDirectives.ContainsKey(propertyName))
            {
                var excludeAll = ExcludeAll;
                if (PropertyNames.Contains(propertyName))
                {
                    excludeAll = !excludeAll;
                }
                return new PartialLoadingDirective<T>(excludeAll);
            }
            var directive = SubObjectDirectives[propertyName] as PartialLoadingDirective<T>;
            if (directive == null)
            {
                throw new Exception("Type mismatch");
            }
            return directive;
        }

        private ExpressionParser GetExpressionParser()
        {
            if (_parser == null)
            {
                _parser = new ExpressionParser();
            }
            return _parser;
        }

        [DataMember]
        public bool ExcludeAll { get; private set; }
    }
}
