/*
 * Read and Write both pass through the shared ConfigurationStore instance.
 * TaskManagerHostService.Start calls Read to get the tasks database and the service address.
 */
using IxlaNo.Configuration;
using IxlaNo.Tasks.Configuration;

namespace TaskManagerHost
{
	/// <summary>
	/// Reads and writes the TaskManagerServiceConfiguration section of the program's configuration
	/// file.
	/// </summary>
	public class TaskManagerServiceConfigurationProvider : IConfigurationProvider<TaskManagerServiceConfiguration>
	{
		/// <summary>
		/// Read and Write use this one name, so they touch the same section.
		/// </summary>
		private const string SectionName = "TaskManagerServiceConfiguration";

		public TaskManagerServiceConfiguration Read()
		{
			return ConfigurationStore.Instance.GetSerializableSection<TaskManagerServiceConfiguration>(SectionName, true);
		}

		public void Write(TaskManagerServiceConfiguration config)
		{
			ConfigurationStore.Instance.WriteSection<TaskManagerServiceConfigurationSection, TaskManagerServiceConfiguration>(SectionName, config);
		}
	}
}
