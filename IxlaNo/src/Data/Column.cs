/*
 * Builds SQL column fragments as strings. TableColumn writes a table alias and a bracketed column
 * name, with an optional quoted alias after "as". ComputedTableColumn wraps that same text in a
 * caller-supplied format string. OrderByColumn pairs a TableColumn with a direction and writes an
 * ORDER BY term. OrderedMinMaxColumn uses the direction to choose whether the wrapped column is
 * min or max. AllTableColumns writes a table's star selection.
 */
using System;

namespace IxlaNo.Data
{
    public abstract class Column
    {
        public abstract String FormatColumn();
    }

    public class OrderedMinMaxColumn : OrderByColumn
    {
        /// <summary>
        /// The direction picks the aggregate. For example, ("t", "Date", Descending) wraps the
        /// column as max({0}) and renders "max(t.[Date]) DESC", because no column alias is set.
        /// </summary>
        public OrderedMinMaxColumn(String tableName, String columnName, OrderByType type)
            : base(new ComputedTableColumn(tableName, columnName, ((type == OrderByType.Ascending) ? "min" : "max") + "({0})"), type) { }
    }

    public class OrderByColumn : Column
    {
        public OrderByColumn(String tableNameAlias, String columnName, OrderByType type) : this(tableNameAlias, columnName, null, type) { }
        public OrderByColumn(String tableNameAlias, String columnName, String columnAlias, OrderByType type) : this(new TableColumn(tableNameAlias, columnName, columnAlias), type) { }

        public OrderByColumn(TableColumn column, OrderByType type)
        {
            // A null column is rejected here, so FormatColumn can read TableColumn without a null
            // check.
            if (column == null)
            {
                throw new ArgumentNullException("column");
            }
            TableColumn = column;
            Type = type;
        }

        public TableColumn TableColumn { get; private set; }
        public OrderByType Type { get; private set; }

        public override String FormatColumn()
        {
            String direction = (Type == OrderByType.Ascending ? "ASC" : "DESC");
            // When the column has a non-null alias, the term orders by the alias alone and not by
            // the full expression. For example, alias "Total" gives "Total ASC", while no alias on
            // ("t", "Name") gives "t.[Name] ASC".
            String columnNameClause = TableColumn.ColumnAlias ?? TableColumn.FormatColumn();
            return String.Format("{0} {1}", columnNameClause, direction);
        }
    }

    internal class AllTableColumns : Column
    {
        public AllTableColumns(String tableNameAlias)
        {
            TableNameAlias = tableNameAlias;
        }

        public String TableNameAlias { get; private set; }

        public override String FormatColumn()
        {
            return String.Format("{0}.*", TableNameAlias);
        }
    }

    public class TableColumn : Column
    {
        public TableColumn(String tableNameAlias, String columnName)
        {
            TableNameAlias = tableNameAlias;
            ColumnName = columnName;
        }

        public TableColumn(String tableNameAlias, String columnName, String columnAlias)
            : this(tableNameAlias, columnName)
        {
            ColumnAlias = columnAlias;
        }

        public String TableNameAlias { get; set; }

        public String ColumnName { get; set; }

        public String ColumnAlias { get; set; }

        public override String FormatColumn()
        {
            // For example, ("t", "Name", "N") renders "t.[Name] as 'N'", and an empty or null
            // alias leaves "t.[Name]".
            String clause = String.Format("{0}.[{1}]", TableNameAlias, ColumnName);

            if (!String.IsNullOrEmpty(ColumnAlias))
            {
                clause = String.Format("{0} as '{1}'", clause, ColumnAlias);
            }

            return clause;
        }
    }

    public class ComputedTableColumn : TableColumn
    {
        public ComputedTableColumn(String tableNameAlias, String columnName, String formatString) : base(tableNameAlias, columnName)
        {
            FormatString = formatString;
        }

        public ComputedTableColumn(String tableNameAlias, String columnName, String formatString, String columnAlias) : base(tableNameAlias, columnName, columnAlias)
        {
            FormatString = formatString;
        }

        public String FormatString { get; set; }

        public override String FormatColumn()
        {
            String clause = String.Format("{0}.[{1}]", TableNameAlias, ColumnName);
            // FormatString needs a {0} placeholder, which receives the bracketed column. The alias
            // is appended after wrapping, so "min({0})" with alias "M" gives "min(t.[Date]) as
            // 'M'".
            clause = String.Format(FormatString, clause);
            
            if (!String.IsNullOrEmpty(ColumnAlias))
            {
                clause = String.Format("{0} as '{1}'", clause, ColumnAlias);
            }

            return clause;
        }
    }
}
