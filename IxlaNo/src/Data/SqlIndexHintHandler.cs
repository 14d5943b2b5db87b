using System;
using System.Collections.Generic;
using IxlaNo.Data.Configuration;

namespace IxlaNo.Data
{
    /// <summary>
    /// Determines which SQL Server index hints to apply to a <see cref="SqlBuilder"/> based on configured patterns.
    /// </summary>
    public class SqlIndexHintHandler
    {
        private readonly SqlBuilder _builder;
        /// <summary>
        /// Tables are keyed by alias, and each carries its dotted path back to the primary table.
        /// </summary>
        private readonly Dictionary<string, JoinedTable> _joinedTablesByTableAlias;
        private readonly IReadOnlyDictionary<string, SqlIndexHint> _indexHintsByPath;
        /// <summary>
        /// This records each (table, index) pair already sent to the builder, so a hint is never
        /// emitted twice.
        /// </summary>
        private readonly HashSet<Tuple<string, string>> _usedIndexHints;

        /// <summary>
        /// Initializes an instance of the <see cref="SqlIndexHintHandler"/> class.
        /// </summary>
        /// <param name="builder">The <see cref="SqlBuilder"/> instance that will accept any index hints based on the provided index hints.</param>
        /// <param name="indexHints">The index hint patterns that determine which index hints to apply.</param>
        public SqlIndexHintHandler(SqlBuilder builder, IEnumerable<SqlIndexHint> indexHints)
        {
            if (builder == null)
                throw new ArgumentNullException(nameof(builder));

            _builder = builder;
            _indexHintsByPath = CreateIndexHintsByPath(indexHints);
            _joinedTablesByTableAlias = new Dictionary<string, JoinedTable>();
            _usedIndexHints = new HashSet<Tuple<string, string>>();
        }

        /// <summary>
        /// Keeps track of the primary table name for the query currently being built.
        /// </summary>
        /// <remarks>
        /// This method must be called from <see cref="SqlBuilder.SetPrimaryTable"/>.
        /// </remarks>
        /// <param name="tableName">The primary table name.</param>
        public void OnSetPrimaryTable(string tableName)
        {
            if (string.IsNullOrEmpty(tableName))
                throw new ArgumentNullException(nameof(tableName));

            // The primary table's path is just its name, which is the root of every other path.
            AddMainTable(tableName, tryAddIndexHint: true);
        }

        /// <summary>
        /// Keeps track of a joined table for the query currently being built and applies index hints as needed.
        /// </summary>
        /// <remarks>
        /// This method must be called from <see cref="SqlBuilder.AddJoin"/>.
        /// </remarks>
        /// <param name="existingTableAlias">The existing table alias.</param>
        /// <param name="onExistingTableColumn">The column on the existing table.</param>
        /// <param name="newTableName">The new table name.</param>
        /// <param name="newTableAlias">The new table alias.</param>
        /// <param name="onNewTableColumn">The column on the new table.</param>
        public void OnAddJoin(string existingTableAlias, string onExistingTableColumn, string newTableName, string newTableAlias, string onNewTableColumn)
        {
            if (string.IsNullOrEmpty(existingTableAlias))
                throw new ArgumentNullException(nameof(existingTableAlias));
            if (string.IsNullOrEmpty(onExistingTableColumn))
                throw new ArgumentNullException(nameof(onExistingTableColumn));
            if (string.IsNullOrEmpty(newTableName))
                throw new ArgumentNullException(nameof(newTableName));
            if (string.IsNullOrEmpty(newTableAlias))
                throw new ArgumentNullException(nameof(newTableAlias));
            if (string.IsNullOrEmpty(onNewTableColumn))
                throw new ArgumentNullException(nameof(onNewTableColumn));

            AddJoinedTable(existingTableAlias, onExistingTableColumn, newTableName, newTableAlias, onNewTableColumn, tryAddIndexHint: true);
        }

        /// <summary>
        /// Applies index hints for column names related to various tables accessed in a query.
        /// </summary>
        /// <remarks>
        /// This method must be called from <see cref="SqlBuilder.GetQualifiedColumn"/>.
        /// </remarks>
        /// <param name="tableAlias">A table alias.</param>
        /// <param name="columnName">A column name.</param>
        public void OnColumnAccess(string tableAlias, string columnName)
        {
            if (string.IsNullOrEmpty(tableAlias))
                throw new ArgumentNullException(nameof(tableAlias));
            if (string.IsNullOrEmpty(columnName))
                throw new ArgumentNullException(nameof(columnName));

            var joinedTable = GetJoinedTable(tableAlias);
            // Column paths extend the table's path, e.g. "Order.CustomerId->(Id)Customer.Name".
            var path = $"{joinedTable.Path}.{columnName}";
            TryAddIndexHint(joinedTable, path);
        }

        private JoinedTable GetJoinedTable(string tableAlias)
        {
            // If an alias is not known yet, it may have been joined directly on the builder; it is
            // rebuilt from there without applying hints.
            if (!_joinedTablesByTableAlias.TryGetValue(tableAlias, out var joinedTable))
            {
                joinedTable = GetJoinedTableFromBuilder(tableAlias);
                if (joinedTable == null)
                    throw new InvalidOperationException($"The table alias '{tableAlias}' is not defined");
            }
            return joinedTable;
        }

        private JoinedTable GetJoinedTableFromBuilder(string tableAlias)
        {
            // See if this is a joined table that was added without going through our SqlBuilder's own AddJoin() method.

            if (!_builder.HasJoin(tableAlias, out string newTableName, out var onNewTableColumn, out var existingTableAlias, out var onExistingTableColumn))
            {
                // Check to see if this is the primary table.
                return string.Equals(tableAlias, _builder.PrimaryTableAlias) ? AddMainTable(tableAlias, tryAddIndexHint: false) : null;
            }

            return AddJoinedTable(existingTableAlias, onExistingTableColumn, newTableName, tableAlias, onNewTableColumn,
                tryAddIndexHint: false);
        }

