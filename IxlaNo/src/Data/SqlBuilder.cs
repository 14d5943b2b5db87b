using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using IxlaNo.Encryption;
using IxlaNo.Reflection;

namespace IxlaNo.Data
{
    /// <summary>
    /// Aids in building and retrieving a query or a sub query
    /// </summary>
    public partial class SqlBuilder
    {
        private const string ResetIsolationLevelString =
            @"

if @originalisolationlevel = 1
BEGIN
	SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED
END
else if @originalisolationlevel = 2
BEGIN
	SET TRANSACTION ISOLATION LEVEL READ COMMITTED
END
ELSE IF @originalisolationlevel = 3
BEGIN
	SET TRANSACTION ISOLATION LEVEL REPEATABLE READ
END
ELSE IF @originalisolationlevel = 4
BEGIN
	SET TRANSACTION ISOLATION LEVEL SERIALIZABLE
END
ELSE IF @originalisolationlevel = 5
BEGIN
	SET TRANSACTION ISOLATION LEVEL SNAPSHOT
END
";
        private readonly List<Join> _joinList = new List<Join>();
        private readonly WhereComposer _whereComposer = new WhereComposer();
        private readonly List<TableColumn> _groupByList = new List<TableColumn>();
        private readonly List<Having> _havingList = new List<Having>();
        private readonly List<OrderByColumn> _orderByList = new List<OrderByColumn>();
        private List<ITemporaryTable> _temporaryTables = new List<ITemporaryTable>();
        private readonly List<TableIndexHints> _indexHints = new List<TableIndexHints>();
        private List<Column> _returnColumnList = new List<Column>();
        private readonly CommandWrapper _command = new CommandWrapper(string.Empty, CommandType.Text);
        private string _topString = string.Empty;
        private readonly string _parameterPrepend = "@";
        private readonly SqlBuilder _primaryTableQuery;
        private bool _primaryTableParametersMerged;
        private readonly string _primaryTableName;
        /// <summary>
        /// {0} receives the inner query. Rows with rownum from offset + 1 to offset + limit are
        /// returned, e.g. offset 20 and limit 10 give rows 21 to 30. totalrows counts every row
        /// before paging. The leading semicolon ends any statement before the WITH.
        /// </summary>
        private readonly string _pagedQueryFormat = @"; with pagedquery
as (
{0}
)
select *, (select count(*) from pagedquery) as totalrows
from pagedquery
where rownum >= @offset + 1 and rownum < @offset + 1 + @limit
order by rownum";
        /// <summary>
        /// Source of every generated name; it only grows. A builder wrapping another starts from
        /// the wrapped builder's value, so names issued here after construction start above those
        /// issued there before it.
        /// </summary>
        private int _paramCounter;
        private readonly bool _useSchemaName;
        private IsolationLevel _isolationLevel;
        private readonly JoinAliasBuilder _joinAliasBuilder;

        /// <summary>
        /// Initializes a new <see cref="SqlBuilder"/>.
        /// </summary>
        /// <param name="primaryTableName">The primary table name.</param>
        public SqlBuilder(string primaryTableName)
            : this(primaryTableName, true)
        {
        }

        /// <summary>
        /// Initializes a new <see cref="SqlBuilder"/>.
        /// </summary>
        /// <param name="primaryTableName">The primary table name.</param>
        /// <param name="useSchemaName">If <c>true</c> the table names will be wrapped in square brackets.</param>
        public SqlBuilder(string primaryTableName, bool useSchemaName)
            : this(primaryTableName, primaryTableName, useSchemaName, null)
        {
        }

        /// <summary>
        /// Initializes a new <see cref="SqlBuilder"/>.
        /// </summary>
        /// <param name="primaryTableName">The primary table name.</param>
        /// <param name="primaryTableAlias">The primary table alias.</param>
        /// <param name="useSchemaName">If <c>true</c> the table names will be wrapped in square brackets.</param>
        /// <param name="aliasBuilderPrimaryTableName">Seed for <see cref="JoinAliasBuilder"/> to use table name instead of primary table alias in order to maintain historical aliases.</param>
        public SqlBuilder(string primaryTableName, string primaryTableAlias, bool useSchemaName = true, string aliasBuilderPrimaryTableName = null)
        {
            // Empty names are rejected as well as null.
            if (string.IsNullOrEmpty(primaryTableName)) throw new ArgumentNullException(nameof(primaryTableName));
            _primaryTableName = primaryTableName;
            // The alias defaults to the table name, and FROM then omits AS.
            PrimaryTableAlias = string.IsNullOrEmpty(primaryTableAlias) ? primaryTableName : primaryTableAlias;
            // The alias builder is seeded from aliasBuilderPrimaryTableName when given, otherwise
            // from the table name.
            _joinAliasBuilder = new JoinAliasBuilder(aliasBuilderPrimaryTableName ?? primaryTableName);
            _useSchemaName = useSchemaName;
        }

        /// <summary>
        /// Initializes a new <see cref="SqlBuilder"/>.
        /// </summary>
        /// <param name="tableAlias">The alias that will be used in the final query &quot;FROM {TableQuery} AS {TableAlias}&quot;.</param>
        /// <param name="tableQuery">The query to use as a table in the FROM clause.</param>
        /// <param name="useSchemaName">Ignored. Must be specifically true.</param>
        public SqlBuilder(string tableAlias, SqlBuilder tableQuery, bool useSchemaName = true)
        {
            // With no table name, FROM is written as the inner query under this alias.
            _primaryTableName = null;
            PrimaryTableAlias = tableAlias;
            _joinAliasBuilder = new JoinAliasBuilder(tableAlias);

            _primaryTableQuery = tableQuery;
            _temporaryTables.AddRange(tableQuery._temporaryTables);
            // The level is copied only when the inner builder set one, since the inner query is
            // rendered without its own SET statements.
            if (tableQuery.IsolationLevelIsSet)
            {
                IsolationLevel = tableQuery.IsolationLevel;
            }
            _useSchemaName = useSchemaName;

            // Continues from the inner builder's counter because the inner parameters are copied
            // here under their own names.
            _paramCounter = tableQuery._paramCounter;
        }

        /// <summary>
        /// The primary table name alias.
        /// </summary>
        public string PrimaryTableAlias { get; }

        /// <summary>
        /// Set to true to auto-distinct the returned rows.
        /// </summary>
        public bool IsDistinctSelect { get; set; }

        /// <summary>
        /// When set, IN lists of fewer than 2000 integer, short or Guid values are written as literals instead of parameters.
        /// </summary>
        public bool PreferLiteralsOverParameters { get; set; }
        /// <summary>
        /// When set, large IN lists passed as table parameters are first copied into temporary tables.
        /// </summary>
        public bool UseTempTableForParameterTables { get; set; } = true;
        /// <summary>
        /// When set, a clustered index is created on the temporary tables holding parameter data.
        /// </summary>
        public bool CreateIndexForParameterTempTables { get; set; } = true;
        /// <summary>
        /// Use join tables instead of where in (@parameter)
        /// </summary>
        public bool UseJoinForParameterTables { get; set; }

        /// <summary>
        /// Gets a value indicating whether the query will return sorted, regardless of any nested <see cref="SqlBuilder"/> instances.
        /// </summary>
        public bool Ordered => _orderByList.Any();

        /// <summary>
        /// Gets or sets the <see cref="IsolationLevel"/> of the query.
        /// </summary>
        /// <exception cref="InvalidOperationException">Value is <see cref="IsolationLevel.Chaos"/> or <see cref="IsolationLevel.Unspecified"/>.</exception>
        public IsolationLevel IsolationLevel
        {
            get => _isolationLevel;
            set
            {
                // Neither value has a SET TRANSACTION ISOLATION LEVEL form.
                if (value == IsolationLevel.Chaos || value == IsolationLevel.Unspecified)
                {
                    throw new InvalidOperationException("Isolation level not supported.");
                }

                _isolationLevel = value;
                // This flag, not the field, decides whether the SET and reset text is emitted.
                IsolationLevelIsSet = true;
            }
        }

        /// <summary>
        /// Gets a value indicating whether <see cref="IsolationLevel"/> has been set.
        /// </summary>
        public bool IsolationLevelIsSet { get; private set; }

        /// <summary>
        /// With useSchemaName, a name without a dot gets a dbo. prefix, e.g. "Patient" becomes
        /// "dbo.Patient" while "audit.Log" stays as it is. No brackets are added.
        /// </summary>
        private static string GetTableString(string tableName, bool useSchemaName)
        {
            if (!useSchemaName)
            {
                return tableName;
            }

            if (tableName.Contains('.'))
            {
                return tableName;
            }

            return $"dbo.{tableName}";
        }

        /// <summary>
        /// Add an Index hint to the SqlBuilder
        /// </summary>
        /// <param name="tableNameAlias">
        /// The TableName
        /// </param>
        /// <param name="indexName">
        /// The index Name.
        /// </param>
        public void AddIndexHint(string tableNameAlias, string indexName)
        {
            // Hints are kept per alias and matched ignoring case; the table or alias must already
            // be in the query.
            VerifyExistingTable(tableNameAlias);
            var tableIndexHints = _indexHints.FirstOrDefault(i => StringComparer.OrdinalIgnoreCase.Equals(i.TableName, tableNameAlias));
            if (tableIndexHints == null)
            {
                tableIndexHints = new TableIndexHints(tableNameAlias);
                _indexHints.Add(tableIndexHints);
            }

            // A repeated index hint for the same table is ignored.
            tableIndexHints.AddIndexHint(indexName);
        }

        /// <summary>
        /// Add a Hint to the SqlBuilder.
        /// </summary>
        /// <param name="tableNameAlias">
        /// The table name alias.
        /// </param>
        /// <param name="hint">
        /// The hint.
        /// </param>
        public void AddHint(string tableNameAlias, string hint)
        {
            VerifyExistingTable(tableNameAlias);
            var tableIndexHints = _indexHints.FirstOrDefault(i => StringComparer.OrdinalIgnoreCase.Equals(i.TableName, tableNameAlias));
            if (tableIndexHints == null)
            {
                tableIndexHints = new TableIndexHints(tableNameAlias);
                _indexHints.Add(tableIndexHints);
            }

            // A hint already contained in an existing hint for the table is ignored.
            tableIndexHints.AddHint(hint);
        }
        /// <summary>
        /// Add a join onto an existing table.
        /// </summary>
        /// <param name="newTableName">The table name to join</param>
        /// <param name="existingTableName">An existing table to join to.</param>
        /// <param name="onNewTableColumn">The column of the new table to use in the ON clause of the join.</param>
        /// <param name="onExistingTableColumn">The column of the existing table to use in the ON clause of the join.</param>
        public void AddJoin(string newTableName, string existingTableName, string onNewTableColumn, string onExistingTableColumn)
        {
            AddJoinInternal(newTableName, true, existingTableName, onNewTableColumn, onExistingTableColumn, null, JoinType.Inner, null);
        }

