using System;
using System.Runtime.Serialization;

namespace IxlaNo.Tasks
{
	/// <summary>
	/// Stores counts on tasks that have been added.
	/// </summary>
	[DataContract(Namespace = "http://ixlano.com")]
	public class TaskTableStatistics
	{
		/// <summary>
		/// Constructs the object.
		/// </summary>
		public TaskTableStatistics()
		{
			// The initial capacities only presize the lists; they do not cap how many timestamps
			// are kept.
			CompletedTasksTimestamps = new System.Collections.Generic.List<DateTime>(500);
			FailedTasksTimestamps = new System.Collections.Generic.Dictionary<int, DateTime>(50);
		}

		/// <summary>
		/// Constructs the object given another one.
		/// </summary>
		/// <param name="other">The values to set this object to.</param>
		public TaskTableStatistics(TaskTableStatistics other) : this()
		{
			// Only the four counts are copied; completion timings, dates and both timestamp
			// collections start empty or null in the copy.
			ReadyCount = other.ReadyCount;
			InProgressCount = other.InProgressCount;
			FailedCount = other.FailedCount;
			CurrentRetries = other.CurrentRetries;
		}

		/// <summary>
		/// The number tasks that are ready for processing.
		/// </summary>
		[DataMember]
		public int ReadyCount { get; set; }
		/// <summary>
		/// The number tasks that are currently being processed.
		/// </summary>
		[DataMember]
		public int InProgressCount { get; set; }
		/// <summary>
		/// The number tasks that have failed.
		/// </summary>
		[DataMember]
		public int FailedCount { get; set; }
		/// <summary>
		/// The total number of tasks that have failed but have been retried.
		/// </summary>
		[DataMember]
		public int CurrentRetries { get; set; }

		/// <summary>
		/// The number of successfully completed tasks.
		/// </summary>
		[DataMember]
		public int? CompletedCount { get; set; }
		/// <summary>
		/// The number of milliseconds spent completing all successful tasks.
		/// </summary>
		[DataMember]
		public long? CompletedProcessingTimeInMilliseconds { get; set; }
		/// <summary>
		/// The average number of milliseconds spent completing one successful tasks.
		/// </summary>
		[DataMember]
		public int? AverageProcessingTimeInMilliseconds { get; set; }
		/// <summary>
		/// The number of milliseconds spent completing the longest successful tasks.
		/// </summary>
		[DataMember]
		public int? LongestProcessingTimeInMilliseconds { get; set; }
		/// <summary>
		/// The number of milliseconds spent completing the shortest successful tasks.
		/// </summary>
		[DataMember]
		public int? ShortestProcessingTimeInMilliseconds { get; set; }

		/// <summary>
		/// The date when the last task completed (regardless of success).
		/// </summary>
		[DataMember]
		public DateTimeOffset? LastCompletedTaskDate { get; set; }

		/// <summary>
		/// Timestamps of when tasks have completed without error.
		/// </summary>
		public System.Collections.Generic.List<DateTime> CompletedTasksTimestamps { get; private set; }

		/// <summary>
		/// Timestamps of when tasks have completed with an error.
		/// </summary>
		public System.Collections.Generic.Dictionary<int, DateTime> FailedTasksTimestamps { get; private set; }
	}

	/// <summary>
	/// Describes the ready tasks completed at the given number of minutes before now.
	/// </summary>
	[DataContract(Namespace = "http://ixlano.com")]
	public class TaskTableStatisticsDelta
	{
		/// <summary>
		/// The number of minutes prior to now.
		/// </summary>
		[DataMember]
		public int Minutes { get; set; }

		/// <summary>
		/// The status of the tasks completed.
		/// </summary>
		[DataMember]
		public TaskStatus Status { get; set; }

		/// <summary>
		/// The number of tasks completed.
		/// </summary>
		[DataMember]
		public int Count { get; set; }
	}

	/// <summary>
	/// Summarizes the number of tasks completed for the given status and log message.
	/// </summary>
	[DataContract(Namespace = "http://ixlano.com")]
	public class TaskTableRollUpItem
	{
		/// <summary>
		/// The status of the task.
		/// </summary>
		[DataMember]
		public TaskStatus Status { get; set; }
		/// <summary>
		/// The number of tasks.
		/// </summary>
		[DataMember]
		public int Count { get; set; }
		/// <summary>
		/// The log message.
		/// </summary>
		[DataMember]
		public string LogMessage { get; set; }
	}