        private JoinedTable AddMainTable(string tableName, bool tryAddIndexHint)
        {
            var joinedTable = new JoinedTable(null, tableName, tableName, tableName);
            return AddJoinedTable(joinedTable, tryAddIndexHint);
        }

        private JoinedTable AddJoinedTable(string existingTableAlias, string onExistingTableColumn, string newTableName, string newTableAlias, string onNewTableColumn, bool tryAddIndexHint)
        {
            // The existing alias has to resolve first; an unknown alias throws, so joins must be
            // reported in order.
            var existingJoinedTable = GetJoinedTable(existingTableAlias);
            // The path shape "<parent>.<column>->(<new column>)<table>" must match the configured
            // hint paths. Matching ignores case.
            var path = $"{existingJoinedTable.Path}.{onExistingTableColumn}->({onNewTableColumn}){newTableName}";
            var joinedTable = new JoinedTable(existingJoinedTable, path, newTableName, newTableAlias);
            return AddJoinedTable(joinedTable, tryAddIndexHint);
        }

        private JoinedTable AddJoinedTable(JoinedTable joinedTable, bool tryAddIndexHint)
        {
            // Re-adding an alias overwrites the earlier entry, so the last join registered under
            // an alias wins.
            _joinedTablesByTableAlias[joinedTable.TableAlias] = joinedTable;
            if (tryAddIndexHint)
                TryAddIndexHint(joinedTable, joinedTable.Path);
            return joinedTable;
        }

        private void TryAddIndexHint(JoinedTable joinedTable, string path)
        {
            if (_indexHintsByPath.TryGetValue(path, out var indexHint))
            {
                // Make sure we don't add the same index hint more than once for this builder, which would result in invalid SQL
                var pair = Tuple.Create(indexHint.Table, indexHint.Index);
                if (!_usedIndexHints.Contains(pair))
                {
                    // The hint's table is looked up in this table and then in the tables it was
                    // joined from, so a hint may target an ancestor table.
                    var tableAlias = joinedTable.FindTableAlias(indexHint.Table);
                    if (tableAlias == null)
                        throw new InvalidOperationException($"The index hint table '{indexHint.Table}' is not used in this query - check that the hint path is correct and matches the index table");
                    _builder.AddIndexHint(tableAlias, indexHint.Index);
                    // The pair is marked as used only after a hint is actually added.
                    _usedIndexHints.Add(pair);
                }
            }
        }

        private static Dictionary<string, SqlIndexHint> CreateIndexHintsByPath(IEnumerable<SqlIndexHint> indexHints)
        {
            // A null hint list gives an empty map, and then no hints are ever applied.
            var indexHintsByPath = new Dictionary<string, SqlIndexHint>(StringComparer.OrdinalIgnoreCase);
            if (indexHints != null)
            {
                foreach (var indexHint in indexHints)
                {
                    var path = indexHint.Path;
                    if (string.IsNullOrEmpty(path))
                        throw new InvalidOperationException("Invalid SQL server options: index hint without a path");
                    var indexTable = indexHint.Table;
                    if (string.IsNullOrEmpty(indexTable))
                        throw new InvalidOperationException($"Invalid SQL server options: index hint with path '{path}' does not specify a table");
                    if (string.IsNullOrEmpty(indexHint.Index))
                        throw new InvalidOperationException($"Invalid SQL server options: index hint with path '{path}' does not specify an index");

                    // Enforce the validity of the path by requiring it to contain the index table at a key boundary.
                    var index = -1;
                    int beforeIndex, afterIndex;
                    do
                    {
                        index = path.IndexOf(indexTable, index + 1, StringComparison.OrdinalIgnoreCase);
                        beforeIndex = index - 1;
                        afterIndex = index + indexTable.Length;
                    } while (index >= 0 &&
                        (beforeIndex >= 0 && path[beforeIndex] != ')' ||
                        afterIndex < path.Length && path[afterIndex] != '.'));
                    // The loop stops only at a match on a key boundary, or at -1 when there is none.
                    if (index < 0)
                        throw new InvalidOperationException($"Invalid SQL server options: the index hint table '{indexTable}' is not referenced in its path '{path}'");

                    // Paths are compared without regard to case, so paths that differ only in case
                    // count as duplicates.
                    if (indexHintsByPath.ContainsKey(path))
                        throw new InvalidOperationException($"Invalid SQL server options: duplicate index hints with path '{path}'");
                    indexHintsByPath.Add(path, indexHint);
                }
            }
            return indexHintsByPath;
        }

        /// <summary>
        /// A link in the chain from a table back to the primary table.
        /// </summary>
        private class JoinedTable
        {
            public JoinedTable(JoinedTable previous, string path, string tableName, string tableAlias)
            {
                Previous = previous;
                Path = path;
                TableName = tableName;
                TableAlias = tableAlias;
            }

            public JoinedTable Previous { get; private set; }
            public string Path { get; private set; }
            public string TableName { get; private set; }
            public string TableAlias { get; private set; }

            /// <summary>
            /// The search runs from this table back toward the primary table, so the nearest table
            /// with a matching name wins.
            /// </summary>
            public string FindTableAlias(string tableName)
            {
                if (string.Equals(tableName, TableName, StringComparison.OrdinalIgnoreCase))
                    return TableAlias;

                if (Previous != null)
                    return Previous.FindTableAlias(tableName);

                return null;
            }
        }
    }
}
