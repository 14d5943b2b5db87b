/*
 * Holds the task dispatcher settings read from configuration and hands out the entry for a task.
 * When no entry matches, it builds one with default values instead.
 */
namespace IxlaNo.Tasks.Configuration
{
	using System;
	using System.Configuration;
	using System.Xml.Serialization;
	using IxlaNo.Configuration;
	using System.Linq;


	public class TaskConfiguration
	{
		[XmlArrayItem("TaskDispatcher")]
		public TaskDispatcherConfigurationCollection TaskDispatchers { get; set; }

		public TaskDispatcherConfiguration GetTaskDispatcherConfiguration(TaskTableHandle taskTableHandle)
		{
			if (TaskDispatchers.Contains(taskTableHandle))
			{
				return TaskDispatchers[taskTableHandle];
			}
			else
			{
				return new TaskDispatcherConfiguration()
				{
					TaskName = taskTableHandle.TaskName,
					InstanceName = taskTableHandle.InstanceName
				};
			}
		}

		public TaskDispatcherConfiguration GetSingleTaskDispatcherConfiguration(Type taskType)
		{
			// Matches on task name alone, so SingleOrDefault throws if two entries share that
			// name; a missing entry is built with the singleton instance name.
			var config = TaskDispatchers.SingleOrDefault(s => s.TaskName == taskType.Name);
			if (config == null)
			{
				config = new TaskDispatcherConfiguration();
				config.TaskName = taskType.Name;
				config.InstanceName = Task.SingletonInstanceName;
			}
			return config;
		}
	}

}
