/*
 * Hands out SQL table aliases so that each distinct join to a table gets its own alias. Joins are
 * grouped by new table name, and within a table they are told apart by the existing alias,
 * existing column and new column. The position of that triple in the table's list decides the
 * alias suffix, so asking again for the same join returns the same alias.
 */
using System.Collections.Generic;

namespace IxlaNo.Data
{
    public class JoinAliasBuilder
    {
        private readonly Dictionary<string, List<JoinAlias>> _joinAliasesByNewTableName = new Dictionary<string, List<JoinAlias>>();

        /// <summary>
        /// The primary table takes slot 0 with an all-null triple. A later join back to it, say
        /// "Orders", then gets "Orders_1" rather than "Orders".
        /// </summary>
        public JoinAliasBuilder(string primaryTableName)
        {
            if (!string.IsNullOrEmpty(primaryTableName))
                _joinAliasesByNewTableName.Add(primaryTableName, new List<JoinAlias> { new JoinAlias(null, null, null) });
        }

        public string GetJoinAlias(string existingTableAlias, string onExistingTableColumn, string newTableName, string onNewTableColumn)
        {
            if (!_joinAliasesByNewTableName.TryGetValue(newTableName, out var joinAliases))
            {
                joinAliases = new List<JoinAlias>();
                _joinAliasesByNewTableName.Add(newTableName, joinAliases);
            }
            var joinAlias = new JoinAlias(existingTableAlias, onExistingTableColumn, onNewTableColumn);
            var foundIndex = joinAliases.FindIndex(j => j.ExistingTableAlias == joinAlias.ExistingTableAlias && j.OnExistingTableColumn == joinAlias.OnExistingTableColumn && j.OnNewTableColumn == joinAlias.OnNewTableColumn);
            if (foundIndex < 0)
            {
                foundIndex = joinAliases.Count;
                joinAliases.Add(joinAlias);
            }
            // Slot 0 keeps the bare table name and later slots add their index. For example, a
            // second distinct join to Customers yields "Customers_1".
            return foundIndex == 0 ? newTableName : string.Format("{0}_{1}", newTableName, foundIndex);
        }

        private class JoinAlias
        {
            public JoinAlias(string existingTableAlias, string onExistingTableColumn, string onNewTableColumn)
            {
                ExistingTableAlias = existingTableAlias;
                OnExistingTableColumn = onExistingTableColumn;
                OnNewTableColumn = onNewTableColumn;
            }

            public string ExistingTableAlias { get; }
            public string OnExistingTableColumn { get; }
            public string OnNewTableColumn { get; }
        }
    }
}
