namespace IxlaNo.Data
{
	public interface IColumnRenderer
	{
		string SetPrimaryTableName( string tableName );
		/// <summary>
		/// Returns the alias of the joined table and adds the join only if it is not already there.
		/// </summary>
		string AddJoinIfNotPresent(
			string existingTableAlias,
			string onExistingTableColumn,
			string newTableName,
			string onNewTableColumn,
			bool isToMany, // if isToMany is false, then we're choosing an ordinal column, only choose first
			JoinType joinType );
	}
}
