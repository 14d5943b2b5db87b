using IxlaNo.Configuration;

namespace IxlaNo.IdentityModel.Configuration
{
    /// <summary>
    /// Section handler for Relying party configuration
    /// </summary>
    public class RelyingPartyConfigurationSection : SerializableConfigurationSection<RelyingPartyConfiguration>
    {
    }
}
