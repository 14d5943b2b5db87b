/*
 * Turns where conditions into the text of a WHERE clause. Each Where subclass renders one
 * predicate through FormatWhere. WhereComposer appends those predicates in call order to one
 * StringBuilder, putting AND or OR between siblings and parentheses or NOT( around groups, driven
 * by a stack of open group types. StartGroup, AddWhere and EndGroup must be called in the order
 * the clause should read, and GetWhereString closes any groups still open. No parameter values are
 * held here: callers add them to their own command and pass in parameter names or literal text,
 * which the predicates write into the SQL as given.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using IxlaNo.Reflection;
using System.Linq;

namespace IxlaNo.Data
{
    public partial class SqlBuilder
    {
        #region Query Composers

        /// <summary>
        /// Composes the where statement.
        /// </summary>
        /// <remarks>
        /// This class composes the where statements putting
        /// in the appropriate where connectors for you (AND/OR)
        /// </remarks>
        private class WhereComposer
        {
            /// <summary>
            /// Forces there to be at least one base level.
            /// </summary>
            private readonly Stack<WhereGroupType> _groupTypeStack = new Stack<WhereGroupType>(new[] { WhereGroupType.AND });
            /// <summary>
            /// Stays empty until the first StartGroup or AddWhere, so a composer with no conditions
            /// yields an empty string rather than a bare WHERE.
            /// </summary>
            private readonly StringBuilder _whereStringBuilder = new StringBuilder();
            /// <summary>
            /// True while the current group has no item yet; AddSeparator checks it so that the
            /// first item of a group, or of the whole clause, gets no AND/OR in front of it.
            /// </summary>
            private bool _newGroup = true;

            /// <summary>
            /// Gets the where string.
            /// </summary>
            /// <returns></returns>
            public string GetWhereString()
            {
                // Closes every group left open but never pops the base AND level. A second call
                // therefore finds nothing to close and returns the same text.
                while (_groupTypeStack.Count > 1)
                {
                    EndGroup();
                }

                return _whereStringBuilder.ToString();
            }

            /// <summary>
            /// Starts a new group in where statements.
            /// </summary>
            /// <param name="groupType">The type of group to create.</param>
            public void StartGroup(WhereGroupType groupType)
            {
                EnsureBuilderInitialized();
                AddSeparator();
                // Example: AddWhere(a), AddWhere(b), StartGroup(OR), AddWhere(c), AddWhere(d) and
                // then GetWhereString give, apart from spacing, "WHERE a AND b AND ( c OR d )".
                // The separator in front of the group comes from the enclosing level, which is why
                // it is added before the push.
                _groupTypeStack.Push(groupType);
                _whereStringBuilder.AppendFormat(" {0} ", GetGroupStart(_groupTypeStack.Peek()));
                // Reset so the group's first item is not preceded by the group's own separator.
                _newGroup = true;
            }

            /// <summary>
            /// Adds a where statement.
            /// </summary>
            /// <param name="where">The where statement.</param>
            public void AddWhere(Where @where)
            {
                EnsureBuilderInitialized();
                AddSeparator();
                _whereStringBuilder.AppendFormat(" {0} ", @where.FormatWhere());
                // Every later item at this level now gets a separator.
                _newGroup = false;
            }

            /// <summary>
            /// Ends the group.
            /// </summary>
            public void EndGroup()
            {
                // The base AND level is created with the stack and is never removed; popping it
                // would leave AddSeparator with nothing to Peek.
                if (_groupTypeStack.Count == 1)
                {
                    throw new Exception("EndGroup called too many times");
                }

                EnsureBuilderInitialized();
                // An empty group gets 1 = 1 so that the parentheses hold an expression, giving "(
                // 1 = 1 )" or, for NAND and NOR, "NOT( 1 = 1 )".
                if (_newGroup)
                {
                    _whereStringBuilder.Append(" 1 = 1 ");
                }
                _whereStringBuilder.AppendFormat(" {0} ", GetGroupEnd());
                _groupTypeStack.Pop();
                // The closed group is an item of the enclosing group, so what follows it gets a
                // separator.
                _newGroup = false;
            }

            private void EnsureBuilderInitialized()
            {
                // The WHERE keyword is written once, by whichever call adds text first.
                if (_whereStringBuilder.Length == 0)
                {
                    _whereStringBuilder.Append(" WHERE ");
                }
            }

            private void AddSeparator()
            {
                if (!_newGroup)
                {
                    _whereStringBuilder.AppendFormat(" {0} ", GetSeparator(_groupTypeStack.Peek()));
                }
            }

            /// <summary>
            /// Gets the where statement separator.
            /// </summary>
            /// <param name="groupType">Type of group.</param>
            /// <returns></returns>
            private string GetSeparator(WhereGroupType groupType)
            {
                // NAND and NOR join their items with AND and OR. The negation comes only from the
                // NOT( that GetGroupStart writes, so a NOR group of a and b renders as NOT( a OR b
                // ).
                switch (groupType)
                {
                    case WhereGroupType.AND:
                    case WhereGroupType.NAND:
                        return "AND";
                    case WhereGroupType.OR:
                    case WhereGroupType.NOR:
                        return "OR";
                    default:
                        throw new InvalidOperationException("Unrecognized WhereGroupType");
                }
            }

            /// <summary>
            /// Figures out the group start operator.
            /// </summary>
            /// <param name="groupType">The group type.</param>
            /// <returns></returns>
            private string GetGroupStart(WhereGroupType groupType)
            {
                switch (groupType)
                {
                    case WhereGroupType.AND:
                    case WhereGroupType.OR:
                        return "(";
                    case WhereGroupType.NAND:
                    case WhereGroupType.NOR:
                        return "NOT(";
                    default:
                        throw new InvalidOperationException("Unrecognized WhereGroupType");
                }
            }

            /// <summary>
            /// Gets the type of the group end.
            /// </summary>
            /// <returns></returns>
            private static string GetGroupEnd()
            {
                return ")";
            }
        }

        #endregion

        #region Wheres

        /// <summary>
        /// Base for one predicate. FormatWhere returns the bare predicate; WhereComposer adds the
        /// spacing and connectors.
        /// </summary>
        private abstract class Where
        {
            public abstract string FormatWhere();
        }

        private class ComparisonWhere : Where
        {
            private readonly Column _column;
            private readonly string _comparisonParameter;
            private readonly SqlComparisonOperator _sqlComparisonOperator;
            private readonly string _columnFunction;
            private readonly string _columnFunctionExtraParameters;
            private SqlDbType? _columnConversionType;

            /// <summary>
            /// The extra function parameters are joined once here into "a, b". Null or an empty
            /// list gives an empty string, which FormatWhere treats as having no extra parameters.
            /// </summary>
            public ComparisonWhere(Column column, string comparisonParameter, SqlComparisonOperator sqlComparisonOperator, string columnFunction, IEnumerable<string> columnFunctionExtraParameters, SqlDbType? columnConversionType = null)
            {
                _column = column;
                _comparisonParameter = comparisonParameter;
                _sqlComparisonOperator = sqlComparisonOperator;
                _columnFunction = columnFunction;
                _columnFunctionExtraParameters = string.Join(", ", columnFunctionExtraParameters ?? Array.Empty<string>());
                _columnConversionType = columnConversionType;
            }

            /// <summary>
            /// Compares a column with another table's column. The right side is the text
            /// "alias.column" with no parameter, for example "o.CustomerId = c.Id".
            /// </summary>
            public ComparisonWhere(Column columnOne, string tableTwoAlias, string columnTwoName, SqlComparisonOperator sqlComparisonOperator)
                :
                    this(columnOne, string.Format("{0}.{1}", tableTwoAlias, columnTwoName), sqlComparisonOperator, null, null)
            {
            }

            public override string FormatWhere()
            {
                string column = _column.FormatColumn();
                // The conversion is applied first and the function then wraps its result. Example:
                // column t.Name, NVarChar, function LEFT, extras "@Param2_" and parameter
                // "@Param1_" give "LEFT(convert(nvarchar(max), t.Name), @Param2_) = @Param1_".
                if (_columnConversionType.HasValue)
                {
                    column = string.Format("convert({0}(max), {1})", _columnConversionType.ToString().ToLower(), column);
                }

                if (_columnFunction != null)
                {
                    if (string.IsNullOrEmpty(_columnFunctionExtraParameters))
                    {
                        column = string.Format("{0}({1})", _columnFunction, column);
                    }
                    else
                    {
                        column = string.Format("{0}({1}, {2})", _columnFunction, column, _columnFunctionExtraParameters);
                    }
                }

                return string.Format("{0} {1} {2}", column, GetComparisonString(_sqlComparisonOperator), _comparisonParameter);
            }
        }

        private class XmlExistWhere : Where
        {
            private readonly Column _column;
            private readonly string _format;
            private readonly List<string> _parameters;

            public XmlExistWhere(Column column, string format, IEnumerable<string> parameters)
            {
                _column = column;
                _format = format;
                // The names are copied into a new list, and null is treated as no parameters.
                _parameters = new List<string>(parameters ?? Array.Empty<string>());
            }

            public override string FormatWhere()
            {
                string column = _column.FormatColumn();
                // Each name becomes sql:variable("@name") so that the XQuery reads the SQL
                // parameter. The results are gathered into an object[] that serves as the format
                // arguments for {0}, {1} and so on.
                object[] parameters = _parameters.Select(p => string.Format(@"sql:variable(""@{0}"")", p)).OfType<object>().ToArray();
                // Single quotes become double quotes because the whole expression is placed inside
                // the '...' literal of exist(). Example: format "/r[@id={0}]" with name "Param4_"
                // and column t.Doc gives "t.Doc.exist('/r[@id=sql:variable("@Param4_")]') = 1".
                string format = string.Format(_format, parameters).Replace("'", "\"");

                return string.Format("{0}.exist('{1}') = 1", column, format);
            }
        }

        private class NullCheckWhere : Where
        {
            private readonly string _tableAlias;
            private readonly string _columnName;
            private readonly bool _checkIsNotNull;

            public NullCheckWhere(string tableAlias, string columnName, bool checkIsNotNull)
            {
                _tableAlias = tableAlias;
                _columnName = columnName;
                _checkIsNotNull = checkIsNotNull;
            }

            public override string FormatWhere()
            {
                // checkIsNotNull true gives "a.col IS NOT NULL" and false gives "a.col IS NULL".
                // With no alias the column name stands alone.
                var notString = _checkIsNotNull ? "NOT " : string.Empty;
                if (string.IsNullOrEmpty(_tableAlias))
                {
                    return string.Format("{0} IS {1}NULL", _columnName, notString);
                }
                return string.Format("{0}.{1} IS {2}NULL", _tableAlias, _columnName, notString);
            }
        }

        private class InWhereSubquery : Where
        {
            private readonly string _subQuery;
            private readonly string _tableAlias;
            private readonly string _columnName;
            private readonly bool _isNotQuery;

            public InWhereSubquery(string tableAlias, string columnName, string subQuery, bool isNotQuery)
            {
                _subQuery = subQuery;
                _tableAlias = tableAlias;
                _columnName = columnName;
                _isNotQuery = isNotQuery;
            }

            public override string FormatWhere()
            {
                // The subquery text is inserted as given, for example "o.Id NOT IN ( select id
                // from #Param5_ )".
                var notString = _isNotQuery ? "NOT " : string.Empty;
                if (string.IsNullOrEmpty(_tableAlias))
                {
                    return string.Format("{0} {1}IN ( {2} )", _columnName, notString, _subQuery);
                }

                return string.Format("{0}.{1} {2}IN ( {3} )", _tableAlias, _columnName, notString, _subQuery);
            }
        }

        private class InWhere : Where
        {
            private readonly string _tableAlias;
            private readonly string _columnName;
            private readonly bool _isNotQuery;

            public InWhere(string tableAlias, string columnName, bool isNotQuery)
            {
                _tableAlias = tableAlias;
                _columnName = columnName;
                _isNotQuery = isNotQuery;
                // Starts empty. The caller fills it after construction with parameter names such
                // as "@Param1_" or with literal values, and FormatWhere reads it only when the
                // query text is built.
                ParameterList = new List<string>();
            }

            public List<string> ParameterList { get; private set; }

            public override string FormatWhere()
            {
                var parameterList = string.Join(", ", ParameterList.ToArray());

                // Example: two names with alias o give "o.Status IN ( @Param1_, @Param2_ )". An
                // empty list gives a constant in place of an empty IN list: IN becomes "0 = 1",
                // which matches no row, and NOT IN becomes "0 = 0", which matches every row.
                if (ParameterList.Count > 0)
                {
                    var notString = _isNotQuery ? "NOT " : string.Empty;
                    if (string.IsNullOrEmpty(_tableAlias))
                    {
                        return string.Format("{0} {1}IN ( {2} )", _columnName, notString, parameterList);
                    }
                    return string.Format("{0}.{1} {2}IN ( {3} )", _tableAlias, _columnName, notString, parameterList);
                }
                if (!_isNotQuery)
                {
                    return "0 = 1";
                }
                return "0 = 0";
            }
        }

        private class ExistsWhere : Where
        {
            private readonly string _tableAlias;
            private readonly string _columnName;
            private readonly string _compareColumnName;
            private readonly string _compareTableName;
            private readonly bool _isNegative;
            private readonly bool _useSchemaName;

            public ExistsWhere(string tableAlias, string columnName, string compareTableName, string compareColumnName, bool isNegative, bool useSchemaName)
            {
                _tableAlias = tableAlias;
                _columnName = columnName;
                _compareTableName = compareTableName;
                _compareColumnName = compareColumnName;
                _isNegative = isNegative;
                _useSchemaName = useSchemaName;
            }

            public override string FormatWhere()
            {
                string tableString = GetTableString(_compareTableName, _useSchemaName);
                // The inner select lists the compare column of the compare table, and
                // GetTableString qualifies the FROM name. Example with schema names on:
                // "o.CustomerId IN ( SELECT Customer.[Id] FROM dbo.Customer )".
                string innerSelect = string.Format("SELECT {0}.[{1}] FROM {2}", _compareTableName, _compareColumnName, tableString);

                if (_isNegative)
                {
                    // The negative form also keeps rows whose column is NULL. NOT IN alone would
                    // drop them, since a NULL left side never satisfies NOT IN.
                    return string.Format("( {0}.{1} IS NULL OR {2}.{3} NOT IN ( {4} ) )", _tableAlias, _columnName, _tableAlias, _columnName, innerSelect);
                }
                return string.Format("{0}.{1} IN ( {2} )", _tableAlias, _columnName, innerSelect);
            }
        }

        private class DateDiffWhere : Where
        {
            private readonly string _startColumnTableAlias;
            private readonly string _startColumnName;
            private readonly string _endColumnTableAlias;
            private readonly string _endColumnName;
            private readonly string _datePart;
            private readonly int _units;
            private readonly SqlComparisonOperator _comparison;

            public DateDiffWhere(string startColumnTableAlias, string startColumnName, string endColumnTableAlias, string endColumnName, string datePart, int units, SqlComparisonOperator comparison)
            {
                _startColumnTableAlias = startColumnTableAlias;
                _startColumnName = startColumnName;
                _endColumnTableAlias = endColumnTableAlias;
                _endColumnName = endColumnName;
                _datePart = datePart;
                _units = units;
                _comparison = comparison;
            }

            public override string FormatWhere()
            {
                // Units is written as an integer literal, not as a parameter. Example: day,
                // t.Start, t.End, GreaterThanOrEqualTo and 30 give "DATEDIFF(day,t.Start,t.End) >=
                // 30".
                return string.Format("DATEDIFF({0},{1}.{2},{3}.{4}) {5} {6}", _datePart, _startColumnTableAlias, _startColumnName, _endColumnTableAlias, _endColumnName, GetComparisonString(_comparison), _units);
            }
        }
        #endregion
    }
}
