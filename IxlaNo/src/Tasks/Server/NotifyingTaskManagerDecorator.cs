/*
 * Passes every ITaskManager call through to a wrapped manager and adds one behaviour: after a
 * single or batched insert returns, it raises TaskInserted. Every other member forwards its
 * arguments and result unchanged and raises no event. The only state is the inner manager and the
 * event's subscribers.
 */
using System;

namespace IxlaNo.Tasks.Server
{
    public class NotifyingTaskManagerDecorator : ITaskManager
    {
        /// <summary>
        /// Assigned only in the constructor, so every call made through this decorator reaches the
        /// same inner manager.
        /// </summary>
        private ITaskManager _taskManager;

        public NotifyingTaskManagerDecorator(ITaskManager taskManager)
        {
            _taskManager = taskManager;
        }

        /// <summary>
        /// Raised with this decorator as sender and empty EventArgs, after the inner insert
        /// returns. Handlers run on the inserting thread before InsertTask or InsertManyTasks
        /// returns to its caller.
        /// </summary>
        public event EventHandler TaskInserted;

        public void InsertTask(Task task)
        {
            // The inner call comes first, so if it throws, the exception propagates and no event
            // fires.
            _taskManager.InsertTask(task);
            OnTaskInserted();
        }

        public void InsertManyTasks(Task[] tasks)
        {
            // Fires one event per batch, not one per task. It fires even for an empty array, as
            // long as the inner call returns.
            _taskManager.InsertManyTasks(tasks);
            OnTaskInserted();
        }

        /// <summary>
        /// Fetching tasks raises no event, and both overloads forward their arguments unchanged.
        /// </summary>
        public Task[] GetNextTasks(TaskTableHandle taskTableHandle, int maxTasks)
        {
            return _taskManager.GetNextTasks(taskTableHandle, maxTasks);
        }
        public Task[] GetNextTasks(TaskTableHandle taskTableHandle, int maxTasks, int maximumTaskPriority)
        {
            return _taskManager.GetNextTasks(taskTableHandle, maxTasks, maximumTaskPriority);
        }

        /// <summary>
        /// The whole batch of per-handle parameters goes to the inner manager in a single call; it
        /// is not split per handle here.
        /// </summary>
        public TasksByHandle GetMultipleNextTasks(NextTasksParametersByHandle nextTasksParametersByHandle)
        {
            return _taskManager.GetMultipleNextTasks(nextTasksParametersByHandle);
        }

        /// <summary>
        /// Status changes such as completion or failure raise no event; only the two insert methods
        /// call OnTaskInserted.
        /// </summary>
        public void MarkTaskComplete(TaskTableHandle taskTableHandle, int taskID, string logMessage)
        {
            _taskManager.MarkTaskComplete(taskTableHandle, taskID, logMessage);
        }

        public void RemoveAllFailedTasks(TaskTableHandle taskTableHandle)
        {
            _taskManager.RemoveAllFailedTasks(taskTableHandle);
        }

        public void RemoveFailedTasks(TaskTableHandle taskTableHandle, string logMessage)
        {
            _taskManager.RemoveFailedTasks(taskTableHandle, logMessage);
        }

        public void RemoveTaskTableInstance(TaskTableHandle taskTableHandle)
        {
            _taskManager.RemoveTaskTableInstance(taskTableHandle);
        }

        public void MarkTaskFailed(TaskTableHandle taskTableHandle, int taskID, string logMessage)
        {
            _taskManager.MarkTaskFailed(taskTableHandle, taskID, logMessage);
        }

        public void MarkInProgressTasksReady(TaskTableHandle taskTableHandle)
        {
            _taskManager.MarkInProgressTasksReady(taskTableHandle);
        }

        /// <summary>
        /// Retrying or requeueing puts existing tasks back into play inside the inner manager, yet
        /// it is not reported through TaskInserted.
        /// </summary>
        public void RetryTask(TaskTableHandle taskTableHandle, int taskID)
        {
            _taskManager.RetryTask(taskTableHandle, taskID);
        }

        public void RetryFailedTasks(TaskTableHandle taskTableHandle, params TaskFilter[] taskFilters)
        {
            _taskManager.RetryFailedTasks(taskTableHandle, taskFilters);
        }

        public void RequeueCompletedTasks(TaskTableHandle taskTableHandle, params TaskFilter[] taskFilters)
        {
            _taskManager.RequeueCompletedTasks(taskTableHandle, taskFilters);
        }

        /// <summary>
        /// Read-only lookups, statistics and roll-ups below are plain pass-throughs, including the
        /// optional date bounds, which reach the inner manager even when null.
        /// </summary>
        public Task PeekByID(TaskTableHandle taskTableHandle, int taskID)
        {
            return _taskManager.PeekByID(taskTableHandle, taskID);
        }