	/// <summary>
	/// Provides detailed information about a task table for monitoring purposes.
	/// </summary>
	[DataContract(Namespace = "http://ixlano.com")]
	public class TaskTableMonitoringInfo
	{
		/// <summary>
		/// Gets a string, typically the friendly name.
		/// </summary>
		/// <returns>A string.</returns>
		public override string ToString()
		{
			// Returns null when FriendlyName has not been set.
			return FriendlyName;
		}

		/// <summary>
		/// Task table handle extracted from this information.
		/// </summary>
		public TaskTableHandle CreateTaskTableHandle()
		{
			// Only the task and instance names go into the handle; InstanceID and the counts are
			// not carried over.
			return new TaskTableHandle
			{
				TaskName = TaskName,
				InstanceName = InstanceName
			};
		}

		/// <summary>
		/// The friendly name of the task table.
		/// </summary>
		[DataMember]
		public string FriendlyName { get; set; }
		/// <summary>
		/// The name of the process that processes the associated task table.
		/// </summary>
		[DataMember]
		public string TaskName { get; set; }
		/// <summary>
		/// An optional name to identify different instances of a process that processes the table.
		/// </summary>
		[DataMember]
		public string InstanceName { get; set; }
		/// <summary>
		/// The number of tasks that are ready for processing.
		/// </summary>
		[DataMember]
		public int ReadyCount { get; set; }
		/// <summary>
		/// The number of tasks that are being processed.
		/// </summary>
		[DataMember]
		public int InProgressCount { get; set; }
		/// <summary>
		/// The number of tasks that have failed.
		/// </summary>
		[DataMember]
		public int FailedCount { get; set; }
		/// <summary>
		/// Whether or not the process should pause submitting tasks for processing.
		/// </summary>
		[DataMember]
		public bool IsPaused { get; set; }
		/// <summary>
		/// The record id of the task table service in the database.
		/// </summary>
		[DataMember]
		public int InstanceID { get; set; }
		/// <summary>
		/// The number of tasks that had previously failed.
		/// </summary>
		[DataMember]
		public int CurrentRetries { get; set; }
		/// <summary>
		/// Whether or not tasks can be searched by local identifier.
		/// </summary>
		[DataMember]
		public bool SupportsFindByIdentifiers { get; set; }
		/// <summary>
		/// Any explanation for the current state of the task table.
		/// </summary>
		[DataMember]
		public string Comments { get; set; }
		/// <summary>
		/// The user id that most recently paused or unpaused the process.
		/// </summary>
		[DataMember]
		public Guid? LastPausedUnpausedByUserID { get; set; }
		/// <summary>
		/// The date when the process was last paused or unpaused.
		/// </summary>
		[DataMember]
		public DateTimeOffset? LastPausedUnpausedDate { get; set; }
		/// <summary>
		/// The number of tasks that recently completed on minute deltas from the current time.
		/// </summary>
		[DataMember]
		public TaskTableStatisticsDelta[] ProcessedTasksDeltas { get; set; }

		/// <summary>
		/// The number of successfully completed tasks.
		/// </summary>
		[DataMember]
		public int? CompletedCount { get; set; }
		/// <summary>
		/// The number of milliseconds spent completing the shortest successful tasks.
		/// </summary>
		[DataMember]
		public int? ShortestProcessingTimeInMilliseconds { get; set; }
		/// <summary>
		/// The average number of milliseconds spent completing one successful tasks.
		/// </summary>
		[DataMember]
		public int? AverageProcessingTimeInMilliseconds { get; set; }
		/// <summary>
		/// The number of milliseconds spent completing the longest successful tasks.
		/// </summary>
		[DataMember]
		public int? LongestProcessingTimeInMilliseconds { get; set; }

		/// <summary>
		/// The date when the last task completed (regardless of success).
		/// </summary>
		[DataMember]
		public DateTimeOffset? LastCompletedTaskDate { get; set; }
	}

	/// <summary>
	/// An attribute which indicates the implementing service has the capability to process tasks which
	/// do not correspond to a local patient or encounter id.
	/// </summary>
	[System.AttributeUsage(System.AttributeTargets.Class)]
	public sealed class SupportsFindByIdentifiersTaskTableAttribute : Attribute
	{
	}

	/// <summary>
	/// An attribute which indicates the implementing service creates new external tasks using information derived from the task.
	/// </summary>
	[System.AttributeUsage(System.AttributeTargets.Class)]
	public sealed class DemultiplexingTaskTableAttribute : Attribute
	{
	}
}
