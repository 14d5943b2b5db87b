/*
 * One setting, a wait timeout in seconds for modified configuration, defaulting to 30.
 */
namespace IxlaNo.Configuration
{
    public class ServiceConfigurationManagerConfiguration
    {
        public ServiceConfigurationManagerConfiguration()
        {
            WaitForModifiedConfigurationTimeoutSeconds = 30;
        }

        public int WaitForModifiedConfigurationTimeoutSeconds { get; set; }
    }
}
