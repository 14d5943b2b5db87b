/*
 * Settings for one task's table, named by a TaskName XML attribute; ArchivedTaskLifeSpan starts
 * out non-null.
 */
using System.Xml;
using System.Configuration;
using System.Xml.Serialization;
using IxlaNo.Configuration;
namespace IxlaNo.Tasks.Configuration
{
	public class TaskTableConfiguration
	{
		public TaskTableConfiguration()
		{
			ArchivedTaskLifeSpan = new TimeSpanConfiguration();
		}

		[XmlAttribute]
		public string TaskName { get; set; }
		public TimeSpanConfiguration ArchivedTaskLifeSpan { get; set; }
	}
}
