/*
 * Holds the HAVING pieces and the per-table hint lists that the builder turns into text. Each
 * Having renders itself through Format. GeneralHaving wraps a column in an aggregate and compares
 * it with a value that is written into the text as given, while StringHaving returns its clause
 * unchanged. TableIndexHints gathers distinct hints for one table name and renders them as a
 * single WITH( ... ) table hint.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxlaNo.Data
{
    public partial class SqlBuilder
    {
        #region HAVING/GROUPBY

        /// <summary>
        /// Internal class for Having statement.
        /// </summary>
        private abstract class Having
        {
            public abstract string Format();
        }

        private class GeneralHaving : Having
        {
            public GeneralHaving(SqlFunction function, string parameterTable, string parameterColumn, SqlComparisonOperator sqlComparisonOperator, object comparisonValue)
            {
                string tableCol;
                // With no table the bare column is used, so the function part reads SUM(Total)
                // instead of SUM(o.Total).
                if (string.IsNullOrEmpty(parameterTable))
                {
                    tableCol = parameterColumn;
                }
                else
                {
                    tableCol = string.Format("{0}.{1}", parameterTable, parameterColumn);
                }

                FunctionString = string.Format("{0}({1})", GetFunctionString(function), tableCol);
                SqlComparisonOperator = sqlComparisonOperator;
                ComparisonValue = comparisonValue;
            }

            public override string Format()
            {
                // Example: Sum over o.Total with GreaterThan and value "@Param3_" formats as
                // "SUM(o.Total) > @Param3_". ComparisonValue goes in through its ToString text,
                // not as a parameter of its own.
                return string.Format("{0} {1} {2}", FunctionString, GetComparisonString(SqlComparisonOperator), ComparisonValue);
            }

            private string FunctionString { get; set; }
            private SqlComparisonOperator SqlComparisonOperator { get; set; }
            private object ComparisonValue { get; set; }
        }

        /// <summary>
        /// Internal Having that allows strings to be used without parsing.
        /// </summary>
        private class StringHaving : Having
        {
            private readonly string _clause;

            public StringHaving(string clause)
            {
                _clause = clause;
            }

            public override string Format()
            {
                return _clause;
            }
        }

        #endregion

        #region Other Classes

        private class TableIndexHints
        {
            private readonly List<string> _hints = new List<string>();

            public TableIndexHints(string tableName)
            {
                TableName = tableName;
            }

            public void AddIndexHint(string indexName)
            {
                var hint = "index( " + indexName + " )";

                // Duplicates are compared after wrapping and ignoring case, so "IX_A" and "ix_a"
                // add one hint.
                if (_hints.Any(i => i.Equals(hint, StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }

                _hints.Add(hint);
            }

            public void AddHint(string hint)
            {
                // A hint is skipped when any stored entry contains it as a case-sensitive
                // substring, and that includes the index( ... ) entries.
                if (_hints.Any(i => i.Contains(hint)))
                {
                    return;
                }

                _hints.Add(hint);
            }

            public string Format()
            {
                // An empty list throws instead of rendering an empty "WITH(  )".
                if (_hints.Count == 0)
                {
                    throw new InvalidOperationException();
                }

                return string.Format("WITH( {0} )", string.Join(", ", _hints));
            }

            public string TableName { get;set; }
        }

        #endregion
    }
}
