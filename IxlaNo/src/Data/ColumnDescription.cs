using System;
using System.Runtime.Serialization;

namespace IxlaNo.Data
{
	/// <summary>
	/// A column on a table or at the end of a join chain, before any aliases are known.
	/// </summary>
	[DataContract(Namespace = "http://ixlano.com")]
	public class ColumnDescription : IEquatable<ColumnDescription>
	{
		/// <summary>
		/// With validate set, an empty column name or a missing table or join is rejected here rather
		/// than when the column is compared or rendered.
		/// </summary>
		public ColumnDescription(string columnName, ITableOrJoinDescription tableOrJoin, bool validate)
		{
			if (validate && string.IsNullOrEmpty(columnName)) throw new ArgumentNullException("columnName");
			if (validate && tableOrJoin == null) throw new ArgumentNullException("tableOrJoin");

			ColumnName = columnName;
			TableOrJoin = tableOrJoin;
		}

		[DataMember]
		public string ColumnName { get; private set; }

		[DataMember]
		public ITableOrJoinDescription TableOrJoin { get; private set; }

		public override string ToString()
		{
			return string.Format("{0}.{1}", TableOrJoin, ColumnName);
		}

		/// <summary>
		/// The same column reached from baseTableOrJoin: this column's table or join is appended to
		/// it.
		/// </summary>
		public ColumnDescription On(ITableOrJoinDescription baseTableOrJoin)
		{
			return new ColumnDescription(ColumnName, baseTableOrJoin.Concat(TableOrJoin), true);
		}

		public RenderedColumnDescription Render(IColumnRenderer renderer, JoinType joinType)
		{
			return new RenderedColumnDescription(TableOrJoin.Render(renderer, joinType), ColumnName);
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as ColumnDescription);
		}

		public bool Equals(ColumnDescription other)
		{
			// The column name compares ignoring case, like the table and join names.
			if (other == null) return false;
			return TableOrJoin.Equals(other.TableOrJoin) &&
				ColumnName.Equals(other.ColumnName, StringComparison.OrdinalIgnoreCase);
		}

		public override int GetHashCode()
		{
			return TableOrJoin.GetHashCode() ^ StringComparer.OrdinalIgnoreCase.GetHashCode(ColumnName);
		}
	}
}
