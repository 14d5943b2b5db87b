using System.Runtime.Serialization;
using IxlaNo.Data;

namespace IxlaNo.Tasks
{
	/// <summary>
	/// Selects tasks of the given MatchType with the given string searched for via a column.
	/// </summary>
	[DataContract(Namespace = "http://ixlano.com")]
	public abstract class IdentifiersColumnSearchTaskFilter : TaskFilter, ITextSearchFilter
	{
		/// <summary>
		/// The text used to match.
		/// </summary>
		[DataMember]
		public string FilterByText { get; set; }

		/// <summary>
		/// The type of match to find.
		/// </summary>
		[DataMember]
		public MatchType MatchType { get; set; }

		/// <summary>
		/// The join table to operate against.
		/// </summary>
		public string JoinTableName { get; set; }

		/// <summary>
		/// Constructs the filter.
		/// </summary>
		/// <param name="filterByText">Text to use for matching.</param>
		/// <param name="matchType">Values for this parameter:  MatchType.Exact or MatchType.Like.</param>
		protected IdentifiersColumnSearchTaskFilter(string filterByText, MatchType matchType = MatchType.Exact)
		{
			FilterByText = filterByText;
			MatchType = matchType;
		}

		/// <summary>
		/// Adds the SQL necessary to match the text.
		/// </summary>
		/// <param name="builder">Tasks building SQL for querying or counting them.</param>
		/// <param name="column">The name of the column to search.</param>
		protected void ProcessFilter(SqlBuilder builder, string column)
		{
			// Several identifier filters on one builder share the join table, so it is joined
			// once, on task_id to the primary table's id, and later filters reuse it.
			if (!builder.CheckForExistingTable(JoinTableName))
			{
				// JoinTableName is not set by the constructor, so a derived filter must assign it
				// before this runs.
				builder.AddJoin(JoinTableName, builder.PrimaryTableAlias, "task_id", "id");
			}

			SqlComparisonOperator op = SqlComparisonOperator.Equal;
			var comparison = FilterByText;

			// Fuzzy text is converted to a LIKE pattern and the operator switches with it; the two
			// must change together.
			if (MatchType == MatchType.Like)
			{
				comparison = new SqlRegExConverter().GetSqlRegEx(comparison);
				op = SqlComparisonOperator.Like;
			}

			// The condition goes against the joined table, not the primary alias.
			builder.AddWhere(JoinTableName, column, comparison, op);
		}
	}
}
