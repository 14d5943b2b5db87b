/*
 * Holds the entity lookup web-service settings and declares a configuration section type generic
 * over that holder class.
 */
using IxlaNo.Configuration;

namespace Spicy.Configuration
{
  public class EntityLookupClientConfiguration
  {
    public WebServiceConfiguration EntityLookupService { get; set; }
  }

  public class EntityLookupClientConfigurationSection : SerializableConfigurationSection<
    EntityLookupClientConfiguration>
  {
  }
}
