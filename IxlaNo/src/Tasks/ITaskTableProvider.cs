/*
 * Resolves typed task tables by instance name, and fetches next tasks for several named instances
 * in one call.
 */
namespace IxlaNo.Tasks
{
    public interface ITaskTableProvider
    {
        ITaskTable<TTask> GetTaskTable<TTask>(string instanceName) where TTask : Task, new();
        TasksByInstanceName<TTask> GetMultipleNextTasks<TTask>(NextTasksParametersByInstanceName nextTasksParametersByInstanceName)
            where TTask : Task, new();
    }
}
