/*
 * Configuration for a task manager client, holding its web service settings, together with the
 * matching configuration section.
 */
namespace IxlaNo.Tasks.Configuration
{
	using System.Configuration;
	using System.Xml.Serialization;
	using IxlaNo.Configuration;
	public class TaskManagerClientConfiguration
	{
		public WebServiceConfiguration TaskManagerService { get; set; }
	}
	public class TaskManagerClientConfigurationSection : SerializableConfigurationSection<TaskManagerClientConfiguration>
	{
	}
}
