/*
 * Exposes TaskManagerServiceConfiguration as a configuration section through the generic
 * serializable section base.
 */
using System.Xml.Serialization;
using System.Configuration;
using IxlaNo.Configuration;
using IxlaNo.Data.Configuration;

namespace IxlaNo.Tasks.Configuration
{
	public class TaskManagerServiceConfigurationSection : SerializableConfigurationSection<TaskManagerServiceConfiguration>
	{
	}
}
