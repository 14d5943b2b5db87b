/*
 * Collects ordered sort columns for a concept into one list, which this builder hands on to any
 * sub-object builders it creates. Columns come from parsed expressions and can be rebased onto a
 * table or join path. GetDirective wraps the accumulated list in a SortingDirective.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace IxlaNo.Data
{
    public abstract class SortingDirectiveBuilderBase<TConcept> : ISortingDirectiveBuilder<TConcept>
    {
        /// <summary>
        /// The order of the entries is the sort priority; this list is passed to sub-object
        /// builders rather than copied here.
        /// </summary>
        private readonly List<SortColumn> _orderByColumns;

        protected SortingDirectiveBuilderBase(List<SortColumn> orderByColumns)
        {
            if (orderByColumns == null)
            {
                throw new ArgumentNullException("orderByColumns");
            }
            _orderByColumns = orderByColumns;
        }

        public SortingDirective<TConcept> GetDirective()
        {
            return new SortingDirective<TConcept>(_orderByColumns);
        }

        public bool IsEmpty()
        {
            return _orderByColumns.Count == 0;
        }

        /// <summary>
        /// Lets a builder be passed wherever a SortingDirective is expected.
        /// </summary>
        public static implicit operator SortingDirective<TConcept>(SortingDirectiveBuilderBase<TConcept> builder)
        {
            return builder.GetDirective();
        }

        protected void AddExpressionColumns(ParsedExpression parsedExpression, OrderByType direction, SortColumnFunction function, ITableOrJoinDescription baseTableOrJoin)
        {
            foreach (var column in parsedExpression.ToColumns())
            {
                // Without a base path the column is used as parsed; otherwise it is placed on the
                // base table or join.
                AddColumn(baseTableOrJoin == null ? column : column.On(baseTableOrJoin), direction, function);
            }
        }

        protected SubObjectSortingDirectiveBuilder<TConcept, TNewSubConcept> GetFromSubObjectDirectiveBuilder<TNewSubConcept>(Expression fromPath, ITableOrJoinDescription baseTableOrJoin)
        {
            // The from-path is reversed after conversion, unlike the path in
            // GetSubObjectDirectiveBuilder below.
            var parsedExpression = ParsedExpression.Parse(fromPath).ToTableOrJoin().Reverse();
            return GetSubObjectDirectiveBuilder<TNewSubConcept>(parsedExpression, baseTableOrJoin);
        }

        protected SubObjectSortingDirectiveBuilder<TConcept, TNewSubConcept> GetSubObjectDirectiveBuilder<TNewSubConcept>(Expression path, ITableOrJoinDescription baseTableOrJoin)
        {
            var parsedExpression = ParsedExpression.Parse(path).ToTableOrJoin();
            return GetSubObjectDirectiveBuilder<TNewSubConcept>(parsedExpression, baseTableOrJoin);
        }

        private SubObjectSortingDirectiveBuilder<TConcept, TNewSubConcept> GetSubObjectDirectiveBuilder<TNewSubConcept>(ITableOrJoinDescription tableOrJoin, ITableOrJoinDescription baseTableOrJoin)
        {
            // The new path is appended to the base path, so nested builders address columns
            // through the full chain.
            var fullTableOrJoin = baseTableOrJoin == null ? tableOrJoin : baseTableOrJoin.Concat(tableOrJoin);
            return new SubObjectSortingDirectiveBuilder<TConcept, TNewSubConcept>(_orderByColumns, fullTableOrJoin);
        }

        private void AddColumn(ColumnDescription column, OrderByType direction, SortColumnFunction function)
        {
            // A column already present with the same function and direction is ignored, so
            // repeating a sort has no effect; the same column and function with the other
            // direction throws.
            var existing = _orderByColumns.FirstOrDefault(orderByColumn => orderByColumn.Column.Equals(column) && orderByColumn.Function == function);
            if (existing == null)
            {
                _orderByColumns.Add(new SortColumn(column, direction, function));
            }
            else if (existing.Direction != direction)
            {
                throw new InvalidOperationException(string.Format("Sort by {0} has already been specified with a different direction", column));
            }
        }
    }
}
