/*
 * Immutable pair of a table alias and a column name. JoinDescription compares these pairs to
 * decide whether two sub-query conditions share the same link columns. Both parts must be
 * non-empty, and equality is ordinal and case-sensitive.
 */
using System;

namespace IxlaNo.Data
{
	public class RenderedColumnDescription : IEquatable<RenderedColumnDescription>
	{
		public RenderedColumnDescription(string tableAlias, string columnName)
		{
			if (string.IsNullOrEmpty(tableAlias)) throw new ArgumentNullException("tableAlias");
			if (string.IsNullOrEmpty(columnName)) throw new ArgumentNullException("columnName");

			TableAlias = tableAlias;
			ColumnName = columnName;
		}

		public string TableAlias { get; private set; }
		public string ColumnName { get; private set; }

		public bool Equals(RenderedColumnDescription other)
		{
			// Casting to object keeps the null test from calling the overloaded == operator, which
			// would recurse.
			if (((object)other) == null) return false;
			return string.Equals(TableAlias, other.TableAlias) && string.Equals(ColumnName, other.ColumnName);
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as RenderedColumnDescription);
		}

		public override int GetHashCode()
		{
			return TableAlias.GetHashCode() ^ ColumnName.GetHashCode();
		}

		public static bool operator ==(RenderedColumnDescription column1, RenderedColumnDescription column2)
		{
			// When either side is null, object.Equals is true only if both are null.
			if (((object)column1) == null || ((object)column2) == null) return object.Equals(column1, column2);
			return column1.Equals(column2);
		}

		public static bool operator !=(RenderedColumnDescription column1, RenderedColumnDescription column2)
		{
			if (((object)column1) == null || ((object)column2) == null) return !object.Equals(column1, column2);
			return !column1.Equals(column2);
		}
	}
}