        public void InsertRelatedTaskIdentifiers(TaskTableHandle taskTableHandle, int taskID,
            string patientRecordAuthorityCode, string patientIdentifier, string encounterIdentifier)
        {
            _taskManager.InsertRelatedTaskIdentifiers(taskTableHandle, taskID,
                patientRecordAuthorityCode, patientIdentifier, encounterIdentifier);
        }

        public TaskTableMonitoringInfo[] GetTaskTableInfos()
        {
            return _taskManager.GetTaskTableInfos();
        }

        public TaskTableStatistics GetStatistics(TaskTableHandle taskTableHandle)
        {
            return _taskManager.GetStatistics(taskTableHandle);
        }

        public TaskTableRollUp GetRollUp(TaskTableHandle taskTableHandle)
        {
            return _taskManager.GetRollUp(taskTableHandle);
        }

        public TaskTableRollUp GetRollUp(TaskTableHandle taskTableHandle, DateTime? insertedAfter, DateTime? insertedBefore)
        {
            return _taskManager.GetRollUp(taskTableHandle, insertedAfter, insertedBefore);
        }

        public TaskTableRollUp GetArchiveRollUp(TaskTableHandle taskTableHandle)
        {
            return _taskManager.GetArchiveRollUp(taskTableHandle);
        }

        public TaskTableRollUp GetArchiveRollUp(TaskTableHandle taskTableHandle, DateTime? insertedAfter, DateTime? insertedBefore)
        {
            return _taskManager.GetArchiveRollUp(taskTableHandle, insertedAfter, insertedBefore);
        }

        public void RefreshStatistics(TaskTableHandle taskTableHandle)
        {
            _taskManager.RefreshStatistics(taskTableHandle);
        }

        /// <summary>
        /// Each Pause and Unpause overload, with or without a user ID, maps to the matching inner
        /// overload. No pause state is kept here, so IsPaused always asks the inner manager.
        /// </summary>
        public void Pause(TaskTableHandle taskTableHandle)
        {
            _taskManager.Pause(taskTableHandle);
        }

        public void Pause(TaskTableHandle taskTableHandle, Guid userID)
        {
            _taskManager.Pause(taskTableHandle, userID);
        }
        
        public void Unpause(TaskTableHandle taskTableHandle)
        {
            _taskManager.Unpause(taskTableHandle);
        }

        public void Unpause(TaskTableHandle taskTableHandle, Guid userID)
        {
            _taskManager.Unpause(taskTableHandle, userID);
        }

        public void Pulse(TaskTableHandle taskTableHandle)
        {
            _taskManager.Pulse(taskTableHandle);
        }

        public void Cleanup(TaskTableHandle taskTableHandle)
        {
            _taskManager.Cleanup(taskTableHandle);
        }


        /// <summary>
        /// The three paging overloads forward every argument in order, so the rules for row index,
        /// page size and archive filters belong to the inner manager.
        /// </summary>
        public Task[] PagedQueryTasks(TaskTableHandle taskTableHandle, TaskFilter[] filters, int startRowIndex, int maximumRows)
        {
            return _taskManager.PagedQueryTasks(taskTableHandle, filters,  startRowIndex,  maximumRows);
        }

        public Task[] PagedQueryTasks(TaskTableHandle taskTableHandle, TaskFilter[] filters, int startRowIndex, int maximumRows,
            bool orderByReverseChronological)
        {
            return _taskManager.PagedQueryTasks(taskTableHandle, filters, startRowIndex, maximumRows, orderByReverseChronological);
        }

        public Task[] PagedQueryTasks(TaskTableHandle taskTableHandle, TaskFilter[] filters, int startRowIndex, int maximumRows,
            bool orderByReverseChronological, bool includeArchivedTasks, TaskFilter[] archiveRelatedFilters)
        {
            return _taskManager.PagedQueryTasks(taskTableHandle, filters, startRowIndex, maximumRows,
                                                orderByReverseChronological, includeArchivedTasks, 
                                                archiveRelatedFilters);
        }

        public bool IsPaused(TaskTableHandle taskTableHandle)
        {
            return _taskManager.IsPaused(taskTableHandle);
        }

        /// <summary>
        /// Registering and unregistering demultiplexing outputs is forwarded as well, and this
        /// decorator keeps no copy of those registrations.
        /// </summary>
        public void RegisterDemultiplexingOutput(TaskTableHandle taskTableHandle)
        {
            _taskManager.RegisterDemultiplexingOutput(taskTableHandle);
        }

        public void UnregisterDemultiplexingOutput(TaskTableHandle taskTableHandle)
        {
            _taskManager.UnregisterDemultiplexingOutput(taskTableHandle);
        }

        public void UpdateQueueComments(TaskTableHandle taskTableHandle, string comments)
        {
            _taskManager.UpdateQueueComments(taskTableHandle, comments);
        }

        /// <summary>
        /// With no subscribers the null check skips the call, so an insert succeeds whether or not
        /// anyone is listening.
        /// </summary>
        private void OnTaskInserted()
        {
            if (TaskInserted != null)
            {
                TaskInserted(this, new EventArgs());
            }
        }
    }
}
