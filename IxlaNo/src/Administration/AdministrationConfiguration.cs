/*
 * Holds the administration endpoint settings, a Uri and an EnableTracing flag that starts false,
 * readable as a serializable configuration section.
 */
using IxlaNo.Configuration;
using IxlaNo.Wcf;

namespace IxlaNo.Administration
{
	public class AdministrationConfiguration
	{
		public AdministrationConfiguration()
		{
			this.EnableTracing = false;
		}

		public string Uri { get; set; }

		public bool EnableTracing { get; set; }
	}

	public class AdministrationConfigurationSection
		: SerializableConfigurationSection<AdministrationConfiguration>
	{
	}
}
