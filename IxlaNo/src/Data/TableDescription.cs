/*
 * Root of a join chain: a table name and its ID column. Rendering it sets the renderer's primary
 * table and never starts a sub-query. Concat and Reverse use it as the point where a chain of
 * JoinDescription objects is joined onto or turned round. Equality and hashing use only the table
 * name, ignoring case.
 */
using System.Runtime.Serialization;
using System;

namespace IxlaNo.Data
{
	[DataContract(Namespace = "http://ixlano.com")]
	public class TableDescription : ITableOrJoinDescription, IEquatable<TableDescription>
	{
		public TableDescription(string tableName, string idColumnName)
		{
			if (string.IsNullOrEmpty(tableName)) throw new ArgumentNullException("tableName");

			TableName = tableName;
			// The ID column is not checked and may be null or empty.
			IDColumnName = idColumnName;
		}

		[DataMember]
		public string TableName { get; private set; }

		[DataMember]
		public string IDColumnName { get; private set; }

		public override string ToString()
		{
			return TableName;
		}

		public string Render(IColumnRenderer renderer, JoinType joinType)
		{
			return renderer.SetPrimaryTableName(TableName);
		}

		public ITableOrJoinDescription GetFirstToManyJoin()
		{
			return null;
		}

		public RenderWithSubQueryResult<T> RenderWithSubQuery<T>(ISubQueryColumnRenderer<T> renderer, RenderWithSubQueryResult<T> previousResult,
			bool isInitial, JoinType joinType, JoinType subQueryJoinType) where T : class, IColumnRenderer
		{
			// isInitial marks the outermost call. A plain table condition that follows one that
			// opened a sub-query is rejected.
			if (isInitial && previousResult != null && previousResult.SubQueryRenderer != null)
			{
				throw new RenderWithSubqueryException("Cannot combine a direct condition with a sub-query");
			}
			return new RenderWithSubQueryResult<T>(Render(renderer, joinType));
		}

		public ITableOrJoinDescription Concat(ITableOrJoinDescription otherTableOrJoin)
		{
			if (otherTableOrJoin == null) throw new ArgumentNullException("otherTableOrJoin");

			var otherTable = otherTableOrJoin;
			// Walks the other chain back to its root table, whose name must match this one
			// exactly, with case counted. The other chain then already starts here and is returned
			// unchanged.
			while (!(otherTable is TableDescription))
			{
				otherTable = ((JoinDescription)otherTable).ExistingTableOrJoin;
			}
			var otherTableDescription = (TableDescription)otherTable;
			if (otherTableDescription.TableName != TableName) throw new TableOrJoinConcatException(TableName, otherTableDescription.TableName);

			return otherTableOrJoin;
		}

		public ITableOrJoinDescription Reverse()
		{
			return this;
		}

		/// <summary>
		/// Last step of JoinDescription.Reverse: this table becomes the final target of the
		/// reversed chain, joined from the given chain.
		/// </summary>
		public ITableOrJoinDescription Reverse(ITableOrJoinDescription existingTableOrJoin, string existingColumnName, string newColumnName)
		{
			return new JoinDescription(existingTableOrJoin, existingColumnName, TableName, IDColumnName, newColumnName);
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as TableDescription);
		}

		public bool Equals(ITableOrJoinDescription other)
		{
			return Equals(other as TableDescription);
		}

		public bool Equals(TableDescription other)
		{
			if (other == null) return false;
			return TableName.Equals(other.TableName, StringComparison.OrdinalIgnoreCase);
		}

		public override int GetHashCode()
		{
			return StringComparer.OrdinalIgnoreCase.GetHashCode(TableName);
		}
	}
}
