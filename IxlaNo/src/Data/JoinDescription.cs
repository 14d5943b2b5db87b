/*
 * Describes one join step from an existing table or join chain to a new table, so a chain nests
 * back to a TableDescription root. Render and RenderWithSubQuery work from the root outward,
 * adding each step to the renderer. RenderWithSubQuery moves into a sub-query renderer at the
 * first to-many step. Concat adds another chain that starts at this step's target table, and
 * Reverse rebuilds the chain in the opposite direction.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace IxlaNo.Data
{
	[DataContract(Namespace = "http://ixlano.com")]
	public class JoinDescription : ITableOrJoinDescription, IEquatable<JoinDescription>
	{
		/// <summary>
		/// Table and column pairs treated as unique, so a join onto them counts as to-one even
		/// though they are not the table's ID column.
		/// </summary>
		private static Tuple<string, string>[] _uniqueColumns = new[]
		{
			Tuple.Create("recordgroupmembers", "record_id"),
			Tuple.Create("activeusers", "user_id")
		};

		public JoinDescription(ITableOrJoinDescription existingTableOrJoin, string existingColumnName,
			string newTableName, string newIDColumnName, string newColumnName)
		{
			if (existingTableOrJoin == null) throw new ArgumentNullException("existingTableOrJoin");
			if (string.IsNullOrEmpty(existingColumnName)) throw new ArgumentNullException("existingColumnName");
			if (string.IsNullOrEmpty(newTableName)) throw new ArgumentNullException("newTableName");
			if (string.IsNullOrEmpty(newColumnName)) throw new ArgumentNullException("newColumnName");

			// A step that starts from the column the previous step just joined on can skip that
			// previous table, because its value equals the previous existing column. Example: on
			// A.x->(y)B, joining on y to C gives A.x->(newColumn)C.
			var existingJoin = existingTableOrJoin as JoinDescription;
			if (existingJoin != null && existingJoin.NewColumnName == existingColumnName)
			{
				ExistingTableOrJoin = existingJoin.ExistingTableOrJoin;
				ExistingColumnName = existingJoin.ExistingColumnName;
			}
			else
			{
				ExistingTableOrJoin = existingTableOrJoin;
				ExistingColumnName = existingColumnName;
			}
			NewTableName = newTableName;
			NewIDColumnName = newIDColumnName;
			NewColumnName = newColumnName;
		}

		[DataMember]
		public ITableOrJoinDescription ExistingTableOrJoin { get; private set; }

		[DataMember]
		public string ExistingColumnName { get; private set; }

		[DataMember]
		public string NewTableName { get; private set; }

		[DataMember]
		public string NewIDColumnName { get; private set; }

		[DataMember]
		public string NewColumnName { get; private set; }

		public override string ToString()
		{
			// Example: A.x->(y)B for a step from table A, column x, to table B, column y.
			return string.Format("{0}.{1}->({2}){3}", ExistingTableOrJoin, ExistingColumnName, NewColumnName, NewTableName);
		}

		public string Render(IColumnRenderer renderer, JoinType joinType)
		{
			// The existing chain is rendered first so its alias is known before this join is
			// attached to it.
			string existingTableAlias = ExistingTableOrJoin.Render(renderer, joinType);

			return AddJoinIfNotPresent(renderer, existingTableAlias, joinType);
		}

		public ITableOrJoinDescription GetFirstToManyJoin()
		{
			// Recurses toward the root before testing this step, so it returns the to-many step
			// nearest the root table, or null if there is none.
			var existingToManyJoinDescription = ExistingTableOrJoin.GetFirstToManyJoin();
			if (existingToManyJoinDescription != null) return existingToManyJoinDescription;
			if (IsToMany()) return this;
			return null;
		}

		public RenderWithSubQueryResult<T> RenderWithSubQuery<T>(ISubQueryColumnRenderer<T> renderer,
			RenderWithSubQueryResult<T> previousResult, bool isInitial, JoinType joinType,
			JoinType subQueryJoinType) where T : class, IColumnRenderer
		{
			// The inner chain is rendered first with isInitial false. A non-null SubQueryRenderer
			// in its result means the path is already inside a sub-query, so this step joins there
			// using subQueryJoinType.
			var result = ExistingTableOrJoin.RenderWithSubQuery(renderer, previousResult, false,
				joinType, subQueryJoinType);
			if (result.SubQueryRenderer != null)
				return new RenderWithSubQueryResult<T>(AddJoinIfNotPresent(result.SubQueryRenderer, result.TableAlias, subQueryJoinType), result);
			if (IsToMany())
			{
				var inSubQueryColumn = new RenderedColumnDescription(result.TableAlias, ExistingColumnName);
				var subQueryColumn = new RenderedColumnDescription(NewTableName, NewColumnName);
				// First sub-query condition: the existing column and the new table's column become
				// the link columns, and a sub-renderer is created on the new table.
				if (previousResult == null)
				{
					if (joinType != JoinType.Left) ExistingTableOrJoin.Render(renderer, JoinType.Left);
					return new RenderWithSubQueryResult<T>(NewTableName, inSubQueryColumn, subQueryColumn, renderer.CreateSubRenderer(NewTableName, NewColumnName));
				}
				else
				{
					// A later condition that reaches a to-many step must use the same link
					// columns, compared as RenderedColumnDescription values, or the two cannot
					// share one sub-query.
					if (previousResult.InSubQueryColumn == null || previousResult.SubQueryColumn == null)
					{
						throw new RenderWithSubqueryException("Cannot combine a sub-query with a direct condition");
					}
					if (previousResult.InSubQueryColumn != inSubQueryColumn)
					{
						throw CreateIncompatibleSubQueriesException(previousResult.InSubQueryColumn, inSubQueryColumn);
					}
					if (previousResult.SubQueryColumn != subQueryColumn)
					{
						throw CreateIncompatibleSubQueriesException(previousResult.SubQueryColumn, subQueryColumn);
					}
					return new RenderWithSubQueryResult<T>(NewTableName, previousResult);
				}
			}
			// There is no to-many step on this path, so the join is rendered directly. Only the
			// outermost call rejects it when an earlier condition already opened a sub-query.
			if (isInitial && previousResult != null && previousResult.SubQueryRenderer != null)
			{
				throw new RenderWithSubqueryException("Cannot combine a direct condition with a sub-query");
			}
			return new RenderWithSubQueryResult<T>(AddJoinIfNotPresent(renderer, result.TableAlias, joinType));
		}

		private string AddJoinIfNotPresent(IColumnRenderer renderer, string existingTableAlias, JoinType joinType)
		{
			return renderer.AddJoinIfNotPresent(existingTableAlias, ExistingColumnName, NewTableName, NewColumnName, IsToMany(), joinType);
		}

		private bool IsToMany()
		{
			// To-many unless the join lands on the new table's ID column or on a listed unique
			// column. Example: customers.id->(customer_id)orders, where the orders ID is order_id,
			// is to-many.
			return NewIDColumnName != NewColumnName && !IsUniqueColumn(NewTableName, NewColumnName);
		}

		private static Exception CreateIncompatibleSubQueriesException(RenderedColumnDescription previousColumn,
			RenderedColumnDescription currentColumn)
		{
			return new RenderWithSubqueryException("Cannot combine sub-queries acting on different tables or columns: {0}.{1}, {2}.{3}",
				previousColumn.TableAlias, previousColumn.ColumnName, currentColumn.TableAlias, currentColumn.ColumnName);
		}

		public ITableOrJoinDescription Concat(ITableOrJoinDescription otherTableOrJoin)
		{
			if (otherTableOrJoin == null) throw new ArgumentNullException("otherTableOrJoin");

			var otherTableOrJoinDescription = otherTableOrJoin as JoinDescription;
			if (otherTableOrJoinDescription != null)
			{
				// Recursion replaces the other chain's root with this step, then rebuilds each of
				// its steps on top. Example: A.x->(y)B concat B.z->(w)C gives A.x->(y)B.z->(w)C.
				return new JoinDescription(Concat(otherTableOrJoinDescription.ExistingTableOrJoin), otherTableOrJoinDescription.ExistingColumnName,
					otherTableOrJoinDescription.NewTableName, otherTableOrJoinDescription.NewIDColumnName, otherTableOrJoinDescription.NewColumnName);
			}
			var otherTableDescription = (TableDescription)otherTableOrJoin;
			if (otherTableDescription.TableName != NewTableName) throw new TableOrJoinConcatException(NewTableName, otherTableDescription.TableName);
			return this;
		}

		public ITableOrJoinDescription Reverse()
		{
			// The target table becomes the new root and the column roles swap at each step.
			// Example: A.x->(y)B.z->(w)C reverses to C.w->(z)B.y->(x)A.
			return ExistingTableOrJoin.Reverse(new TableDescription(NewTableName, NewIDColumnName), NewColumnName, ExistingColumnName);
		}

		public ITableOrJoinDescription Reverse(ITableOrJoinDescription existingTableOrJoin, string existingColumnName, string newColumnName)
		{
			// Middle step of Reverse: this step's table is added after the part already reversed,
			// then the walk goes on toward the old root.
			var newJoin = new JoinDescription(existingTableOrJoin, existingColumnName, NewTableName, NewIDColumnName, newColumnName);
			return ExistingTableOrJoin.Reverse(newJoin, NewColumnName, ExistingColumnName);
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as JoinDescription);
		}

		public bool Equals(ITableOrJoinDescription other)
		{
			return Equals(other as JoinDescription);
		}

		public bool Equals(JoinDescription other)
		{
			if (other == null) return false;
			return ExistingTableOrJoin.Equals(other.ExistingTableOrJoin) &&
				ExistingColumnName.Equals(other.ExistingColumnName, StringComparison.OrdinalIgnoreCase) &&
				NewTableName.Equals(other.NewTableName, StringComparison.OrdinalIgnoreCase) &&
				NewColumnName.Equals(other.NewColumnName, StringComparison.OrdinalIgnoreCase);
		}

		public override int GetHashCode()
		{
			// Hashes the same four parts Equals compares, ignoring NewIDColumnName, with
			// case-insensitive string hashes.
			return ExistingTableOrJoin.GetHashCode() ^
				StringComparer.OrdinalIgnoreCase.GetHashCode(ExistingColumnName) ^
				StringComparer.OrdinalIgnoreCase.GetHashCode(NewTableName) ^
				StringComparer.OrdinalIgnoreCase.GetHashCode(NewColumnName);
		}

		private static bool IsUniqueColumn(string tableName, string columnName)
		{
			return _uniqueColumns.Any(uc => string.Equals(uc.Item1, tableName, StringComparison.OrdinalIgnoreCase) && string.Equals(uc.Item2, columnName, StringComparison.OrdinalIgnoreCase));
		}
	}
}
