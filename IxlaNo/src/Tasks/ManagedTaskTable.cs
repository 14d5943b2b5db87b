/*
 * Presents one task table, identified by a handle built from the task type and an instance name,
 * as a typed ITaskTable by forwarding each operation to a shared ITaskManager along with that
 * handle. No task state is kept here. Inserts first stamp every task with the handle's instance
 * name, and reads convert the manager's base Task results back to TTask.
 */
using IxlaNo.Data;

namespace IxlaNo.Tasks
{
    public class ManagedTaskTable<TTask> : ITaskTable<TTask> where TTask : Task, new()
    {
        ITaskManager _manager;
        TaskTableHandle _taskTableHandle;

        public ManagedTaskTable(ITaskManager manager, string instanceName)
        {
            _manager = manager;
            // The handle is fixed at construction, so every call made through this instance
            // targets the same table.
            _taskTableHandle = new TaskTableHandle(typeof(TTask), instanceName);
        }

        public int InstanceID
        {
            // The instance number is not available through this wrapper, so reading it always
            // throws NotSupportedException.
            get { throw new System.NotSupportedException(); }
        }

        public TaskTableHandle TaskTableHandle
        {
            get { return _taskTableHandle; }
        }

        public void InsertManyTasks(TTask[] tasks)
        {
            // Each task's InstanceName is overwritten so the manager files it under this table,
            // even if the caller set another name.
            foreach (var task in tasks)
                task.InstanceName = _taskTableHandle.InstanceName;

            _manager.InsertManyTasks(tasks);
        }

        public void RetryTask(TTask task)
        {
            // task.ID.Value throws InvalidOperationException for a task that was never inserted,
            // since its ID is still null. The same holds for MarkTaskComplete and MarkTaskFailed.
            _manager.RetryTask(_taskTableHandle, task.ID.Value);
        }

        public void RetryFailedTasks(params TaskFilter[] tasks)
        {
            _manager.RetryFailedTasks(_taskTableHandle, tasks);
        }

        public void RequeueCompletedTasks(params TaskFilter[] tasks)
        {
            _manager.RequeueCompletedTasks(_taskTableHandle, tasks);
        }

        public void InsertTask(TTask task)
        {
            task.InstanceName = _taskTableHandle.InstanceName;
            _manager.InsertTask(task);
        }

        public TTask[] GetNextTasks(int maxTasks)
        {
            // The cast uses as, so any returned element that is not a TTask becomes null in the
            // array instead of throwing.
            return System.Array.ConvertAll(_manager.GetNextTasks(_taskTableHandle, maxTasks), task => task as TTask);
        }

        public TTask[] GetNextTasks(int maxTasks, int maximumTaskPriority)
        {
            return System.Array.ConvertAll(_manager.GetNextTasks(_taskTableHandle, maxTasks, maximumTaskPriority), task => task as TTask);
        }

        public TTask PeekByID(int taskID)
        {
            // Null when the manager returns nothing or returns an object of another task type.
            return _manager.PeekByID(_taskTableHandle, taskID) as TTask;
        }

        public void MarkTaskComplete(TTask task)
        {
            // The task's current LogMessage is passed along with the completion, so any text set
            // during processing is sent with it.
            _manager.MarkTaskComplete(_taskTableHandle, task.ID.Value, task.LogMessage);
        }

        public void MarkTaskFailed(TTask task)
        {
            _manager.MarkTaskFailed(_taskTableHandle, task.ID.Value, task.LogMessage);
        }

        public void MarkInProgressTasksReady()
        {
            _manager.MarkInProgressTasksReady(_taskTableHandle);
        }

        public void RemoveAllFailedTasks()
        {
            _manager.RemoveAllFailedTasks(_taskTableHandle);
        }

        public void RemoveFailedTasks(string logMessage)
        {
            _manager.RemoveFailedTasks(_taskTableHandle, logMessage);
        }

        public void InsertRelatedTaskIdentifiers(int taskID, string patientRecordAuthorityCode, string patientIdentifier, string encounterIdentifier)
        {
            _manager.InsertRelatedTaskIdentifiers(_taskTableHandle, taskID, patientRecordAuthorityCode, patientIdentifier, encounterIdentifier);
        }

        public TaskTableStatistics Statistics
        {
            // Each read makes a fresh call to the manager, and nothing is cached here.
            get { return _manager.GetStatistics(_taskTableHandle); }
        }

        public void Pause()
        {
            _manager.Pause(_taskTableHandle);
        }

        public void Unpause()
        {
            _manager.Unpause(_taskTableHandle);
        }

        public void Pulse()
        {
            _manager.Pulse(_taskTableHandle);
        }

        public void Cleanup()
        {
            _manager.Cleanup(_taskTableHandle);
        }

        public void RefreshStatistics()
        {
            _manager.RefreshStatistics(_taskTableHandle);
        }

        public TaskTableRollUp GetRollUp()
        {
            return _manager.GetRollUp(_taskTableHandle);
        }

        public TaskTableRollUp GetArchiveRollUp()
        {
            return _manager.GetArchiveRollUp(_taskTableHandle);
        }

        public TTask[] PagedQueryTasks(TaskFilter[] filters, int startRowIndex, int maximumRows)
        {
            // Row indexes start at 1, so a first page begins at startRowIndex 1, and zero or a
            // negative value throws. A maximumRows of 0 is accepted.
            if (startRowIndex < 1)
                throw new System.ArgumentException("startRowIndex must be 1 or more");
            if (maximumRows < 0)
                throw new System.ArgumentException(nameof(maximumRows));

            var taskList = new System.Collections.Generic.List<TTask>();
            foreach (var task in _manager.PagedQueryTasks(_taskTableHandle, filters, startRowIndex, maximumRows))
            {
                var typedTask = task as TTask;
                // Unlike GetNextTasks, a result of the wrong type here is treated as an error and
                // aborts the whole query.
                if (typedTask == null)
                    throw new System.InvalidOperationException();
                taskList.Add(typedTask);
            }

            return taskList.ToArray();
        }

        public bool IsPaused
        {
            get { return _manager.IsPaused(_taskTableHandle); }
        }
    }
}
