/*
 * Builds sort orders fluently and holds the finished result. SortingDirectiveBuilder starts with
 * an empty SortColumn list. Its Ascending, Descending and By methods parse a lambda or a
 * property-path string into columns and add them to that list. By(path) and From create
 * SubObjectSortingDirectiveBuilder instances, which take a column list and a table-or-join
 * description. Each column they add is placed under that table or join, and chaining further down
 * passes the same description on. SortingDirective copies a non-empty set of columns into a
 * read-only collection. It renders them into OrderByColumn terms in order, compares them by
 * position, and can reuse them for an equivalent concept type.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Collections.ObjectModel;

namespace IxlaNo.Data
{
    public class SortingDirectiveBuilder<TConcept> : SortingDirectiveBuilderBase<TConcept>
    {
        /// <summary>
        /// The root builder starts with an empty list, and its column-adding methods pass null as
        /// the table or join, unlike sub-object builders.
        /// </summary>
        public SortingDirectiveBuilder() : base(new List<SortColumn>())
        {
        }

        public SortingDirectiveBuilder<TConcept> Ascending<TColumn>(Expression<Func<TConcept, TColumn>> expression)
        {
            return By(expression, OrderByType.Ascending);
        }

        public SortingDirectiveBuilder<TConcept> Descending<TColumn>(Expression<Func<TConcept, TColumn>> expression)
        {
            return By(expression, OrderByType.Descending);
        }

        public SortingDirectiveBuilder<TConcept> By(string expressionString, OrderByType direction, SortColumnFunction function = SortColumnFunction.None)
        {
            // The string is parsed as a path on TConcept itself.
            var parsedSortingExpression = ParsedExpression.Parse(typeof(TConcept), expressionString);
            AddExpressionColumns(parsedSortingExpression, direction, function, null);
            return this;
        }

        public SortingDirectiveBuilder<TConcept> By<TColumn>(Expression<Func<TConcept, TColumn>> expression, OrderByType direction, SortColumnFunction function = SortColumnFunction.None)
        {
            var parsedSortingExpression = ParsedExpression.Parse(expression);
            AddExpressionColumns(parsedSortingExpression, direction, function, null);
            return this;
        }

        /// <summary>
        /// The two overloads cover a path to a single object and a path to a collection of objects.
        /// Both return a builder that sorts by members of TSubConcept.
        /// </summary>
        public SubObjectSortingDirectiveBuilder<TConcept, TSubConcept> By<TSubConcept>(Expression<Func<TConcept, TSubConcept>> path)
        {
            return GetSubObjectDirectiveBuilder(path);
        }

        public SubObjectSortingDirectiveBuilder<TConcept, TSubConcept> By<TSubConcept>(Expression<Func<TConcept, IEnumerable<TSubConcept>>> path)
        {
            return GetSubObjectDirectiveBuilder(path);
        }

        /// <summary>
        /// From runs the opposite way. The lambda goes from TSubConcept back to TConcept, such as a
        /// collection on TSubConcept that contains TConcept.
        /// </summary>
        public SubObjectSortingDirectiveBuilder<TConcept, TSubConcept> From<TSubConcept>(Expression<Func<TSubConcept, TConcept>> fromPath)
        {
            return GetFromSubObjectDirectiveBuilder<TSubConcept>(fromPath, null);
        }

        public SubObjectSortingDirectiveBuilder<TConcept, TSubConcept> From<TSubConcept>(Expression<Func<TSubConcept, IEnumerable<TConcept>>> fromPath)
        {
            return GetFromSubObjectDirectiveBuilder<TSubConcept>(fromPath, null);
        }

        public SubObjectSortingDirectiveBuilder<TConcept, TSubConcept> GetSubObjectDirectiveBuilder<TSubConcept>(Expression<Func<TConcept, TSubConcept>> path)
        {
            return base.GetSubObjectDirectiveBuilder<TSubConcept>(path, null);
        }

        public SubObjectSortingDirectiveBuilder<TConcept, TSubConcept> GetSubObjectDirectiveBuilder<TSubConcept>(Expression<Func<TConcept, IEnumerable<TSubConcept>>> path)
        {
            return base.GetSubObjectDirectiveBuilder<TSubConcept>(path, null);
        }
    }

    public class SubObjectSortingDirectiveBuilder<TConcept, TSubConcept> : SortingDirectiveBuilderBase<TConcept>
    {
        private readonly ITableOrJoinDescription _baseTableOrJoin;

        internal SubObjectSortingDirectiveBuilder(List<SortColumn> parentColumnlist, ITableOrJoinDescription baseTableOrJoin) : base(parentColumnlist)
        {
            // A null table or join is rejected here, so every column this builder adds has one to
            // be placed under.
            if (baseTableOrJoin == null)
            {
                throw new ArgumentNullException("baseTableOrJoin");
            }
            _baseTableOrJoin = baseTableOrJoin;
        }

        public SubObjectSortingDirectiveBuilder<TConcept, TSubConcept> Ascending<TColumn>(Expression<Func<TSubConcept, TColumn>> expression)
        {
            return By(expression, OrderByType.Ascending);
        }

        public SubObjectSortingDirectiveBuilder<TConcept, TSubConcept> Descending<TColumn>(Expression<Func<TSubConcept, TColumn>> expression)
        {
            return By(expression, OrderByType.Descending);
        }

        public SubObjectSortingDirectiveBuilder<TConcept, TSubConcept> By(string expressionString, OrderByType direction, SortColumnFunction function = SortColumnFunction.None)
        {
            // The string is parsed against TSubConcept, and its columns are placed
            // under this builder's table or join.
            var parsedSortingExpression = ParsedExpression.Parse(typeof(TSubConcept), expressionString);
            AddExpressionColumns(parsedSortingExpression, direction, function, _baseTableOrJoin);
            return this;
        }

        public SubObjectSortingDirectiveBuilder<TConcept, TSubConcept> By<TColumn>(Expression<Func<TSubConcept, TColumn>> expression, OrderByType direction, SortColumnFunction function = SortColumnFunction.None)
        {
            var parsedSortingExpression = ParsedExpression.Parse(expression);
            AddExpressionColumns(parsedSortingExpression, direction, function, _baseTableOrJoin);
            return this;
        }

        public SubObjectSortingDirectiveBuilder<TConcept, TNewSubConcept> By<TNewSubConcept>(Expression<Func<TSubConcept, TNewSubConcept>> path)
        {
            return GetSubObjectDirectiveBuilder(path);
        }

        public SubObjectSortingDirectiveBuilder<TConcept, TNewSubConcept> By<TNewSubConcept>(Expression<Func<TSubConcept, IEnumerable<TNewSubConcept>>> path)
        {
            return GetSubObjectDirectiveBuilder(path);
        }

        /// <summary>
        /// Nesting deeper passes this builder's table or join as the starting point, so a chain of
        /// paths builds on the current one and does not restart at the root.
        /// </summary>
        public SubObjectSortingDirectiveBuilder<TConcept, TNewSubConcept> GetSubObjectDirectiveBuilder<TNewSubConcept>(Expression<Func<TSubConcept, TNewSubConcept>> path)
        {
            return GetSubObjectDirectiveBuilder<TNewSubConcept>(path, _baseTableOrJoin);
        }

        public SubObjectSortingDirectiveBuilder<TConcept, TNewSubConcept> GetSubObjectDirectiveBuilder<TNewSubConcept>(Expression<Func<TSubConcept, IEnumerable<TNewSubConcept>>> path)
        {
            return GetSubObjectDirectiveBuilder<TNewSubConcept>(path, _baseTableOrJoin);
        }
    }

    [DataContract]
    public class SortingDirective<TConcept> : IEquatable<SortingDirective<TConcept>>
    {
        internal SortingDirective(IEnumerable<SortColumn> sortColumns)
        {
            // An empty sequence is rejected just like null, with ArgumentNullException. The
            // columns are copied into a new list, so later changes to the builder's list do not
            // alter this directive.
            if (sortColumns == null || !sortColumns.Any())
            {
                throw new ArgumentNullException("sortColumns");
            }
            SortColumns = new List<SortColumn>(sortColumns).AsReadOnly();
        }

        [DataMember]
        public ReadOnlyCollection<SortColumn> SortColumns { get; private set; }

        public override string ToString()
        {
            // Joins the columns in sort order, for example "a, b".
            return String.Join(", ", SortColumns.Select(sortColumn => sortColumn.ToString()));
        }

        public OrderByColumn[] Render(IColumnRenderer renderer)
        {
            // One OrderByColumn is produced per SortColumn, in the same order, so sort priority is
            // kept.
            return SortColumns.Select(sortColumn => sortColumn.Render(renderer)).ToArray();
        }

        public SortingDirective<TEquivalentConcept> Cast<TEquivalentConcept>() where TEquivalentConcept : IEquivalentTo<TConcept>
        {
            // Passes the same columns to a directive for a type constrained to
            // IEquivalentTo<TConcept>. The copy is made by the constructor.
            return new SortingDirective<TEquivalentConcept>(SortColumns);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SortingDirective<TConcept>);
        }

        public bool Equals(SortingDirective<TConcept> other)
        {
            if (other == null)
            {
                return false;
            }
            if (SortColumns.Count == other.SortColumns.Count)
            {
                // The comparison depends on position, so [a, b] and [b, a] are not equal even
                // though they hold the same columns.
                return SortColumns.Zip(other.SortColumns, (a, b) => a.Equals(b)).All(equal => equal);
            }
            return false;
        }

        public override int GetHashCode()
        {
            // XOR ignores order, so equal directives always get equal hashes. Reordered directives
            // also collide, and Equals then tells them apart.
            return SortColumns.Aggregate(0, (hash, SortColumn) => hash ^ SortColumn.GetHashCode());
        }
    }
}
