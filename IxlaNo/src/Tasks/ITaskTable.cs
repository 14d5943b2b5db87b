/*
 * Typed view of one task table instance, identified by InstanceID and TaskTableHandle. It mirrors
 * the ITaskManager operations but needs no handle argument, and it passes TTask objects where the
 * service passes task IDs for retry and completion. Tasks are inserted, fetched in batches through
 * GetNextTasks, then marked complete or failed, and failed tasks can be retried or removed.
 */
namespace IxlaNo.Tasks
{
    public interface ITaskTable<TTask> where TTask : Task
    {
        int InstanceID { get; }

        TaskTableHandle TaskTableHandle { get; }

        void InsertManyTasks(TTask[] tasks);
        void InsertTask(TTask task);

        void RetryTask(TTask task);
        void RetryFailedTasks(params TaskFilter[] taskFilters);
        void RequeueCompletedTasks(params TaskFilter[] taskFilters);
        TTask[] GetNextTasks(int maxTasks);
        TTask[] GetNextTasks(int maxTasks, int maximumTaskPriority);

        /// <summary>
        /// Receives the whole task, whereas the service contract takes an ID and a log message.
        /// </summary>
        void MarkTaskComplete(TTask task);
        void MarkTaskFailed(TTask task);
        void MarkInProgressTasksReady();

        void RemoveAllFailedTasks();
        void RemoveFailedTasks(string logMessage);

        /// <summary>
        /// Inserting the related task identifiers can be done in
        /// a separate thread and it will not affect the queueing of the task
        /// for further processing.
        /// </summary>
        void InsertRelatedTaskIdentifiers(int taskID, string patientRecordAuthorityCode, string patientIdentifier,
            string encounterIdentifier);

        TTask PeekByID(int taskID);

        void Pause();
        void Unpause();
        void Pulse();
        bool IsPaused { get; }

        void Cleanup();

        void RefreshStatistics();
        TaskTableStatistics Statistics { get; }
        TaskTableRollUp GetRollUp();
        TaskTableRollUp GetArchiveRollUp();

        TTask[] PagedQueryTasks(TaskFilter[] filters, int startRowIndex, int maximumRows);
    }
}
