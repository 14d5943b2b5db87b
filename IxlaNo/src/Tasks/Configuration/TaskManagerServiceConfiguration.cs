/*
 * Configuration for the task manager service, holding its web service and database settings plus
 * per-task table settings.
 */
namespace IxlaNo.Tasks.Configuration
{
	using System.Xml.Serialization;
	using System.Collections.Generic;
	using IxlaNo.Configuration;
	using IxlaNo.Data.Configuration;
	
	public class TaskManagerServiceConfiguration
	{
        List<TaskTableConfiguration> _taskTables = new List<TaskTableConfiguration>();

        /// <summary>
        /// Searches linearly by exact task name and returns the first match, or null when no table
        /// is configured for that task.
        /// </summary>
        public TaskTableConfiguration GetTaskTable(string taskName)
        {
            foreach (var t in _taskTables)
            {
                if (t.TaskName == taskName)
                {
                    return t;
                }
            }
            return null;
        }

        [XmlArrayItem("TaskTable")]
        public List<TaskTableConfiguration> TaskTables
        {
            get { return _taskTables; }
			set { _taskTables = value; }
        }

		public WebServiceConfiguration TaskManagerService { get; set; }
		public DatabaseConfiguration TasksDatabase { get; set; }
	}
}
