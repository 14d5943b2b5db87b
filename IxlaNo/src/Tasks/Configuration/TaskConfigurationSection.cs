/*
 * Exposes TaskConfiguration as a configuration section through the generic serializable section
 * base.
 */
using System.Configuration;
using System.Xml.Serialization;
using IxlaNo.Configuration;
namespace IxlaNo.Tasks.Configuration
{
	public class TaskConfigurationSection : SerializableConfigurationSection<TaskConfiguration>
	{
	}
}
