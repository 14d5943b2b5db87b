/*
 * Table contract in the server namespace, working with base Task objects and integer task IDs.
 * Besides queueing, it exposes pause state together with the user and time of the last pause or
 * unpause, instance comments, removal of archived tasks by date, statistics deltas, and roll-ups
 * with optional inserted-date bounds.
 */
#region
using System;
#endregion

namespace IxlaNo.Tasks.Server
{
    public interface ITaskTable
    {
        int InstanceID { get; }
        TaskTableHandle TaskTableHandle { get; }

        void InsertManyTasks(Task[] tasks);
        void InsertTask(Task task);

        void RetryTask(int taskID);
        void RetryFailedTasks(TaskFilter[] taskFilters);
        void RequeueCompletedTasks(TaskFilter[] taskFilters);

        /// <summary>
        /// This is the only GetNextTasks signature here, so callers must always supply a maximum
        /// priority.
        /// </summary>
        Task[] GetNextTasks(int maxTasks, int maximumTaskPriority);

        void MarkTaskComplete(int taskID, string logMessage);
        void MarkTaskFailed(int taskID, string logMessage);
        void MarkInProgressTasksReady();
        void RemoveAllFailedTasks();
        void RemoveFailedTasks(string logMessage);
        void RemoveTasks(TaskFilter[] taskFilters);
        void RemoveInstance();

        Task PeekByID(int taskID);

        void InsertRelatedTaskIdentifiers(int taskID, string patientRecordAuthorityCode, string patientIdentifier,
            string encounterIdentifier);

        void Pause();
        void Pause(Guid userID);
        void Unpause();
        void Unpause(Guid userID);
        void Pulse();
        bool IsPaused { get; }

        /// <summary>
        /// Settable per table, unlike most members, which are read-only or set through methods.
        /// </summary>
        bool SupportsFindByIdentifiers { get; set; }

        void UpdateInstanceComments(string comments);
        string InstanceComments { get; }
        /// <summary>
        /// Both values are nullable, so they can be empty when no pause or unpause has been
        /// recorded.
        /// </summary>
        Guid? LastPausedUnpausedByUserID { get; }
        DateTimeOffset? LastPausedUnpausedDate { get; }

        void Cleanup();
        void RemoveArchivedTasks(DateTime oldestAllowedDate);

        void RefreshStatistics();
        TaskTableStatistics Statistics { get; }
        TaskTableStatisticsDelta[] GenerateProcessingStatistics();

        TaskTableRollUp GetRollUp();
        TaskTableRollUp GetRollUp(DateTime? insertedAfter, DateTime? insertedBefore);
        TaskTableRollUp GetArchiveRollUp();
        TaskTableRollUp GetArchiveRollUp(DateTime? insertedAfter, DateTime? insertedBefore);

        Task[] PagedQueryTasks(TaskFilter[] filters, int startRowIndex, int maximumRows);
        Task[] PagedQueryTasks(TaskFilter[] filters, int startRowIndex, int maximumRows, bool orderReverseChronological);
        Task[] PagedQueryTasks(TaskFilter[] filters, int startRowIndex, int maximumRows, bool orderReverseChronological,
            bool includeArchivedTasks, TaskFilter[] archiveRelatedFilters);
    }
}
