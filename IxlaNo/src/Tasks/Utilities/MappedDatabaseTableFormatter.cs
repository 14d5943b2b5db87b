/*
 * Turns a MappedDatabaseTableInfo into SQL text fragments by passing each column through a
 * MappedSqlColumnFormatter method and joining the results. Most methods read
 * ConcreteMappedSqlColumns, GetAllTableColumns reads AllMappedSqlColumns, and the key-based
 * methods read the natural-key or non-natural-key lists. Array-returning methods keep list order
 * with one entry per column, and each Text method joins one of them with a fixed separator.
 * Nothing is cached, so every call reflects the lists' current contents; an empty list yields an
 * empty array and an empty string.
 */
using System;
using System.Linq;
using IxlaNo.Tasks.Server;

namespace IxlaNo.Tasks.Utilities
{
	public static class MappedDatabaseTableFormatter
	{
		public static string[] GetStoredProcedureParameters(MappedDatabaseTableInfo mappedTable)
		{
			// One parameter declaration per concrete column, in ConcreteMappedSqlColumns order.
			return (from mappedColumn in mappedTable.ConcreteMappedSqlColumns select MappedSqlColumnFormatter.GetStoredProcedureParameter(mappedColumn)).ToArray();
		}

		public static string GetOutputColumnsText(MappedDatabaseTableInfo mappedTable)
		{
			return String.Join(", ", MappedDatabaseTableFormatter.GetOutputColumns(mappedTable));
		}

		public static string[] GetOutputColumns(MappedDatabaseTableInfo mappedTable)
		{
			return (from mappedColumn in mappedTable.ConcreteMappedSqlColumns select MappedSqlColumnFormatter.GetOutputColumn(mappedColumn)).ToArray();
		}

		public static string GetSelectColumnsText(MappedDatabaseTableInfo mappedTable)
		{
			return String.Join(", ", GetSelectColumns(mappedTable));
		}

		public static string GetDeletedSelectColumnsText(MappedDatabaseTableInfo mappedTable)
		{
            // Prefixes every select column with "deleted." and joins with a bare comma rather than
            // ", ", so two formatted entries s1 and s2 give "deleted.s1,deleted.s2".
            return String.Join(",", Array.ConvertAll(GetSelectColumns(mappedTable), s => "deleted." + s));
		}

		public static string[] GetSelectColumns(MappedDatabaseTableInfo mappedTable)
		{
			return (from mappedColumn in mappedTable.ConcreteMappedSqlColumns select MappedSqlColumnFormatter.GetSelectColumn(mappedColumn)).ToArray();
		}

		public static string[] GetSelectColumns(MappedDatabaseTableInfo mappedTable, string qualifier)
		{
			return (from mappedColumn in mappedTable.ConcreteMappedSqlColumns select MappedSqlColumnFormatter.GetSelectColumn(mappedColumn, qualifier)).ToArray();
		}

		public static string GetSelectColumnsText(MappedDatabaseTableInfo mappedTable, string qualifier)
		{
			return String.Join(", ", GetSelectColumns(mappedTable, qualifier));
		}

		public static string GetTableColumnsText(MappedDatabaseTableInfo mappedTable)
		{
			return String.Join(", ", GetTableColumns(mappedTable));
		}

		public static string GetNullableTableColumnsText(MappedDatabaseTableInfo mappedTable)
		{
			return String.Join(", ", GetNullableTableColumns(mappedTable));
		}

		public static string[] GetTableColumns(MappedDatabaseTableInfo mappedTable)
		{
			return (from mappedColumn in mappedTable.ConcreteMappedSqlColumns select MappedSqlColumnFormatter.GetTableColumn(mappedColumn)).ToArray();
		}

		public static string[] GetNullableTableColumns(MappedDatabaseTableInfo mappedTable)
		{
            // ConvertAll keeps list order, matching the query-syntax methods.
            return mappedTable.ConcreteMappedSqlColumns.ConvertAll(MappedSqlColumnFormatter.GetNullableTableColumn).ToArray();
        }

		public static string GetAllTableColumnsText(MappedDatabaseTableInfo mappedTable)
		{
			// Joins with a comma plus Environment.NewLine, so each column sits on its own line.
			return string.Join(", " + Environment.NewLine, GetAllTableColumns(mappedTable));
		}

		public static string[] GetAllTableColumns(MappedDatabaseTableInfo mappedTable)
		{
            // Covers AllMappedSqlColumns, not just the concrete columns.
            return mappedTable.AllMappedSqlColumns.ConvertAll(MappedSqlColumnFormatter.GetTableColumn).ToArray();
        }

		public static string GetInsertColumnsText(MappedDatabaseTableInfo mappedTable)
		{
			return String.Join(", ", GetInsertColumns(mappedTable));
		}

		public static string[] GetInsertColumns(MappedDatabaseTableInfo mappedTable)
		{
			return (from mappedColumn in mappedTable.ConcreteMappedSqlColumns select MappedSqlColumnFormatter.GetInsertColumn(mappedColumn)).ToArray();
		}

