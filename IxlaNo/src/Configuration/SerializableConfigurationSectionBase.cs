namespace IxlaNo.Configuration
{
    using System.Configuration;

    /// <summary>
    /// A configuration section that carries one TConfiguration object.
    /// </summary>
    public abstract class SerializableConfigurationSectionBase<TConfiguration> : ConfigurationSection
    {
        public abstract TConfiguration GetConfiguration();

        public abstract void SetConfiguration(TConfiguration value);
    }
}