        /// <summary>
        /// Add a join onto an existing table.
        /// </summary>
        /// <param name="newTableName">The table name to join</param>
        /// <param name="existingTableName">An existing table to join to.</param>
        /// <param name="onNewTableColumn">The column of the new table to use in the ON clause of the join.</param>
        /// <param name="onExistingTableColumn">The column of the existing table to use in the ON clause of the join.</param>
        /// <param name="newTableAlias">The alias of the new table.</param>
        public void AddJoin(string newTableName, string existingTableName, string onNewTableColumn, string onExistingTableColumn, string newTableAlias)
        {
            AddJoinInternal(newTableName, true, existingTableName, onNewTableColumn, onExistingTableColumn, newTableAlias, JoinType.Inner, null);
        }
        /// <summary>
        /// Add a join onto an existing table.
        /// </summary>
        /// <param name="newTableName">The table name to join</param>
        /// <param name="existingTableName">An existing table to join to.</param>
        /// <param name="onNewTableColumn">The column of the new table to use in the ON clause of the join.</param>
        /// <param name="onExistingTableColumn">The column of the existing table to use in the ON clause of the join.</param>
        /// <param name="joinType">The type of join, can be inner or left.</param>
        public void AddJoin(string newTableName, string existingTableName, string onNewTableColumn, string onExistingTableColumn, JoinType joinType)
        {
            AddJoinInternal(newTableName, true, existingTableName, onNewTableColumn, onExistingTableColumn, null, joinType, null);
        }

        /// <summary>
        /// Add a join onto an existing table.
        /// </summary>
        /// <param name="newTableName">The table name to join</param>
        /// <param name="existingTableName">An existing table to join to.</param>
        /// <param name="onNewTableColumn">The column of the new table to use in the ON clause of the join.</param>
        /// <param name="onExistingTableColumn">The column of the existing table to use in the ON clause of the join.</param>
        /// <param name="joinType">The type of join, can be inner or left.</param>
        /// <param name="alias">An alias for the new join table.</param>
        public void AddJoin(string newTableName, string existingTableName, string onNewTableColumn, string onExistingTableColumn, JoinType joinType, string alias)
        {
            AddJoinInternal(newTableName, true, existingTableName, onNewTableColumn, onExistingTableColumn, alias, joinType, null);
        }

        /// <summary>
        /// Add a join onto an existing table.
        /// </summary>
        /// <param name="newTableName">The table name to join</param>
        /// <param name="existingTableName">An existing table to join to.</param>
        /// <param name="onNewTableColumn">The column of the new table to use in the ON clause of the join.</param>
        /// <param name="onExistingTableColumn">The column of the existing table to use in the ON clause of the join.</param>
        /// <param name="joinType">The type of join, can be inner or left.</param>
        /// <param name="alias">An alias for the new join table.</param>
        /// <param name="additionalJoinConditions">Additional <see cref="SqlBuilder"/> conditions (not including WHERE) that will be applied in the JOIN clause's ON evaluation.</param>
        public void AddJoin(string newTableName, string existingTableName, string onNewTableColumn, string onExistingTableColumn, JoinType joinType, string alias, SqlBuilder additionalJoinConditions)
        {
            AddJoinInternal(newTableName, true, existingTableName, onNewTableColumn, onExistingTableColumn, alias, joinType, additionalJoinConditions);
        }

        /// <summary>
        /// Add a join onto an existing table with a <b>known</b> subquery.
        /// </summary>
        /// <param name="query">Any known subquery command (CommandWrapper) not including any alias.</param>
        /// <param name="existingTableName">An existing table to join to.  WARNING SqlInjection!</param>
        /// <param name="onNewQueryColumn">The column of the new table to use in the ON clause of the join. WARNING SqlInjection!</param>
        /// <param name="onExistingTableColumn">The column of the existing table to use in the ON clause of the join. WARNING SqlInjection!</param>
        /// <param name="queryAlias">The alias for the new query.</param>
        public void AddJoin(CommandWrapper query, string existingTableName, string onNewQueryColumn, string onExistingTableColumn, string queryAlias)
        {
            // Must run before the text is wrapped, since it rewrites the subquery text along with
            // its parameter names.
            MakeUniqueParameters(query);

            // WARNING! SqlInjection! Vulnerable to calling methods passing an unsafe existingTableName
            // WARNING! SqlInjection! Vulnerable to calling methods passing an unsafe onNewQueryColumn 
            // WARNING! SqlInjection! Vulnerable to calling methods passing an unsafe onExistingTableColumn 

            var queryString = "(" + query.CommandText + ")";
            // Passed as a query rather than a table, so no schema prefix is added to the text.
            AddJoinInternal(queryString, false, existingTableName, onNewQueryColumn, onExistingTableColumn, queryAlias, JoinType.Inner, null);

            // Parameters are copied after renaming, so their names match the text.
            foreach (CommandParameter param in query.Parameters)
            {
                _command.Parameters.AddObject(param.Name, param.Value);
            }
        }

        /// <summary>
        /// Get the alias of a table in the query
        /// </summary>
        /// <param name="tableName">The table to look up.</param>
        /// <returns>The alias.  Will be null if the table does not exist.</returns>
        public string GetTableAlias(string tableName)
        {
            // A builder over a subquery has no table name, so only joins can match there.
            if (string.Equals(_primaryTableName, tableName, StringComparison.OrdinalIgnoreCase))
            {
                return PrimaryTableAlias;
            }

            // The first join on the table wins, so a table joined twice under different aliases
            // returns the first alias.
            var join = _joinList.FirstOrDefault(j => string.Equals(j.NewQueryOrTableName, tableName, StringComparison.OrdinalIgnoreCase));
            return join?.NewQueryOrTableNameAlias;
        }

        /// <summary>
        /// Determines if there is a join on the specified table and provide the newTable and onNewTable columns if so.
        /// </summary>
        /// <param name="newTableAlias">The new table alias.</param>
        /// <param name="newTableName">Name of the new table.</param>
        /// <param name="onNewTableColumn">On new table column.</param>
        /// <param name="existingTableAlias">The existing table alias.</param>
        /// <param name="onExistingTableColumn">On existing table column.</param>
        /// <returns>A boolean indicating if there is a join on the specified table.</returns>
        public bool HasJoin(string newTableAlias, out string newTableName, out string onNewTableColumn, out string existingTableAlias, out string onExistingTableColumn)
        {
            // Join lookups ignore case using the invariant culture, while hint lookups use ordinal
            // comparison.
            var join = _joinList.FirstOrDefault(j => StringComparer.InvariantCultureIgnoreCase.Equals(j.NewQueryOrTableNameAlias, newTableAlias));
            if (join == null)
            {
                newTableName = null;
                onNewTableColumn = null;
                existingTableAlias = null;
                onExistingTableColumn = null;
                return false;
            }
            newTableName = join.NewQueryOrTableName;
            onNewTableColumn = join.OnNewTableColumn;
            existingTableAlias = join.ExistingTableNameAlias;
            onExistingTableColumn = join.OnExistingTableColumn;
            return true;
        }

        /// <summary>
        /// Gets the <see cref="IJoin"/> on the specified table.
        /// </summary>
        /// <param name="newTableNameAlias">The table name alias.</param>
        public IJoin GetJoin(string newTableNameAlias)
        {
            return _joinList.FirstOrDefault(j => StringComparer.InvariantCultureIgnoreCase.Equals(j.NewQueryOrTableNameAlias, newTableNameAlias));
        }

        /// <summary>
        /// Determines if there is a join on the specified table.
        /// </summary>
        /// <param name="newTableNameAlias">The table name alias</param>
        /// <returns>A boolean indicating if there is a join on the specified table.</returns>
        public bool HasJoin(string newTableNameAlias)
        {
            return _joinList.Any(j => StringComparer.InvariantCultureIgnoreCase.Equals(j.NewQueryOrTableNameAlias, newTableNameAlias));
        }

