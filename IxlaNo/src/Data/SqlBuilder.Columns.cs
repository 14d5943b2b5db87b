using System;
using System.Collections.Generic;
using System.Linq;

namespace IxlaNo.Data
{
    public partial class SqlBuilder
    {
        /// <summary>
        /// Renders "function over (partition by ... order by ...) as alias". Example with
        /// partitions only: "row_number() over (partition by p.Id ) as rn".
        /// </summary>
        public abstract class WindowFunction : Column
        {
            private readonly IReadOnlyList<TableColumn> _partitionByColumns;
            private readonly IReadOnlyList<OrderByColumn> _orderByColumns;
            private readonly string _columnAlias;

            protected WindowFunction(IReadOnlyList<TableColumn> partitionByColumns, IReadOnlyList<OrderByColumn> orderByColumns, string columnAlias)
            {
                _partitionByColumns = partitionByColumns;
                _orderByColumns = orderByColumns;
                _columnAlias = columnAlias;
            }

            public override string FormatColumn()
            {
                string partitions = string.Empty;
                // Either clause may be empty; with neither, the text is "over ( )".
                if (_partitionByColumns != null && _partitionByColumns.Any())
                {
                    partitions = string.Format("partition by {0}", JoinColumns(_partitionByColumns));
                }

                string orders = string.Empty;
                if (_orderByColumns != null && _orderByColumns.Any())
                {
                    orders = string.Format("order by {0}", JoinColumns(_orderByColumns));
                }

                var function = GetFunction();

                return string.Format("{0} over ({1} {2}) as {3}", function, partitions, orders, _columnAlias);
            }

            protected abstract string GetFunction();

            /// <summary>
            /// Accepts lists of TableColumn or OrderByColumn through IReadOnlyList covariance.
            /// </summary>
            public string JoinColumns(IReadOnlyList<Column> columns)
            {
                if (columns == null || !columns.Any())
                {
                    return string.Empty;
                }

                return String.Join(", ", columns.Select(s => s.FormatColumn()));
            }
        }

        public class CountColumn : Column
        {
            /// <summary>
            /// Returns the count of the rows selected, gives the result the specified column alias.
            /// </summary>
            /// <param name="columnAlias">The column alias representing the count result.</param>
            public CountColumn(string columnAlias)
            {
                // count(*) counts every row, while counting a column skips nulls.
                ColumnToCount = "*";
                ColumnAlias = columnAlias;
            }

            /// <summary>
            /// Returns the count of the column selected, gives the result the specified column alias.
            /// </summary>
            /// <param name="columnToCount">The column to perform count on.</param>
            /// <param name="columnAlias">The column alias representing the count result.</param>
            public CountColumn(TableColumn columnToCount, string columnAlias)
            {
                ColumnToCount = columnToCount.FormatColumn();
                ColumnAlias = columnAlias;
            }

            public string TableAlias { get; set; }

            /// <summary>Constructs the string representing the column given the table name and column.</summary>
            /// <returns>
            ///     <c>string</c> representing a columnFormat of 'COUNT({0}) as {1}'.
            ///     <remarks>
            ///         <para>
            ///             {0} would be replaced by the ColumnToCount (see constructor overloads) and is allowed to be
            ///             set to '*'
            ///         </para>
            ///         <para>
            ///             {1} would be replaced by the ColumnAlias.
            ///         </para>
            ///     </remarks>
            /// </returns>
            public override string FormatColumn()
            {
                return String.Format("count({0}) as {1}", ColumnToCount, ColumnAlias);
            }

            public object ColumnToCount { get; set; }
            public object ColumnAlias { get; set; }
        }

        public class CountWindowColumn : WindowFunction
        {
            private readonly TableColumn _countColumn;
            private readonly bool _distinct;

            public CountWindowColumn(TableColumn[] partitionByColumns, OrderByColumn[] orderByColumns, string columnAlias, TableColumn countColumn = null, bool distinct = false) : base(partitionByColumns, orderByColumns, columnAlias)
            {
                _countColumn = countColumn;
                _distinct = distinct;
            }

            protected override string GetFunction()
            {
                // Without a column, the window counts every row in the partition.
                var countColumnString = _countColumn != null ? _countColumn.FormatColumn() : "*";
                var selectDistinct = _distinct ? "DISTINCT " : string.Empty;
                
                return $"count({selectDistinct}{countColumnString})";
            }
        }

        /// <summary>
        /// This class represents RowNumbercolumn OVER ([PARTITION BY partition_expression, ... ] ORDER BY sort_expression [ ASC | DESC ] [ ,... n ]) alias
        /// </summary>
        public class RowNumberColumn : WindowFunction
        {

            public RowNumberColumn(IReadOnlyList<TableColumn> partitionByColumns, IReadOnlyList<OrderByColumn> orderByColumns, string columnAlias) : base(partitionByColumns, orderByColumns, columnAlias)
            {
            }

            protected override string GetFunction()
            {
                return "row_number()";
            }
        }

        /// <summary>
        /// The column name is required; an empty table alias leaves the column unqualified.
        /// </summary>
        private class SimpleTableColumn : Column
        {
            private readonly string _tableAlias;
            private readonly string _columnName;

            public SimpleTableColumn(string tableAlias, string columnName)
            {
                if (string.IsNullOrEmpty(columnName))
                {
                    throw new ArgumentNullException(nameof(columnName));
                }

                _tableAlias = tableAlias;
                _columnName = columnName;
            }

            public override string FormatColumn()
            {
                if (!string.IsNullOrEmpty(_tableAlias))
                {
                    return string.Format("{0}.{1}", _tableAlias, _columnName);
                }

                return _columnName;
            }
        }
    }
}
