/*
 * Serializable configuration section typed to CachingConfiguration; adds no members.
 */
using System.Configuration;

namespace IxlaNo.Caching
{
	public class CachingConfigurationSection : IxlaNo.Configuration.SerializableConfigurationSection<CachingConfiguration>
	{
	}

}
