/*
 * Hands out task tables and batch fetches that all go through one ITaskManager. GetTaskTable
 * creates a new wrapper on each call. GetMultipleNextTasks turns instance-name keys into handles
 * for TTask, asks the manager for tasks across all those tables in one call, and maps the result
 * back to instance names.
 */
using IxlaNo.Tracing;

namespace IxlaNo.Tasks
{
    public class TaskManagerTaskTableProvider : ITaskTableProvider
    {
        #region Fields

        ITaskManager _taskManager;

        #endregion

        #region Construction

        public TaskManagerTaskTableProvider(ITaskManager taskManager)
        {
            _taskManager = taskManager;
        }

        #endregion

        #region ITaskTableProvider Implementation

        public ITaskTable<TTask> GetTaskTable<TTask>(string instanceName) where TTask : Task, new()
        {
            return new TaskManagerClientInstanceTaskTable<TTask>(_taskManager, instanceName);
        }

        public TasksByInstanceName<TTask> GetMultipleNextTasks<TTask>(NextTasksParametersByInstanceName nextTasksParametersByInstanceName) where TTask : Task, new()
        {
            var handleBasedMap = NextTasksParametersByHandle.Create<TTask>(nextTasksParametersByInstanceName);
            return new TasksByInstanceName<TTask>(_taskManager.GetMultipleNextTasks(handleBasedMap));
        }

        #endregion

        #region Private Class

        /// <summary>
        /// Adds nothing to ManagedTaskTable; it only gives this provider its own table type.
        /// </summary>
        private class TaskManagerClientInstanceTaskTable<TTask> : ManagedTaskTable<TTask> where TTask : Task, new()
        {
            #region Construction

            public TaskManagerClientInstanceTaskTable(ITaskManager proxy, string instanceName) : base(proxy, instanceName)
            { }

            #endregion
        }

        #endregion
    }
}
