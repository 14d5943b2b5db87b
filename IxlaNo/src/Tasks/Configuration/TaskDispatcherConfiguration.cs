/*
 * Holds the settings for one task dispatcher, plus a collection of them keyed by task name and
 * instance name.
 */
using System.Configuration;
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using IxlaNo.Configuration;
namespace IxlaNo.Tasks.Configuration
{
	public class TaskDispatcherConfigurationCollection : KeyedCollection<TaskTableHandle, TaskDispatcherConfiguration>
	{
		protected override TaskTableHandle GetKeyForItem(TaskDispatcherConfiguration item)
		{
			return new TaskTableHandle
			{
				TaskName = item.TaskName,
				InstanceName = item.InstanceName
			};
		}
	}
	public class TaskDispatcherConfiguration
	{
		/// <summary>
		/// Defaults are one thread and one-second delays after a failed dispatch and after an empty
		/// poll; BatchSize stays 0.
		/// </summary>
		public TaskDispatcherConfiguration()
		{
			FailedDispatchDelayMilliseconds = 1000;
			EmptyPollDelayMilliseconds = 1000;
			ThreadCount = 1;
		}
		public string TaskName { get; set; }
		public int ThreadCount { get; set; }
		public int BatchSize { get; set; }
		public string AutomatedRetryCount { get; set; }
		public int EmptyPollDelayMilliseconds { get; set; }
		public int FailedDispatchDelayMilliseconds { get; set; }

		private string _instanceName;
		public string InstanceName
		{
			get { return _instanceName; }
			// Assigning null stores the singleton instance name instead; an instance name that is
			// never assigned stays null.
			set { _instanceName = value ?? Task.SingletonInstanceName; }
		}

		/// <summary>
		/// Empty gives 0, "Infinite" gives int.MaxValue and "3" gives 3; non-numeric text makes
		/// int.Parse throw.
		/// </summary>
		public int GetAutomatedRetryCount()
		{
			if (string.IsNullOrEmpty(AutomatedRetryCount))
			{
				return 0;
			}
			if (AutomatedRetryCount == "Infinite")
			{
				return int.MaxValue;
			}
			return int.Parse(AutomatedRetryCount);
		}
	}
}
