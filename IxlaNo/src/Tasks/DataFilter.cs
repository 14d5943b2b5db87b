using System.Runtime.Serialization;
using IxlaNo.Data;

namespace IxlaNo.Tasks
{
	/// <summary>
	/// Selects tasks of the given MatchType with the given Data.
	/// </summary>
	[DataContract(Namespace = "http://ixlano.com")]
	public class DataFilter : TaskFilter, ITextSearchFilter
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
		/// Constructs the DataFilter.
		/// </summary>
		/// <param name="filterByText">Text to use for matching.</param>
		/// <param name="matchType">Values for this parameter:  MatchType.Exact or MatchType.Like.</param>
		public DataFilter(string filterByText, MatchType matchType = MatchType.Exact)
		{
			FilterByText = filterByText;
			MatchType = matchType;
		}

		/// <summary>
		/// Adds the SQL necessary to match the text.
		/// </summary>
		/// <param name="builder">Tasks building SQL for querying or counting them.</param>
		public override void ProcessFilter(SqlBuilder builder)
		{
			// Exact matching is the default; the text is compared to the column as given, with no
			// pattern conversion.
			SqlComparisonOperator op = SqlComparisonOperator.Equal;
			var comparison = FilterByText;

			if (MatchType == MatchType.Like)
			{
				// Fuzzy text is converted to a LIKE pattern first, so the operator must switch to
				// Like with it or the pattern would be compared literally.
				comparison = new SqlRegExConverter().GetSqlRegEx(comparison);
				op = SqlComparisonOperator.Like;
			}

			// Only the single "data" column of the primary table is matched.
			builder.AddWhere(builder.PrimaryTableAlias, "data", comparison, op);
		}
	}
}
