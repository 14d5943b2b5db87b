/*
 * Immutable description of a column together with the join values it needs, all checked as
 * non-empty at construction.
 */
using System;

namespace IxlaNo.Data
{
  public class RenderedAggregateColumnDescription
  {
    public RenderedAggregateColumnDescription(string columnName, ITableOrJoinDescription columnTableOrJoin, string joinColumnName, string joinedTableAlias, string joinedColumnName)
    {
      if (string.IsNullOrEmpty(columnName))
      {
        throw new ArgumentNullException("columnName");
      }

      if (columnTableOrJoin == null)
      {
        throw new ArgumentNullException("columnTableOrJoin");
      }

      if (string.IsNullOrEmpty(joinColumnName))
      {
        throw new ArgumentNullException("joinColumnName");
      }

      if (string.IsNullOrEmpty(joinedTableAlias))
      {
        throw new ArgumentNullException("joinedTableAlias");
      }

      if (string.IsNullOrEmpty(joinedColumnName))
      {
        throw new ArgumentNullException("joinedColumnName");
      }

      ColumnName = columnName;
      ColumnTableOrJoin = columnTableOrJoin;
      JoinColumnName = joinColumnName;
      JoinedTableAlis = joinedTableAlias;
      JoinedColumnName = joinedColumnName;
    }

    public string ColumnName { get; }
    public ITableOrJoinDescription ColumnTableOrJoin { get; }
    public string JoinColumnName { get; }
    public string JoinedTableAlis { get; }
    public string JoinedColumnName { get; }

    /// <summary>
    /// Finds the name of the base table under a chain of joins.
    /// </summary>
    public string GetTableName()
    {
      ITableOrJoinDescription tableOrJoin = ColumnTableOrJoin;

      // Walks ExistingTableOrJoin links until a TableDescription is reached; a node of any other
      // type fails the cast, and a null link throws when its ExistingTableOrJoin is read.
      while (!(tableOrJoin is TableDescription))
      {
        tableOrJoin = ((JoinDescription)tableOrJoin).ExistingTableOrJoin;
      }

      return ((TableDescription)tableOrJoin).TableName;
    }
  }
}