        /// <summary>
        /// Determines if there is a join on the specified existing table.
        /// </summary>
        /// <param name="newTableNameAlias">The new table name alias</param>
        /// <param name="existingTableNameAlias">The existing table name alias</param>
        /// <returns>A boolean indicating if there is a join on the specified table.</returns>
        public bool HasJoin(string newTableNameAlias, string existingTableNameAlias)
        {
            foreach (Join j in _joinList)
            {
                if (StringComparer.InvariantCultureIgnoreCase.Equals(j.NewQueryOrTableNameAlias, newTableNameAlias) &&
                    StringComparer.InvariantCultureIgnoreCase.Equals(j.ExistingTableNameAlias, existingTableNameAlias)
                    )
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Determines if there is a join on the specified existing table and columns.
        /// </summary>
        /// <param name="newTableNameAlias">The new table name alias</param>
        /// <param name="existingTableNameAlias">The existing table name alias</param>
        /// <param name="onNewTableColumn">On New Table Column Name</param>
        /// <param name="onExistingTableColumn">Existing Table Column Name</param>
        /// <returns>A boolean indicating if there is a join on the specified table.</returns>
        public bool HasJoin(string newTableNameAlias, string existingTableNameAlias, string onNewTableColumn, string onExistingTableColumn)
        {
            foreach (Join j in _joinList)
            {
                if (StringComparer.InvariantCultureIgnoreCase.Equals(j.NewQueryOrTableNameAlias, newTableNameAlias) &&
                    StringComparer.InvariantCultureIgnoreCase.Equals(j.ExistingTableNameAlias, existingTableNameAlias) &&
                    StringComparer.InvariantCultureIgnoreCase.Equals(j.OnNewTableColumn, onNewTableColumn) &&
                    StringComparer.InvariantCultureIgnoreCase.Equals(j.OnExistingTableColumn, onExistingTableColumn)
                    )
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Add a return column based on a count function. i.e. COUNT(ColumnToCount) as ColumnAlias
        /// </summary>
        /// <param name="columnCoCount">The column on which to do the count function </param>
        /// <param name="columnAlias">The alias</param>
        public void AddCountColumn(TableColumn columnCoCount, string columnAlias)
        {
            // Unlike other return columns, the table is not checked here.
            _returnColumnList.Add(new CountColumn(columnCoCount, columnAlias));
        }

        public void AddCountColumn(string alias, TableColumn[] partitionByColumns, OrderByColumn[] orderByColumns, TableColumn countColumn = null)
        {
            _returnColumnList.Add(new CountWindowColumn(partitionByColumns, orderByColumns, alias, countColumn));
        }

        /// <summary>
        /// Add a return column based on the Over Partition function. i.e. row_number() over( partition by A order by B Alias.
        /// </summary>
        /// <param name="partitionByColumns">The partition By columns.</param>
        /// <param name="orderByColumns">The order By columns</param>
        /// <param name="alias">The column alias</param>
        public void AddRowNumberColumn(string alias, IReadOnlyList<TableColumn> partitionByColumns, IReadOnlyList<OrderByColumn> orderByColumns)
        {
            // Every partition and order column must refer to a table already in the query.
            VerifyExistingTables(partitionByColumns);
            VerifyExistingTables(orderByColumns.Select(orderByColumn => orderByColumn.TableColumn));
            _returnColumnList.Add(new RowNumberColumn(partitionByColumns, orderByColumns, alias));
        }

        /// <summary>
        /// Add all columns of a table to the select clause.
        /// </summary>
        /// <param name="tableName">The table or table alias to return columns from</param>
        public void ReturnAllTableColumns(string tableName)
        {
            // Once a whole table is returned, single columns of that table are dropped at render
            // time and ORDER BY columns are no longer pruned.
            VerifyExistingTable(tableName);
            _returnColumnList.Add(new AllTableColumns(tableName));
        }

        /// <summary>
        /// Return a custom column
        /// </summary>
        /// <param name="computedTableColumn">The column to return</param>
        public void AddReturnColumn(ComputedTableColumn computedTableColumn)
        {
            AddReturnColumnInternal(computedTableColumn);
        }

        /// <summary>
        /// Return a single column without aggregate function applied
        /// </summary>
        /// <param name="tableName">The table name or alias</param>
        /// <param name="columnName">The column to return</param>
        /// <param name="columnAlias">An alias for the returned column</param>
        public void AddReturnColumn(string tableName, string columnName, string columnAlias)
        {
            AddReturnColumnInternal(tableName, columnName, columnAlias);
        }

        /// <summary>
        /// Return a single column without aggregate function applied
        /// </summary>
        /// <param name="tableName">The table name or alias</param>
        /// <param name="columnName">The column to return</param>
        public void AddReturnColumn(string tableName, string columnName)
        {
            AddReturnColumnInternal(tableName, columnName, null);
        }

        /// <summary>
        /// Return a single column with aggregate function applied
        /// </summary>
        /// <exception cref="InvalidCastException">Thrown when the function is not Avg/Count/Max/Min/Sum</exception>
        /// <param name="tableName">The table name or alias</param>
        /// <param name="columnName">The column to return</param>
        /// <param name="function">The function to apply to the column when returning the data</param>
        /// <param name="distinct">Should it be distinct?</param>
        public void AddReturnColumn(string tableName, string columnName, SqlFunction function, bool distinct = false)
        {
            // Example: Count with distinct gives "COUNT(DISTINCT {0})"; the {0} is left for
            // ComputedTableColumn.
            string selectDistinct = distinct ? "DISTINCT " : string.Empty;
            string basicFunctionFormat = GetFunctionString(function) + "(" + selectDistinct + "{0})";
            AddReturnColumnInternal(new ComputedTableColumn(tableName, columnName, basicFunctionFormat));
        }

        /// <summary>
        /// Return an array of columns of the same table.
        /// </summary>
        /// <param name="tableName">The table/alias to return columns from</param>
        /// <param name="columnNames">The column names to return.</param>
        public void AddReturnColumns(string tableName, params string[] columnNames)
        {
            foreach (string columnName in columnNames)
            {
                AddReturnColumnInternal(tableName, columnName, null);
            }
        }

        /// <summary>
        /// Return only a limited number of rows
        /// </summary>
        /// <param name="rowCount"></param>
        /// <exception cref="ArgumentException">Thrown when rowCount is negative</exception>
        public void SetTopRowCount(int rowCount)
        {
            // Zero is accepted and gives TOP 0.
            if (rowCount < 0)
            {
                throw new ArgumentException("rowCount");
            }
            // The trailing space separates the clause from the column list. "TOP 1 " is also
            // compared exactly when deciding on DISTINCT.
            _topString = $"TOP {rowCount} ";
        }

        /// <summary>
        /// WARNING! Not allowed to use this in any Sub queries.
        /// Return only a limited percent of rows
        /// </summary>
        /// <param name="percent"></param>
        /// <exception cref="ArgumentException">Thrown when percent is negative or greater than 100.</exception>
        public void SetTopPercent(int percent)
        {
            // 0 and 100 are both accepted.
            if (percent < 0 || percent > 100)
            {
                throw new ArgumentException("percent must be between 0 and 100");
            }

            _topString = $"TOP {percent} PERCENT ";
        }

        /// <summary>
        /// Start a new where group; all where statements are contained in a <see cref="WhereGroupType"/>
        /// </summary>
        /// <param name="groupType">The <see cref="WhereGroupType"/> to start.</param>
        public void StartWhereGroup(WhereGroupType groupType)
        {
            // Groups nest; any still open are closed when the query text is built.
            _whereComposer.StartGroup(groupType);
        }

        /// <summary>
        /// End the current group
        /// </summary>
        public void EndWhereGroup()
        {
            _whereComposer.EndGroup();
        }

        /// <summary>
        /// Add a where statement that checks that a column of data is &quot;WHERE someid is null&quot;
        /// </summary>
        /// <param name="tableNameAlias">The table name/alias in question</param>
        /// <param name="columnName">The column name in question.</param>
        /// <exception cref="ArgumentException">Thrown when table is not in query</exception>
        public void AddWhereIsNull(string tableNameAlias, string columnName)
        {
            // An empty alias is allowed and leaves the column unqualified.
            if (!string.IsNullOrEmpty(tableNameAlias))
            {
                VerifyExistingTable(tableNameAlias);
            }

            var nullCheckWhere = new NullCheckWhere(tableNameAlias, columnName, false);
            _whereComposer.AddWhere(nullCheckWhere);
        }

        /// <summary>
        /// Add a where statement that checks that a column of data is &quot;WHERE someid is not null&quot;
        /// </summary>
        /// <param name="tableNameAlias">The table name/alias in question</param>
        /// <param name="columnName">The column name in question.</param>
        /// <exception cref="ArgumentException">Thrown when table is not in query</exception>
        public void AddWhereIsNotNull(string tableNameAlias, string columnName)
        {
            if (!string.IsNullOrEmpty(tableNameAlias))
            {
                VerifyExistingTable(tableNameAlias);
            }

            var nullCheckWhere = new NullCheckWhere(tableNameAlias, columnName, true);
            _whereComposer.AddWhere(nullCheckWhere);
        }

        /// <summary>
        /// Add a generic where statement. Most convenient for comparing columns
        /// </summary>
        /// <param name="tableOneNameAlias">The left hand side of a where statement.</param>
        /// <param name="columnOneName"></param>
        /// <param name="tableTwoNameAlias">tableTwoNameAlias.</param>
        /// <param name="columnTwoName">tableOneNameAlias.columnOneName = tableTwoNameAlias.columnTwoName</param>
        /// <param name="comparisonOperator">The operator used in the comparison.</param>
        /// <exception cref="ArgumentNullException">thrown when tableOneNameAlias is null or empty and columnOneName or columnTwoName are null or empty</exception>
        /// <exception cref="ArgumentException">Thrown when table is not in query</exception>
        public void AddWhere(string tableOneNameAlias, string columnOneName, string tableTwoNameAlias, string columnTwoName, SqlComparisonOperator comparisonOperator)
        {
            var columnOne = new SimpleTableColumn(tableOneNameAlias, columnOneName);
            var comparisonWhere = new ComparisonWhere(columnOne, tableTwoNameAlias, columnTwoName, comparisonOperator);
            _whereComposer.AddWhere(comparisonWhere);
        }

        /// <summary>
        /// Add an equals where statement that prepends a parameter.
        /// </summary>
        /// <param name="tableNameAlias"></param>
        /// <param name="columnName"></param>
        /// <param name="compareTo">Determines what type of where statement this will be.</param>
        /// <exception cref="ArgumentException">Thrown when table is not in query</exception>
        public void AddWhere(string tableNameAlias, string columnName, object compareTo)
        {
            AddWhere(tableNameAlias, columnName, compareTo, SqlComparisonOperator.Equal, null, null);
        }

        /// <summary>
        /// Add a comparison where statement that prepends a parameter.
        /// </summary>
        /// <param name="tableNameAlias"></param>
        /// <param name="columnName"></param>
        /// <param name="compareTo">Determines what type of where statement this will be.</param>
        /// <param name="sqlComparisonOperator">How to compare the value</param>
        /// <exception cref="ArgumentException">Thrown when table is not in query</exception>
        public void AddWhere(string tableNameAlias, string columnName, object compareTo, SqlComparisonOperator sqlComparisonOperator)
        {
            AddWhere(tableNameAlias, columnName, compareTo, sqlComparisonOperator, null, null);
        }

        /// <summary>
        /// Add a comparison where statement that prepends a parameter.
        /// </summary>
        /// <param name="tableNameAlias"></param>
        /// <param name="columnName"></param>
        /// <param name="compareTo">Determines what type of where statement this will be.</param>
        /// <param name="sqlComparisonOperator">How to compare the value</param>
        /// <param name="columnFunction">Any sql function to apply to the column</param>
        /// <param name="columnFunctionExtraParameters">Any known secondary parameters to the column function.</param>
        public void AddWhere(string tableNameAlias, string columnName, object compareTo, SqlComparisonOperator sqlComparisonOperator, string columnFunction, object[] columnFunctionExtraParameters = null)
        {
            AddWhere(tableNameAlias, columnName, compareTo, sqlComparisonOperator, columnFunction, columnFunctionExtraParameters, null);
        }

        /// <summary>
        /// Add a comparison where statement that prepends a parameter.
        /// </summary>
        /// <param name="tableNameAlias"></param>
        /// <param name="columnName"></param>
        /// <param name="compareTo">Determines what type of where statement this will be.</param>
        /// <param name="sqlComparisonOperator">How to compare the value.</param>
        /// <param name="columnConversionType">Convert the column to columnConversionType before comparison to compareTo.</param>
        /// <exception cref="ArgumentException">Thrown when table is not in query</exception>
        public void AddWhere(string tableNameAlias, string columnName, object compareTo, SqlComparisonOperator sqlComparisonOperator, SqlDbType? columnConversionType)
        {
            AddWhere(tableNameAlias, columnName, compareTo, sqlComparisonOperator, null, null, columnConversionType);
        }

        /// <summary>
        /// Add an equals where statement that prepends a parameter.
        /// </summary>
        /// <param name="tableNameAlias">inAlias</param>
        /// <param name="columnName">in column</param>
        /// <param name="compareTo">Determines what type of where statement this will be.</param>
        /// <param name="columnConversionType">Convert the column to columnConversionType before comparison to compareTo.</param>
        /// <exception cref="ArgumentException">Thrown when table is not in query</exception>
        public void AddWhere(string tableNameAlias, string columnName, object compareTo, SqlDbType? columnConversionType)
        {
            AddWhere(tableNameAlias, columnName, compareTo, SqlComparisonOperator.Equal, null, null, columnConversionType);
        }

        /// <summary>
        /// Add a comparison where statement that prepends a parameter.
        /// </summary>
        /// <param name="tableNameAlias"></param>
        /// <param name="columnName"></param>
        /// <param name="compareTo">Determines what type of where statement this will be.</param>
        /// <param name="sqlComparisonOperator">How to compare the value</param>
        /// <param name="columnFunction">Any sql function to apply to the column</param>
        /// <param name="columnFunctionExtraParameters">Any known secondary parameters to the column function.</param>
        /// <param name="columnConversionType">Convert the column to columnConversionType before comparison to compareTo.</param>
        public void AddWhere(string tableNameAlias, string columnName, object compareTo, SqlComparisonOperator sqlComparisonOperator, string columnFunction, object[] columnFunctionExtraParameters, SqlDbType? columnConversionType)
        {
            // "= NULL" is never true in SQL, so a null compared for equality becomes IS NULL and
            // for inequality IS NOT NULL. Other operators still bind a null parameter.
            if (compareTo == null && sqlComparisonOperator == SqlComparisonOperator.Equal)
            {
                AddWhereIsNull(tableNameAlias, columnName);
                return;
            }
            if (compareTo == null && sqlComparisonOperator == SqlComparisonOperator.NotEqual)
            {
                AddWhereIsNotNull(tableNameAlias, columnName);
                return;
            }

            if (!string.IsNullOrEmpty(tableNameAlias))
            {
                VerifyExistingTable(tableNameAlias);
            }

            // Names are stored without "@"; it is added only in the SQL text.
            var paramName = GetNextParameterName();

            _command.Parameters.AddObject(paramName, compareTo);

            var extraParamNames = new List<string>();
            if (columnFunctionExtraParameters != null)
            {
                foreach (object o in columnFunctionExtraParameters)
                {
                    // Extra parameters follow the column inside the function call. Example:
                    // function LEFT with one extra value gives "LEFT(t.Code, @Param2_) =
                    // @Param1_".
                    var extraParamName = GetNextParameterName();
                    _command.Parameters.AddObject(extraParamName, o);
                    extraParamNames.Add("@" + extraParamName);
                }
            }

            var compare = new ComparisonWhere(new SimpleTableColumn(tableNameAlias, columnName), "@" + paramName, sqlComparisonOperator, columnFunction, extraParamNames, columnConversionType);
            _whereComposer.AddWhere(compare);
        }

        /// <summary>
        /// Add a where statement that checks if the XML contained is the parameter.
        /// </summary>
        /// <param name="tableNameAlias">the table name</param>
        /// <param name="columnName">The column name of the XML</param>
        /// <param name="format">an Xpath format representing the xml</param>
        /// <param name="values">The collection of replacement strings within format</param>
        public void AddXmlExistWhere(string tableNameAlias, string columnName, string format, IEnumerable<string> values)
        {
            if (!string.IsNullOrEmpty(tableNameAlias))
            {
                VerifyExistingTable(tableNameAlias);
            }

            // Names are kept without "@" because XmlExistWhere adds it inside sql:variable, e.g.
            // sql:variable("@Param3_").
            var extraParamNames = new List<string>();
            if (values != null)
            {
                foreach (string v in values)
                {
                    var extraParamName = GetNextParameterName();
                    _command.Parameters.AddObject(extraParamName, v);
                    extraParamNames.Add(extraParamName);
                }
            }

            var compare = new XmlExistWhere(new SimpleTableColumn(tableNameAlias, columnName), format, extraParamNames);
            _whereComposer.AddWhere(compare);
        }

        /// <summary>
        /// Finalizes a subquery builder into the action of preparing a the subquery from the main builder.  This method will mainly handle merging command parameters after all the updates have been completed.  Do not use the subqueryBuilder for anything afterward.
        /// </summary>
        /// <param name="subQueryBuilder">The instance of a SqlBuilder that has been primarily built up as a subquery.</param>
        public string PrepareSubQuery(SqlBuilder subQueryBuilder, bool orderByIsSafe)
        {
            // ORDER BY is kept for the subquery. Its temporary tables are taken over so this
            // builder emits their CREATE statements, and PrepareSubQuery then renames those same
            // objects.
            var subQuery = subQueryBuilder.GetAsSubQuery(true, orderByIsSafe);
            _temporaryTables.AddRange(subQuery.TemporaryTables);
            return PrepareSubQuery(subQuery);
        }

        /// <summary>
        /// Add a comparison where statement. Literal usage only! <b>NO SqlInjection!</b>
        /// </summary>
        /// <param name="tableNameAlias"></param>
        /// <param name="columnName"></param>
        /// <param name="compareTo">Determines what type of where statement this will be.</param>
        /// <param name="sqlComparisonOperator">How to compare the value</param>
        /// <exception cref="ArgumentException">Thrown when table is not in query</exception>
        public void AddLiteralWhere(string tableNameAlias, string columnName, int compareTo, SqlComparisonOperator sqlComparisonOperator)
        {
            if (!string.IsNullOrEmpty(tableNameAlias))
            {
                VerifyExistingTable(tableNameAlias);
            }

            // The number is written into the SQL text rather than bound as a parameter.
            var compare = new ComparisonWhere(new SimpleTableColumn(tableNameAlias, columnName), compareTo.ToString(), sqlComparisonOperator, null, null);
            _whereComposer.AddWhere(compare);
        }

        /// <summary>
        /// Add an equals where statement that prepends a parameter after encrypting as a UTF-8 string.
        /// </summary>
        /// <param name="tableNameAlias"></param>
        /// <param name="columnName"></param>
        /// <param name="compareTo">Determines what type of where statement this will be.</param>
        /// <param name="encryptor"></param>
        /// <exception cref="ArgumentException">Thrown when table is not in query</exception>
        public void AddEncryptedWhere(string tableNameAlias, string columnName, object compareTo, IDataEncryptor encryptor)
        {
            // A null value is encrypted as an empty string, so this path never turns into IS NULL.
            compareTo = compareTo ?? string.Empty;
            var utf8EncryptionWrapper = new UTF8DataEncryptorDecorator(encryptor);
            var encrypted = utf8EncryptionWrapper.Encrypt(compareTo.ToString());
            AddWhere(tableNameAlias, columnName, encrypted);
        }

        /// <summary>
        /// Add where string IN ({0}) statement where the values are encrypted before here.
        /// </summary>
        /// <param name="tableNameAlias">Table alias</param>
        /// <param name="columnName">Column name</param>
        /// <param name="parameters">Values to be encrypted and converted to UTF-8 base64 string that would otherwise be used in an {StringColumn} IN ({compareTo_1}, {compareTo_2}, ..., {compareTo_n})</param>
        /// <param name="encryptor">A DataEncryptor used to encrypt raw parameters.</param>
        /// <exception cref="ArgumentException">Thrown when table is not in query</exception>
        public void AddEncryptedInWhere(string tableNameAlias, string columnName, IEnumerable<string> parameters, IDataEncryptor encryptor)
        {
            // A null list becomes empty, which matches no row ("0 = 1").
            parameters = parameters ?? Array.Empty<string>();
            var stringEncryptor = new UTF8DataEncryptorDecorator(encryptor);
            var encryptedParameters = parameters.Select(p => stringEncryptor.Encrypt(p)).ToArray();

            // Encrypted values take the same path as plain strings, so more than 150 of them go
            // into a table parameter.
            AddInWhereInner(tableNameAlias, columnName, encryptedParameters, false);
        }

        /// <summary>
        /// Add where string IN ({0}) statement.
        /// </summary>
        /// <param name="tableNameAlias">Table alias</param>
        /// <param name="columnName">Column name</param>
        /// <param name="parameters">Values that would otherwise be used in an {StringColumn} IN ({compareTo_1}, {compareTo_2}, ..., {compareTo_n})</param>
        /// <exception cref="ArgumentException">Thrown when table is not in query, or T is enumeration.</exception>
        public void AddInWhere<T>(string tableNameAlias, string columnName, IEnumerable<T> parameters)
        {
            // A null list becomes empty, giving "0 = 1", which matches no row.
            parameters = parameters ?? Array.Empty<T>();
            AddInWhereInner(tableNameAlias, columnName, parameters.ToArray(), false);
        }

        /// <summary>
        /// Add where string NOT IN ({0}) statement.
        /// </summary>
        /// <param name="tableNameAlias">Table alias</param>
        /// <param name="columnName">Column name</param>
        /// <param name="parameters">Values that would otherwise be used in an {StringColumn} NOT IN ({compareTo_1}, {compareTo_2}, ..., {compareTo_n})</param>
        /// <exception cref="ArgumentException">Thrown when table is not in query, or T is enumeration.</exception>
        public void AddNotInWhere<T>(string tableNameAlias, string columnName, IEnumerable<T> parameters)
        {
            // A null list becomes empty, giving "0 = 0", which matches every row.
            parameters = parameters ?? Array.Empty<T>();
            AddInWhereInner(tableNameAlias, columnName, parameters.ToArray(), true);
        }


        /// <summary>
        /// Add where table alias.column IN ( generatedSubquery )
        /// </summary>
        /// <param name="tableNameAlias">Table alias</param>
        /// <param name="columnName">Column name</param>
        /// <param name="subQueryBuilder">An in tact SqlBuilder to be converted into a sub query with all parameters merged.</param>
        /// <exception cref="ArgumentException">Thrown when table is not in query</exception>
        public void AddInWhere(string tableNameAlias, string columnName, SqlBuilder subQueryBuilder)
        {
            // The subquery is built without ORDER BY.
            AddInWhere(tableNameAlias, columnName, subQueryBuilder.GetAsSubQuery());
        }

        /// <summary>
        /// Add where table alias.column IN ( generatedSubquery )
        /// </summary>
        /// <param name="tableNameAlias">Table alias</param>
        /// <param name="columnName">Column name</param>
        /// <param name="subQuery">command wrapper whose parameters will be merged into the SqlBuilder.</param>
        /// <exception cref="ArgumentException">Thrown when table is not in query</exception>
        public void AddInWhere(string tableNameAlias, string columnName, SubQuery subQuery)
        {
            // The subquery's temporary tables are taken over so their CREATE statements are
            // emitted by this builder.
            _temporaryTables.AddRange(subQuery.TemporaryTables);
            AddInWhereInSubqueryInner(tableNameAlias, columnName, subQuery, false);
        }

        /// <summary>
        /// Add where table alias.column IN ( prepared subquery )
        /// </summary>
        /// <param name="tableNameAlias">Table alias</param>
        /// <param name="columnName">Column name</param>
        /// <param name="subQueryCommand">command wrapper whose parameters will be merged into the SqlBuilder.</param>
        /// <exception cref="ArgumentException">Thrown when table is not in query</exception>
        public void AddInWhere(string tableNameAlias, string columnName, CommandWrapper subQueryCommand)
        {
            // A bare command brings no temporary tables.
            AddInWhereInSubqueryInner(tableNameAlias, columnName, new SubQuery(subQueryCommand, null), false);
        }

        /// <summary>
        /// Add where table alias.column NOT IN ( generatedSubquery )
        /// </summary>
        /// <param name="tableNameAlias">Table alias</param>
        /// <param name="columnName">Column name</param>
        /// <param name="subQueryBuilder">An in tact SqlBuilder to be converted into a sub query with all parameters merged.</param>
        /// <exception cref="ArgumentException">Thrown when table is not in query</exception>
        public void AddNotInWhere(string tableNameAlias, string columnName, SqlBuilder subQueryBuilder)
        {
            AddNotInWhere(tableNameAlias, columnName, subQueryBuilder.GetAsSubQuery());
        }

        /// <summary>
        /// Add where table alias.column NOT IN ( generatedSubquery )
        /// </summary>
        /// <param name="tableNameAlias">Table alias</param>
        /// <param name="columnName">Column name</param>
        /// <param name="subQuery">command wrapper whose parameters will be merged into the SqlBuilder you're calling against.</param>
        /// <exception cref="ArgumentException">Thrown when table is not in query</exception>
        public void AddNotInWhere(string tableNameAlias, string columnName, SubQuery subQuery)
        {
            _temporaryTables.AddRange(subQuery.TemporaryTables);
            AddInWhereInSubqueryInner(tableNameAlias, columnName, subQuery, true);
        }

        /// <summary>
        /// Add where table alias.column NOT IN ( subQueryCommand )
        /// </summary>
        /// <param name="tableNameAlias">Table alias</param>
        /// <param name="columnName">Column name</param>
        /// <param name="subQueryCommand">command wrapper whose parameters will be merged into the SqlBuilder you're calling against.</param>
        /// <exception cref="ArgumentException">Thrown when table is not in query</exception>
        public void AddNotInWhere(string tableNameAlias, string columnName, CommandWrapper subQueryCommand)
        {
            AddInWhereInSubqueryInner(tableNameAlias, columnName, new SubQuery(subQueryCommand, null), true);
        }

        /// <summary>
        /// Adds the exists where.
        /// </summary>
        /// <param name="tableNameAlias">The table name alias.</param>
        /// <param name="columnName">Name of the column.</param>
        /// <param name="compareTableName">Name of the compare table.</param>
        /// <param name="compareColumnName">Name of the compare column.</param>
        /// <exception cref="InvalidOperationException">Table {tableName} is not referred to in the SqlBuilder</exception>
        public void AddExistsWhere(string tableNameAlias, string columnName, string compareTableName, string compareColumnName)
        {
            VerifyExistingTable(tableNameAlias);
            _whereComposer.AddWhere(new ExistsWhere(tableNameAlias, columnName, compareTableName, compareColumnName, false, _useSchemaName));
        }

        /// <summary>
        /// Adds the not exists where.
        /// </summary>
        /// <param name="tableNameAlias">The table name alias.</param>
        /// <param name="columnName">Name of the column.</param>
        /// <param name="compareTableName">Name of the compare table.</param>
        /// <param name="compareColumnName">Name of the compare column.</param>
        /// <exception cref="InvalidOperationException">Table {tableName} is not referred to in the SqlBuilder</exception>
        public void AddNotExistsWhere(string tableNameAlias, string columnName, string compareTableName, string compareColumnName)
        {
            VerifyExistingTable(tableNameAlias);
            _whereComposer.AddWhere(new ExistsWhere(tableNameAlias, columnName, compareTableName, compareColumnName, true, _useSchemaName));
        }

        /// <summary>
        /// WHERE DATEDIFF(day, t.Column1, t.Column2) >= 30
        /// </summary>
        /// <param name="tableNameAlias">name of table</param>
        /// <param name="startColumnName">start date column</param>
        /// <param name="endColumnName">end date column</param>
        /// <param name="datePart">example, day</param>
        /// <param name="units">comparison</param>
        /// <param name="comparison">SqlComparisonOperator</param>
        public void AddDateDiffWhere(string tableNameAlias, string startColumnName, string endColumnName, string datePart, int units, SqlComparisonOperator comparison)
        {
            AddDateDiffWhere(tableNameAlias, startColumnName, tableNameAlias, endColumnName, datePart, units, comparison);
        }

        /// <summary>
        /// WHERE DATEDIFF(day, t.Column1, t2.Column2) >= 30
        /// </summary>
        /// <param name="startColumnTableAlias">name of start column table</param>
        /// <param name="startColumnName">start date column</param>
        /// <param name="endColumnTableAlias">name of end table</param>
        /// <param name="endColumnName">end date column</param>
        /// <param name="datePart">example, day</param>
        /// <param name="units">comparison</param>
        /// <param name="comparison">SqlComparisonOperator</param>
        public void AddDateDiffWhere(string startColumnTableAlias, string startColumnName, string endColumnTableAlias, string endColumnName, string datePart, int units, SqlComparisonOperator comparison)
        {
            VerifyExistingTable(startColumnTableAlias);
            // When both sides use the same alias, the table is verified once.
            if (!string.Equals(startColumnTableAlias, endColumnTableAlias, StringComparison.InvariantCultureIgnoreCase))
            {
                VerifyExistingTable(endColumnTableAlias);
            }
            _whereComposer.AddWhere(new DateDiffWhere(startColumnTableAlias, startColumnName, endColumnTableAlias, endColumnName, datePart, units, comparison));
        }

        /// <summary>
        /// Add a column used for grouping upon.
        /// </summary>
        /// <param name="tableNameAlias">name of table</param>
        /// <param name="columnName">Column on which to group.</param>
        /// <exception cref="ArgumentException">Thrown when table is not in query</exception>
        public void AddGroupBy(string tableNameAlias, string columnName)
        {
            VerifyExistingTable(tableNameAlias);
            _groupByList.Add(new TableColumn(tableNameAlias, columnName));
        }

        /// <summary>
        /// Add a column used for ordering.
        /// </summary>
        /// <param name="tableNameAlias">name of table</param>
        /// <param name="columnName">Column on which to order.</param>
        /// <exception cref="ArgumentException">Thrown when table is not in query</exception>
        public void AddOrderBy(string tableNameAlias, string columnName, OrderByType type = OrderByType.Ascending)
        {
            VerifyExistingTable(tableNameAlias);
            _orderByList.Add(new OrderByColumn(tableNameAlias, columnName, type));
        }

        /// <summary>
        /// Add a column used for ordering.
        /// </summary>
        /// <param name="tableColumn">Column on which to order.</param>
        /// <param name="type">Order by direction</param>
        public void AddOrderBy(TableColumn tableColumn, OrderByType type)
        {
            _orderByList.Add(new OrderByColumn(tableColumn, type));
        }

        /// <summary>
        /// Add a Having statement.
        /// </summary>
        /// <param name="function">Function for the parameter column</param>
        /// <param name="parameterTableAlias">Parameter column table/alias</param>
        /// <param name="parameterColumn">Parameter column</param>
        /// <param name="comparisonOperator">how to compare the parameter column to the value</param>
        /// <param name="comparisonValue">value for comparison</param>
        public void AddHaving(SqlFunction function, string parameterTableAlias, string parameterColumn, SqlComparisonOperator comparisonOperator, object comparisonValue)
        {
            // The value is bound as a parameter; the clause holds "@" plus its name.
            string paramAlias = GetNextParameterName();
            _command.Parameters.AddObject(paramAlias, comparisonValue);
            _havingList.Add(new GeneralHaving(function, parameterTableAlias, parameterColumn, comparisonOperator, _parameterPrepend + paramAlias));
        }

        /// <summary>
        /// Add a string Having statement.  No Parsing at all!
        /// </summary>
        /// <param name="clause">clause</param>
        public void AddHaving(string clause)
        {
            // The clause is inserted verbatim and joined to the others with " and ".
            _havingList.Add(new StringHaving(clause));
        }

        /// <summary>
        /// Returns the parameterized query
        /// </summary>
        /// <returns>the parameterized query</returns>
        public CommandWrapper GetQuery()
        {
            // Full statement with isolation, temporary tables and ORDER BY. ORDER BY columns
            // missing from the select list are pruned.
            return GetQueryInternal(true, true, true, false);
        }

        /// <summary>
        /// Returns a paged version of the parameterized query.  Limited to 2,147,483,646 rows.
        /// Returns data in rownum order.
        /// </summary>
        /// <returns>the parameterized query</returns>
        public CommandWrapper GetPagedQuery(int offset, int limit)
        {
            // The inner query is built without ORDER BY, isolation or temporary tables. Order
            // comes from rownum, so the query must return a column named rownum, e.g. one added
            // with AddRowNumberColumn.
            var commandWrapper = GetAsSubQueryCommand(false, false);
            // Keeps @offset + 1 + @limit within int range. Example: offset 10 and limit
            // int.MaxValue give limit 2147483636, and 10 + 1 + 2147483636 = 2147483647.
            limit = Math.Min(limit, int.MaxValue - 1 - offset);

            string query = string.Format(_pagedQueryFormat, commandWrapper);

            // Isolation and temporary table statements were left out of the inner query, so they
            // wrap the whole paged statement. Temporary tables are created before the CTE that
            // reads them.
            if (IsolationLevelIsSet || _temporaryTables.Any())
            {
                var isolationText = IsolationLevelIsSet ? GetSetIsolationLevelString() : string.Empty;
                var temporaryTablesText = _temporaryTables.Any() ? GetTempTablesString() : string.Empty;
                var isolationEnd = IsolationLevelIsSet ? ResetIsolationLevelString : string.Empty;
                query = $"{isolationText}{Environment.NewLine}{temporaryTablesText}{Environment.NewLine}{query}{Environment.NewLine}{isolationEnd}";
            }

            // The offset and limit parameters are added to a copy, so this builder's own command
            // object does not keep them after this returns.
            commandWrapper.CommandText = query;
            CommandWrapper pagedQuery = commandWrapper.Clone();
            pagedQuery.Parameters.Add("offset", offset);
            pagedQuery.Parameters.Add("limit", limit);
            return pagedQuery;
        }

        /// <summary>
        /// Returns the query so that it can be used as a <see cref="CommandWrapper"/>
        /// </summary>
        /// <param name="includeOrderBy">If <c>true</c>, includes any Order By clauses in the query that is returned.</param>
        /// <param name="orderByIsSafe">Defines if use cases like paging can be ensured not to require the query order (safe). Added as a parameter due to the fact that methods like GetAsSubQueryCommand are public.</param>
        /// <returns>the query in parameterized form contained by a command wrapper and the temporary parameter tables.</returns>
        public SubQuery GetAsSubQuery(bool includeOrderBy = false, bool orderByIsSafe = false)
        {
            // The SubQuery is given this builder's temporary table list.
            return new SubQuery(GetAsSubQueryCommand(includeOrderBy, orderByIsSafe), _temporaryTables);
        }

        /// <summary>
        /// Gets just the where statements.  This is used for applying tiered joins.
        /// ie.  inner join(select * from foo where fookey is in (select fookey from paramtable)).
        /// If you want to do a left join in stead of an inner, you'd still like to secure security.
        /// </summary>
        /// <returns>The where statements without the word WHERE</returns>
        public string GetQueryWhereConditionsText()
        {
            // Once any condition exists, the composer's text starts with " WHERE ". Substring(6)
            // removes " WHERE" and keeps one leading space. Example: " WHERE  a.x = @Param1_ "
            // becomes "  a.x = @Param1_ ". No conditions give an empty string, and open where
            // groups are closed as a side effect.
            string query = _whereComposer.GetWhereString();
            if (query.StartsWith(" WHERE "))
            {
                return query.Substring(6);
            }
            return string.Empty;
        }

        /// <summary>
        /// Gets just the where statements.  This is used for applying tiered joins.
        /// ie.  inner join(select * from foo where fookey is in (select fookey from paramtable)).
        /// If you want to do a left join in stead of an inner, you'd still like to secure security.
        /// </summary>
        /// <returns>The where statements without the word WHERE</returns>
        public CommandWrapper GetQueryWhereConditions()
        {
            // The returned wrapper carries every parameter in this builder, including ones used
            // outside the where clause.
            _command.CommandText = GetQueryWhereConditionsText();
            return _command;
        }

        /// <summary>
        /// Gross method used for sanity checks that the passed in table is actually
        /// a part of the query.
        /// </summary>
        /// <param name="tableNameAlias">The table name or alias that has been used in the query.</param>
        /// <exception cref="InvalidOperationException">Throws an exception when the table is not part of the query</exception>
        public void VerifyExistingTable(string tableNameAlias)
        {
            if (!CheckForExistingTable(tableNameAlias))
            {
                throw new InvalidOperationException(string.Format("Table {0} is not referred to in the QueryBuilder", tableNameAlias));
            }
        }
        /// <summary>
        /// Checks whether a table name or alias is the primary table alias or the alias of a join.
        /// </summary>
        /// <param name="tableNameAlias">Table name or its alias</param>
        /// <returns>True if table exists and false otherwise.</returns>
        public bool CheckForExistingTable(string tableNameAlias)
        {
            // For the primary table only the alias is accepted, not the table name when the two
            // differ. Matching ignores case.
            if (StringComparer.InvariantCultureIgnoreCase.Equals(PrimaryTableAlias, tableNameAlias))
            {
                return true;
            }

            foreach (Join j in _joinList)
            {
                if (
                    StringComparer.InvariantCultureIgnoreCase.Equals(j.NewQueryOrTableNameAlias, tableNameAlias)
                )
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Get a join alias ({Table}Table{#}}) for a given join.
        /// </summary>
        /// <param name="existingTableAlias"></param>
        /// <param name="onExistingTableColumn"></param>
        /// <param name="newTableName"></param>
        /// <param name="onNewTableColumn"></param>
        /// <returns></returns>
        public string GetJoinAlias(string existingTableAlias, string onExistingTableColumn, string newTableName, string onNewTableColumn)
        {
            return _joinAliasBuilder.GetJoinAlias(existingTableAlias, onExistingTableColumn, newTableName, onNewTableColumn);
        }

        /// <summary>
        /// A trailing space separates the hint from what follows; no hint gives an empty string.
        /// </summary>
        private string GetIndexHint(string tableName)
        {
            var tableIndexHints = _indexHints.FirstOrDefault(h => StringComparer.OrdinalIgnoreCase.Equals(h.TableName, tableName));
            if (tableIndexHints == null)
            {
                return string.Empty;
            }
            return string.Format("{0} ", tableIndexHints.Format());
        }

        /// <summary>
        /// Tables are created in the order they were added.
        /// </summary>
        private string GetTempTablesString()
        {
            var result = new StringBuilder();
            foreach (ITemporaryTable temporaryTable in _temporaryTables)
            {
                result.Append(temporaryTable.FormatCreateTable());
                result.Append(Environment.NewLine);
            }
            return result.ToString();
        }

        private string GetSetIsolationLevelString()
        {
            if (!IsolationLevelIsSet)
            {
                return string.Empty;
            }

            string isolationLevelName;
            switch (_isolationLevel)
            {
                case IsolationLevel.ReadCommitted:
                    isolationLevelName = "READ COMMITTED";
                    break;
                case IsolationLevel.ReadUncommitted:
                    isolationLevelName = "READ UNCOMMITTED";
                    break;
                case IsolationLevel.RepeatableRead:
                    isolationLevelName = "REPEATABLE READ";
                    break;
                case IsolationLevel.Serializable:
                    isolationLevelName = "SERIALIZABLE";
                    break;
                case IsolationLevel.Snapshot:
                    isolationLevelName = "SNAPSHOT";
                    break;
                // Any other value produces no SET statement.
                default:
                    isolationLevelName = string.Empty;
                    break;
            }

            if (string.IsNullOrEmpty(isolationLevelName))
            {
                return string.Empty;
            }

            return string.Format("\r\nDECLARE @originalisolationlevel int\r\n\r\nSELECT @originalisolationlevel = transaction_isolation_level\r\nFROM sys.dm_exec_sessions\r\nWHERE session_id = @@SPID\r\n\r\nSET TRANSACTION ISOLATION LEVEL {0}\r\n\r\n", isolationLevelName);
        }

        /// <summary>
        /// The existing table must already be in the query and the new alias must not be. Without
        /// an alias, the table name or query text itself serves as the alias.
        /// </summary>
        private void AddJoinInternal(string newTableOrQuery, bool isTableJoin, string existingTableNameAlias, string onNewTableColumn, string onExistingTableColumn, string newTableOrQueryAlias, JoinType joinType, SqlBuilder additionalJoinConditions)
        {
            VerifyExistingTable(existingTableNameAlias);
            if (string.IsNullOrEmpty(newTableOrQueryAlias))
            {
                newTableOrQueryAlias = newTableOrQuery;
            }

            // Aliases are unique; joining the same table a second time needs its own alias.
            if (CheckForExistingTable(newTableOrQueryAlias))
            {
                throw new InvalidOperationException(string.Format("Table or Alias '{0}' already referenced.", newTableOrQueryAlias));
            }

            string additionalJoinClauses = null;
            if (additionalJoinConditions != null)
            {
                // Only the other builder's where conditions are used, without WHERE. Its
                // parameters are renamed and copied here, and the text is appended to the ON
                // clause with AND. This call also overwrites the other builder's command text.
                var conditions = additionalJoinConditions.GetQueryWhereConditions();
                MakeUniqueParameters(conditions);
                foreach (CommandParameter param in conditions.Parameters)
                {
                    _command.Parameters.AddObject(param.Name, param.Value);
                }
                additionalJoinClauses = conditions.CommandText;
            }

            _joinList.Add(new Join(newTableOrQuery, isTableJoin, newTableOrQueryAlias, existingTableNameAlias, onNewTableColumn, onExistingTableColumn, joinType, additionalJoinClauses));
        }

        /// <summary>
        /// Verifies the table and skips duplicates as decided by ReturnColumnExists.
        /// </summary>
        private void AddReturnColumnInternal(string tableNameAlias, string columnName, string columnAlias)
        {
            VerifyExistingTable(tableNameAlias);
            if (ReturnColumnExists(tableNameAlias, columnName, columnAlias))
            {
                return;
            }

            if (string.IsNullOrEmpty(columnAlias))
            {
                _returnColumnList.Add(new TableColumn(tableNameAlias, columnName));
                return;
            }

            _returnColumnList.Add(new TableColumn(tableNameAlias, columnName, columnAlias));
        }

        /// <summary>
        /// Added with no table check and no duplicate check.
        /// </summary>
        private void AddReturnColumnInternal(ComputedTableColumn computedTableColumn)
        {
            _returnColumnList.Add(computedTableColumn);
        }

        /// <summary>
        /// Without an alias, any return of the same column counts as a duplicate; with an alias,
        /// only an exact match does. Example: adding p.Id as PatientId and then p.Id skips the
        /// second, while the reverse order keeps both. Comparison ignores case.
        /// </summary>
        private bool ReturnColumnExists(string tableNameAlias, string columnName, string columnAlias)
        {
            var tableColumns = _returnColumnList.OfType<TableColumn>();
            if (string.IsNullOrEmpty(columnAlias))
            {
                return tableColumns.Any(t =>
                    StringComparer.OrdinalIgnoreCase.Equals(t.TableNameAlias, tableNameAlias) &&
                    StringComparer.OrdinalIgnoreCase.Equals(t.ColumnName, columnName));
            }

            return tableColumns.Any(t =>
                StringComparer.OrdinalIgnoreCase.Equals(t.TableNameAlias, tableNameAlias) &&
                StringComparer.OrdinalIgnoreCase.Equals(t.ColumnName, columnName) &&
                StringComparer.OrdinalIgnoreCase.Equals(t.ColumnAlias, columnAlias));
        }

        private void AddInWhereInSubqueryInner(string tableNameAlias, string columnName, SubQuery subQuery, bool isNotQuery)
        {
            if (!string.IsNullOrEmpty(tableNameAlias))
            {
                VerifyExistingTable(tableNameAlias);
            }

            var subQueryText = PrepareSubQuery(subQuery);
            _whereComposer.AddWhere(new InWhereSubquery(tableNameAlias, columnName, subQueryText, isNotQuery));
        }

        /// <summary>
        /// Renaming runs on the result of Clone(), while temporary tables are renamed in place. The
        /// subquery's table list and this builder's list therefore see the same new names.
        /// </summary>
        private string PrepareSubQuery(SubQuery subQuery)
        {
            var command = subQuery.Command.Clone();
            MakeUniqueParameters(command, subQuery.TemporaryTables);
            foreach (CommandParameter param in command.Parameters)
            {
                _command.Parameters.AddObject(param.Name, param.Value);
            }
            return command.CommandText;
        }

        /// <summary>
        /// Routes an IN list by type and size: inline literals, one parameter per value, or a
        /// single table-valued parameter.
        /// </summary>
        private void AddInWhereInner<T>(string tableNameAlias, string columnName, ICollection<T> parameters, bool isNotQuery)
        {
            var parameterType = typeof(T);
            // Enums become a list of int and take the int path, so literal mode and the table
            // parameter see plain integers.
            if (parameterType.IsEnum)
            {
                var enumValues = new List<int>();
                foreach (T parameter in parameters)
                {
                    enumValues.Add((int)EnumHelper.GetUnderlyingObjectOfEnum(parameter));
                }
                AddInWhereInner(tableNameAlias, columnName, enumValues, isNotQuery);
                return;
            }

            if (!string.IsNullOrEmpty(tableNameAlias))
            {
                VerifyExistingTable(tableNameAlias);
            }

            // Only int, short and Guid may be written as literals; nullable forms and all other
            // types go through parameters.
            var isIntegerType = parameterType == typeof(int) || parameterType == typeof(short);
            // With PreferLiteralsOverParameters set and fewer than 2000 values, values are written
            // inline. Example: ints 3 and 5 give "IN ( 3, 5 )"; an empty list gives "0 = 1", or "0
            // = 0" for NOT IN.
            if (PreferLiteralsOverParameters && (isIntegerType || parameterType == typeof(Guid)) && parameters.Count < 2000)
            {
                var literalWhere = new InWhere(tableNameAlias, columnName, isNotQuery);
                foreach (T parameter in parameters)
                {
                    object value = parameter;
                    // Guids are quoted, integers are written bare.
                    literalWhere.ParameterList.Add(isIntegerType ? value.ToString() : "'" + value + "'");
                }
                _whereComposer.AddWhere(literalWhere);
                return;
            }

            // More than 150 values go into one DataTable parameter instead of one parameter each;
            // exactly 150 still uses individual parameters.
            if (parameters.Count > 150)
            {
                // A DataTable column cannot be typed as Nullable<T>, so the column takes the
                // underlying type.
                if (parameterType.IsGenericType && parameterType.GetGenericTypeDefinition() == typeof(Nullable<>))
                {
                    parameterType = Nullable.GetUnderlyingType(parameterType);
                }

                var parameterTable = new DataTable();
                // The column is named "id", which the generated select text and the temporary
                // table's JoinColumnName both refer to.
                parameterTable.Columns.Add("id", parameterType);
                foreach (T parameter in parameters)
                {
                    parameterTable.Rows.Add(new object[] { parameter });
                }

                // One generated name serves as the table parameter and, when a temporary table is
                // used, as that table's name, e.g. @Param4_ copied into #Param4_.
                var tableParameterName = GetNextParameterName();
                string subQueryText;
                if (UseTempTableForParameterTables)
                {
                    var temporaryTable = new TemporaryTable<T>(tableParameterName, tableParameterName, CreateIndexForParameterTempTables);
                    _temporaryTables.Add(temporaryTable);
                    // Example text: "select id from #Param4_". The table is created by
                    // GetTempTablesString ahead of the SELECT.
                    subQueryText = string.Format("select {0} from #{1}", temporaryTable.JoinColumnName, temporaryTable.Name);
                }
                else
                {
                    // Without a temporary table the table parameter is read directly, e.g. "select
                    // id from @Param4_".
                    subQueryText = string.Format("select id from @{0}", tableParameterName);
                }

                // The join form is used only for IN with a table alias; NOT IN and unqualified
                // columns always use a subquery. Unlike IN, a join repeats matching rows when the
                // list holds duplicate values.
                if (UseJoinForParameterTables && !isNotQuery && !string.IsNullOrEmpty(tableNameAlias))
                {
                    // The join alias is "Table" plus the parameter name, e.g. TableParam4_. The
                    // wrapper carries no parameters, so nothing is renamed.
                    AddJoin(new CommandWrapper(subQueryText, CommandType.Text), tableNameAlias, "id", columnName, "Table" + tableParameterName);
                }
                else
                {
                    _whereComposer.AddWhere(new InWhereSubquery(tableNameAlias, columnName, subQueryText, isNotQuery));
                }

                // The table parameter is added as a DataTable. The "Type" extended property keeps
                // the element type after any Nullable<T> unwrapping.
                _command.Parameters.Add(new CommandParameter(typeof(DataTable), tableParameterName, parameterTable));
                parameterTable.ExtendedProperties["Type"] = parameterType;
                return;
            }

            // 150 values or fewer get one parameter each. Example: three values give "IN (
            // @Param1_, @Param2_, @Param3_ )".
            var inWhere = new InWhere(tableNameAlias, columnName, isNotQuery);
            foreach (T parameter in parameters)
            {
                var paramName = GetNextParameterName();
                _command.Parameters.AddObject(paramName, parameter);
                inWhere.ParameterList.Add(_parameterPrepend + paramName);
            }
            _whereComposer.AddWhere(inWhere);
        }

        /// <summary>
        /// Renames each parameter of an incoming command to a fresh name from this builder's
        /// counter. It rewrites the command text and any temporary tables that share the name, so
        /// merged parameters do not collide with ones already in this builder.
        /// </summary>
        private void MakeUniqueParameters(CommandWrapper query, IReadOnlyCollection<ITemporaryTable> queryTempTables = null)
        {
            // With no parameters here yet, names are kept and the counter only advances by their
            // count. Example: incoming Param1_ and Param2_ with a counter of 0 stay as they are,
            // and the next name issued here is Param3_.
            if (_command.Parameters.Count == 0)
            {
                _paramCounter += query.Parameters.Count;
                return;
            }

            foreach (CommandParameter param in query.Parameters)
            {
                var newName = GetNextParameterName();
                // A candidate that already appears in the text or is used by a temporary table is
                // skipped, so a rename never lands on a name still waiting its turn. Example:
                // incoming Param1_ and Param2_ with a counter of 1 give Param3_ for Param1_,
                // because Param2_ is still in the text, and then Param4_ for Param2_.
                while (query.CommandText.Contains(newName) || (queryTempTables != null && queryTempTables.Any(t => t.ParameterName == newName)))
                {
                    newName = GetNextParameterName();
                }

                // For @ names, only occurrences followed by a space, a comma or a closing
                // parenthesis are rewritten. For # temporary table names, only those followed by a
                // space or either parenthesis are.
                query.CommandText = query.CommandText.Replace(string.Format("@{0} ", param.Name), string.Format("@{0} ", newName));
                query.CommandText = query.CommandText.Replace(string.Format("@{0},", param.Name), string.Format("@{0},", newName));
                query.CommandText = query.CommandText.Replace(string.Format("@{0})", param.Name), string.Format("@{0})", newName));
                query.CommandText = query.CommandText.Replace(string.Format("#{0} ", param.Name), string.Format("#{0} ", newName));
                query.CommandText = query.CommandText.Replace(string.Format("#{0}(", param.Name), string.Format("#{0}(", newName));
                query.CommandText = query.CommandText.Replace(string.Format("#{0})", param.Name), string.Format("#{0})", newName));
                // A name at the very end of the text has no following character, so it is
                // rewritten through a case-insensitive pattern anchored to the end.
                if (query.CommandText.EndsWith(param.Name))
                {
                    var endingParameter = new Regex(string.Format("{0}{1}$", _parameterPrepend, param.Name), RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    query.CommandText = endingParameter.Replace(query.CommandText, _parameterPrepend + newName);
                }

                // Table name and parameter name move together, so the renamed temporary table is
                // still created as #newName from @newName and matches the rewritten text.
                if (queryTempTables != null)
                {
                    foreach (ITemporaryTable temporaryTable in queryTempTables)
                    {
                        if (temporaryTable.ParameterName == param.Name)
                        {
                            temporaryTable.ParameterName = newName;
                            temporaryTable.Name = newName;
                        }
                    }
                }

                // The parameter object itself is renamed; callers copy it into this builder's
                // command only after this returns.
                param.Name = newName;
            }
        }

        /// <summary>
        /// Pre-increment, so the first name is Param1_. The trailing underscore keeps one name from
        /// being the start of another, e.g. Param1_ does not occur inside Param12_, which the
        /// Contains and Replace checks rely on.
        /// </summary>
        private string GetNextParameterName()
        {
            _paramCounter++;
            return "Param" + _paramCounter + "_";
        }

        private void VerifyExistingTable(TableColumn column)
        {
            VerifyExistingTable(column.TableNameAlias);
        }

        private void VerifyExistingTables(IEnumerable<TableColumn> columns)
        {
            foreach (TableColumn column in columns)
            {
                VerifyExistingTable(column);
            }
        }

        private static string FormatAndDelimit<T>(IEnumerable<T> sqlElementList, Func<T, string> formatter, string delimiter)
        {
            return string.Join(delimiter, sqlElementList.Select(formatter));
        }

        /// <summary>
        /// Like and NotLike map to keywords; any other value throws.
        /// </summary>
        private static string GetComparisonString(SqlComparisonOperator comparisonOperator)
        {
            switch (comparisonOperator)
            {
                case SqlComparisonOperator.Equal:
                    return "=";
                case SqlComparisonOperator.NotEqual:
                    return "<>";
                case SqlComparisonOperator.GreaterThan:
                    return ">";
                case SqlComparisonOperator.LessThan:
                    return "<";
                case SqlComparisonOperator.GreaterThanOrEqualTo:
                    return ">=";
                case SqlComparisonOperator.LessThanOrEqualTo:
                    return "<=";
                case SqlComparisonOperator.Like:
                    return "LIKE";
                case SqlComparisonOperator.NotLike:
                    return "NOT LIKE";
                default:
                    throw new InvalidOperationException("No mapping exists for that SqlComparisonOperator");
            }
        }

        /// <summary>
        /// Any other value throws InvalidCastException, as AddReturnColumn documents.
        /// </summary>
        private static string GetFunctionString(SqlFunction function)
        {
            switch (function)
            {
                case SqlFunction.Count:
                    return "COUNT";
                case SqlFunction.Sum:
                    return "SUM";
                case SqlFunction.Max:
                    return "MAX";
                case SqlFunction.Min:
                    return "MIN";
                case SqlFunction.Avg:
                    return "AVG";
                default:
                    throw new InvalidCastException("SqlFunction not recognized.");
            }
        }

        /// <summary>
        /// Statement order is SET isolation level, temporary tables, SELECT, FROM, joins, WHERE,
        /// GROUP BY, HAVING, ORDER BY, then reset. Temporary tables must exist before the SELECT
        /// that reads them.
        /// </summary>
        private string GetQueryTextInternal(bool includeIsolationLevel, bool includeTempTables, bool includeOrderBy, bool orderByIsSafe)
        {
            var query = new StringBuilder();
            if (includeIsolationLevel && IsolationLevelIsSet)
            {
                query.Append(GetSetIsolationLevelString());
            }

            if (includeTempTables && _temporaryTables.Any())
            {
                query.Append(GetTempTablesString());
            }

            // DISTINCT is dropped only for exactly "TOP 1 ", since a single row needs no
            // de-duplication; TOP n PERCENT keeps it.
            var distinct = IsDistinctSelect && _topString != "TOP 1 ";
            query.AppendFormat("SELECT {0}{1}", distinct ? "DISTINCT " : string.Empty, _topString);

            // The reduced list replaces the field, so the reduction is permanent for later calls.
            ReduceReturnColumnList();
            query.Append(FormatAndDelimit(_returnColumnList, c => c.FormatColumn(), ", "));

            if (_primaryTableQuery == null)
            {
                var tableString = GetTableString(_primaryTableName, _useSchemaName);
                var indexHint = GetIndexHint(PrimaryTableAlias);
                // When the alias equals the table name, ignoring case, no AS is written.
                if (string.Equals(PrimaryTableAlias, _primaryTableName, StringComparison.OrdinalIgnoreCase))
                {
                    query.AppendFormat(" FROM {0} {1}", tableString, indexHint);
                }
                else
                {
                    query.AppendFormat(" FROM {0} AS {1} {2}", tableString, PrimaryTableAlias, indexHint);
                }
            }
            else
            {
                // The nested builder is rendered without ORDER BY, isolation or temporary table
                // text. Its parameters are appended to this command once, under their own names.
                query.AppendFormat(" FROM ({0}) AS {1} ", _primaryTableQuery.GetAsSubQueryCommand(false, false), GetTableString(PrimaryTableAlias, false));
                if (!_primaryTableParametersMerged)
                {
                    foreach (CommandParameter param in _primaryTableQuery._command.Parameters)
                    {
                        _command.Parameters.Add(param);
                    }
                    _primaryTableParametersMerged = true;
                }
            }

            // Joins are written in the order they were added; each could only refer to tables
            // present when it was added.
            query.Append(FormatAndDelimit(_joinList, j => j.FormatJoin(_indexHints, _useSchemaName), " "));
            // Closes any where groups still open.
            query.Append(_whereComposer.GetWhereString());

            if (_groupByList.Count > 0)
            {
                query.Append(" GROUP BY ");
                query.Append(FormatAndDelimit(_groupByList, c => c.FormatColumn(), ", "));
            }

            if (_havingList.Count > 0)
            {
                query.Append(" HAVING ");
                query.Append(FormatAndDelimit(_havingList, h => h.Format(), " and "));
            }

            if (includeOrderBy && _orderByList.Any())
            {
                // Unless orderByIsSafe is set or a whole table is returned, ORDER BY columns
                // missing from the select list are removed from the field itself. Example:
                // ordering by p.Name while returning only p.Id drops the clause now and in every
                // later query.
                if (!_returnColumnList.OfType<AllTableColumns>().Any() && !orderByIsSafe)
                {
                    var comparer = new TableColumnComparer();
                    var tableColumns = _returnColumnList.OfType<TableColumn>();
                    _orderByList.RemoveAll(o => !tableColumns.Contains(o.TableColumn, comparer));
                }

                if (_orderByList.Any())
                {
                    query.Append(" ORDER BY ");
                    query.Append(FormatAndDelimit(_orderByList, o => o.FormatColumn(), ", "));
                }
            }

            if (includeIsolationLevel && IsolationLevelIsSet)
            {
                // AppendLine, so the text ends with a newline after the reset.
                query.AppendLine(ResetIsolationLevelString);
            }

            return query.ToString();
        }

        /// <summary>
        /// Subquery form; isolation and temporary tables are left for the outermost query to emit.
        /// </summary>
        private CommandWrapper GetAsSubQueryCommand(bool includeOrderBy, bool orderByIsSafe)
        {
            return GetQueryInternal(false, false, includeOrderBy, orderByIsSafe);
        }

        /// <summary>
        /// Always returns the same _command instance with its text replaced, so wrappers returned
        /// earlier see the new text.
        /// </summary>
        private CommandWrapper GetQueryInternal(bool includeIsolationLevel, bool includeTempTables, bool includeOrderBy, bool orderByIsSafe)
        {
            _command.CommandText = GetQueryTextInternal(includeIsolationLevel, includeTempTables, includeOrderBy, orderByIsSafe);
            return _command;
        }

        /// <summary>
        /// Drops single columns of a table whose whole column set is already returned, e.g. p.*
        /// with p.Id keeps only p.*. Alias matching here is case-sensitive, and the remaining
        /// columns keep their order.
        /// </summary>
        private void ReduceReturnColumnList()
        {
            var allTableColumns = _returnColumnList.OfType<AllTableColumns>();
            var reducedColumns = new List<Column>();
            foreach (Column column in _returnColumnList)
            {
                var tableColumn = column as TableColumn;
                if (tableColumn == null || !allTableColumns.Any(c => c.TableNameAlias.Equals(tableColumn.TableNameAlias)))
                {
                    reducedColumns.Add(column);
                }
            }
            _returnColumnList = reducedColumns;
        }

        /// <summary>
        /// A join between a table or query and a table already in the query.
        /// </summary>
        /// <remark>
        /// "Inner" and "Left" are the only join types this method will accept.
        /// </remark>
        /// <param name="newQueryOrTableName">Table name or select query.</param>
        /// <param name="isTableJoin"></param>
        /// <param name="newQueryOrTableNameAlias">An alias for the table or query</param>
        /// <param name="existingTableNameAlias"></param>
        /// <param name="onNewTableColumn"></param>
        /// <param name="onExistingTableColumn"></param>
        /// <param name="joinType">What type of join it is.</param>
        /// <param name="additionalJoinClauses"></param>
        private class Join : IJoin
        {
            private string _newQueryOrTableName;
            private string _additionalJoinClauses;
            private bool _isTableJoin;

            public Join(string newQueryOrTableName, bool isTableJoin, string newQueryOrTableNameAlias, string existingTableNameAlias, string onNewTableColumn, string onExistingTableColumn, JoinType joinType, string additionalJoinClauses)
            {
                JoinConstructor(newQueryOrTableName, isTableJoin, newQueryOrTableNameAlias, existingTableNameAlias, onNewTableColumn, onExistingTableColumn, joinType, additionalJoinClauses);
            }

            private void JoinConstructor(string newQueryOrTableName, bool isTableJoin, string newQueryOrTableNameAlias, string existingTableNameAlias, string onNewTableColumn, string onExistingTableColumn, JoinType joinType, string additionalJoinClauses)
            {
                _newQueryOrTableName = newQueryOrTableName;
                NewQueryOrTableNameAlias = newQueryOrTableNameAlias;
                ExistingTableNameAlias = existingTableNameAlias;
                OnNewTableColumn = onNewTableColumn;
                OnExistingTableColumn = onExistingTableColumn;
                _additionalJoinClauses = additionalJoinClauses;
                JoinType = joinType;
                _isTableJoin = isTableJoin;
            }

            /// <summary>
            /// Format the join.
            /// </summary>
            /// <param name="indexHints"></param>
            /// <param name="useSchemaName"></param>
            /// <returns>Join command.</returns>
            public string FormatJoin(List<TableIndexHints> indexHints, bool useSchemaName)
            {
                // Left gives LEFT JOIN; every other type, including Inner and LeftOrInner, gives
                // JOIN.
                string joinClause;
                switch (JoinType)
                {
                    case JoinType.Left:
                        joinClause = "LEFT JOIN";
                        break;
                    default:
                        joinClause = "JOIN";
                        break;
                }

                // Example: "LEFT JOIN dbo.Visit AS v WITH( index( IX_V ) ) ON v.PatientId = p.Id
                // AND  v.Active = @Param1_". Only table joins get the schema prefix; query joins
                // are written as given.
                return string.Format(
                    "{0} {1} AS {2} {3}ON {2}.{4} = {5}.{6}{7}{8}",
                    joinClause,
                    _isTableJoin ? SqlBuilder.GetTableString(NewQueryOrTableName, useSchemaName) : NewQueryOrTableName,
                    NewQueryOrTableNameAlias,
                    GetIndexHints(indexHints, NewQueryOrTableNameAlias),
                    OnNewTableColumn,
                    ExistingTableNameAlias,
                    OnExistingTableColumn,
                    string.IsNullOrEmpty(_additionalJoinClauses) ? string.Empty : " AND ",
                    string.IsNullOrEmpty(_additionalJoinClauses) ? string.Empty : _additionalJoinClauses
                );
            }

            private static string GetIndexHints(List<TableIndexHints> indexHints, string tableName)
            {
                var tableIndexHints = indexHints.FirstOrDefault(h => StringComparer.OrdinalIgnoreCase.Equals(h.TableName, tableName));
                if (tableIndexHints == null)
                {
                    return string.Empty;
                }
                return string.Format("{0} ", tableIndexHints.Format());
            }

            /// <summary>
            /// <inheritdoc/>
            /// </summary>
            public string NewQueryOrTableName
            {
                // Setting the name fills an empty alias. The constructor writes the field
                // directly, so it skips this.
                get => _newQueryOrTableName;
                set
                {
                    _newQueryOrTableName = value;
                    if (string.IsNullOrEmpty(NewQueryOrTableNameAlias))
                    {
                        NewQueryOrTableNameAlias = _newQueryOrTableName;
                    }
                }
            }

            /// <summary>
            /// <inheritdoc/>
            /// </summary>
            public string ExistingTableNameAlias { get; set; }

            /// <summary>
            /// <inheritdoc/>
            /// </summary>
            public string OnNewTableColumn { get; set; }

            /// <summary>
            /// <inheritdoc/>
            /// </summary>
            public string OnExistingTableColumn { get; set; }

            /// <summary>
            /// <inheritdoc/>
            /// </summary>
            public string NewQueryOrTableNameAlias { get; set; }

            /// <summary>
            /// <inheritdoc/>
            /// </summary>
            public JoinType JoinType { get; set; }
        }

        /// <summary>
        /// A join in the query.
        /// </summary>
        public interface IJoin
        {
            /// <summary>
            /// The type of the join.
            /// </summary>
            JoinType JoinType { get; set; }
        }

        /// <summary>
        /// How the where statements of a group are combined.
        /// </summary>
        public enum WhereGroupType
        {
            /// <summary>
            /// NAND and NOR wrap the group in NOT( ) and join its items with AND or OR
            /// respectively.
            /// </summary>
            AND = 0,
            OR = 1,
            NAND = 2,
            NOR = 3,
        }
    }
}
