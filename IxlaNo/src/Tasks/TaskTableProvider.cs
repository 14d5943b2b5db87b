/*
 * Gives typed access to task tables by routing every operation through an ITaskManager.
 * GetTaskTable wraps the manager and an instance name in a ManagedTaskTable. GetMultipleNextTasks
 * converts instance-name-keyed parameters into handle-keyed ones for TTask, makes a single manager
 * call, and wraps the result by instance name.
 */
using System.ServiceModel;
using System.ServiceProcess;
using IxlaNo.Tasks.Configuration;
using IxlaNo.Tasks.Server;

namespace IxlaNo.Tasks
{
	public class TaskTableProvider : ITaskTableProvider
	{
		private readonly ITaskManager _taskManager;

		public TaskTableProvider(ITaskManager taskManager)
		{
			_taskManager = taskManager;
		}

		public ITaskTable<TTask> GetTaskTable<TTask>(string instanceName) where TTask : Task, new()
		{
			// A new wrapper is built on each call. Nothing is cached here.
			return new ManagedTaskTable<TTask>(_taskManager, instanceName);
		}

		public TasksByInstanceName<TTask> GetMultipleNextTasks<TTask>(NextTasksParametersByInstanceName nextTasksParametersByInstanceName) where TTask : Task, new()
		{
			var nextTasksParametersByHandle = NextTasksParametersByHandle.Create<TTask>(nextTasksParametersByInstanceName);
			return new TasksByInstanceName<TTask>(_taskManager.GetMultipleNextTasks(nextTasksParametersByHandle));
		}
	}
}
