/*
 * Equality comparer for TableColumn over column name, table alias and column alias, using ordinal
 * string comparison in which two nulls count as equal.
 */
using System;
using System.Collections.Generic;

namespace IxlaNo.Data
{
  public class TableColumnComparer : IEqualityComparer<TableColumn>
  {
    public bool Equals(TableColumn x, TableColumn y)
    {
      bool columnNameIsEqual = String.Equals(x.ColumnName, y.ColumnName);
      bool tableNameAliasIsEqual = String.Equals(x.TableNameAlias, y.TableNameAlias);
      bool columnAliasIsEqual = String.Equals(x.ColumnAlias, y.ColumnAlias);

      return tableNameAliasIsEqual && columnNameIsEqual && columnAliasIsEqual;
    }

    public int GetHashCode(TableColumn obj)
    {
      unchecked
      {
        // Seed 11 and multiplier 43 mix the fields; unchecked lets the product wrap on overflow,
        // and a null ColumnAlias adds nothing.
        int hash = 11;
        hash = hash * 43 + obj.ColumnName.GetHashCode();
        hash = hash * 43 + obj.TableNameAlias.GetHashCode();

        if (obj.ColumnAlias != null)
          hash = hash * 43 + obj.ColumnAlias.GetHashCode();

        return hash;
      }
    }
  }
}
