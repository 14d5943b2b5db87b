using IxlaNo.Data;
using System;
using System.Runtime.Serialization;

namespace IxlaNo.Tasks
{
	/// <summary>
	/// Selects tasks with insert dates within a range.
	/// </summary>
	[DataContract(Namespace = "http://ixlano.com")]
	public class TaskInsertedDateFilter : TaskFilter
	{
		/// <summary>
		/// Optional beginning date of the range.
		/// </summary>
		[DataMember]
		public DateTime? InsertedAfter { get; set; }

		/// <summary>
		/// Optional ending date of the range.
		/// </summary>
		[DataMember]
		public DateTime? InsertedBefore { get; set; }

		/// <summary>
		/// Constructs the filter.
		/// </summary>
		public TaskInsertedDateFilter() { }

		/// <summary>
		/// Constructs the filter.
		/// </summary>
		/// <param name="insertedAfter">Optional beginning date of the range.</param>
		/// <param name="insertedBefore">Optional ending date of the range.</param>
		public TaskInsertedDateFilter(DateTime? insertedAfter, DateTime? insertedBefore)
		{
			InsertedAfter = insertedAfter;
			InsertedBefore = insertedBefore;
		}

		/// <summary>
		/// Adds the SQL necessary to set the beginning and/or ending dates.
		/// </summary>
		/// <param name="builder">Tasks building SQL for querying or counting them.</param>
		public override void ProcessFilter(SqlBuilder builder)
		{
			// Either bound may be left null to leave that side of the range open; with both null
			// no condition is added.
			if (InsertedAfter != null)
			{
				// The bound is exclusive: a task inserted exactly at InsertedAfter is not
				// selected.
				builder.AddWhere(builder.PrimaryTableAlias, "inserteddate", InsertedAfter.Value, SqlComparisonOperator.GreaterThan);
			}

			if (InsertedBefore != null)
			{
				// Also exclusive, so equal bounds, such as both 10:00, select nothing.
				builder.AddWhere(builder.PrimaryTableAlias, "inserteddate", InsertedBefore.Value, SqlComparisonOperator.LessThan);
			}
		}
	}
}