		public static string GetXQueryColumnsText(MappedDatabaseTableInfo mappedTable, string nodeName)
		{
			// Uses a literal ",\r\n" separator that does not depend on Environment.NewLine.
			return String.Join(",\r\n", GetXQueryColumns(mappedTable, nodeName));
		}

		public static string[] GetXQueryColumns(MappedDatabaseTableInfo mappedTable, string nodeName)
		{
			return (from mappedColumn in mappedTable.ConcreteMappedSqlColumns select MappedSqlColumnFormatter.GetXQueryColumn(mappedColumn, nodeName)).ToArray();
		}

		public static string GetUpdateColumnsText(MappedDatabaseTableInfo mappedTable)
		{
			return String.Join(", ", GetUpdateColumns(mappedTable));
		}

		public static string[] GetUpdateColumns(MappedDatabaseTableInfo mappedTable)
		{
            return mappedTable.ConcreteMappedSqlColumns.ConvertAll(MappedSqlColumnFormatter.GetUpdateColumn).ToArray();
        }

		public static string[] GetNonNaturalKeyUpdateColumns(MappedDatabaseTableInfo mappedTable)
		{
            // Same entries as GetUpdateColumns, limited to columns outside the natural key.
            return mappedTable.NonNaturalKeyedMappedSqlColumns.ConvertAll(MappedSqlColumnFormatter.GetUpdateColumn).ToArray();
        }

		public static string[] GetNonNaturalKeyUpdateColumns(MappedDatabaseTableInfo mappedTable, string leftQualifier, string rightQualifier)
		{
			// Despite sharing the name, this overload formats with GetQualifiedCompare and the two
			// qualifiers rather than GetUpdateColumn.
			return (from mappedColumn in mappedTable.NonNaturalKeyedMappedSqlColumns select MappedSqlColumnFormatter.GetQualifiedCompare(mappedColumn, leftQualifier, rightQualifier)).ToArray();
		}

		public static string GetNaturalKeyConditionsText(MappedDatabaseTableInfo mappedTable)
		{
			// Joined with " AND "; with no natural-key columns the result is an empty string.
			return String.Join(" AND ", GetNaturalKeyConditions(mappedTable));
		}

		public static string[] GetNaturalKeyConditions(MappedDatabaseTableInfo mappedTable)
		{
			// Nullable key columns come first via GetUpdateNullableColumn, then non-nullable ones
			// via GetUpdateColumn, so the order can differ from the key list: keys [A
			// non-nullable, B nullable] give [B's condition, A's condition]. The two filters are
			// complementary, so each key column appears exactly once.
			return (from mappedColumn in mappedTable.NaturalKeyedMappedSqlColumns where mappedColumn.IsNullable select MappedSqlColumnFormatter.GetUpdateNullableColumn(mappedColumn)).Concat
					(from mappedColumn in mappedTable.NaturalKeyedMappedSqlColumns where !mappedColumn.IsNullable select MappedSqlColumnFormatter.GetUpdateColumn(mappedColumn)).ToArray();
		}

		public static string GetNaturalKeyConditionsText(MappedDatabaseTableInfo mappedTable, string leftQualifier, string rightQualifier)
		{
			return String.Join(" AND ", GetNaturalKeyConditions(mappedTable, leftQualifier, rightQualifier));
		}

		public static string[] GetNaturalKeyConditions(MappedDatabaseTableInfo mappedTable, string leftQualifier, string rightQualifier)
		{
			// Same nullable-first ordering as the unqualified overload, using the qualified
			// compare methods.
			return (from mappedColumn in mappedTable.NaturalKeyedMappedSqlColumns where mappedColumn.IsNullable select MappedSqlColumnFormatter.GetQualifiedNullableColumnCompare(mappedColumn, leftQualifier, rightQualifier)).Concat
					(from mappedColumn in mappedTable.NaturalKeyedMappedSqlColumns where !mappedColumn.IsNullable select MappedSqlColumnFormatter.GetQualifiedCompare(mappedColumn, leftQualifier, rightQualifier)).ToArray();
		}

		public static string GetNaturalKeyTableColumnsText(MappedDatabaseTableInfo mappedTable)
		{
			// Joined with a bare comma, unlike the ", " used by most texts here.
			return string.Join(",", mappedTable.NaturalKeyedMappedSqlColumns.ConvertAll(MappedSqlColumnFormatter.GetTableColumn).ToArray());
		}

		public static string GetNaturalKeyColumnsText(MappedDatabaseTableInfo mappedTable)
		{
            // Same key columns and bare-comma join as the previous method, but formatted as select
            // columns.
            return string.Join(",", mappedTable.NaturalKeyedMappedSqlColumns.ConvertAll(MappedSqlColumnFormatter.GetSelectColumn).ToArray());
        }
    }
}
