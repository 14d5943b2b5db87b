using IxlaNo.Configuration;

namespace IxlaNo.Configuration
{
	public interface IConfigurationStore
	{
		IAppSettings AppSettings { get; }

		/// <summary>
		/// With throwOnMissingSection false, callers must handle a missing section, which the class
		/// constraint allows to come back as null.
		/// </summary>
		TConfiguration GetSerializableSection<TConfiguration>( string sectionName, bool throwOnMissingSection = true )
			where TConfiguration : class;

		/// <summary>
		/// Reads the section from configuration tied to the assembly of TClassInAddOn rather than
		/// the main configuration.
		/// </summary>
		TConfiguration GetSerializableSection<TClassInAddOn, TConfiguration>( string sectionName, bool throwOnMissingSection = true )
			where TConfiguration : class;

		bool HasSection( string sectionName );

		/// <summary>
		/// Writes a serializable object to a configuration section.
		/// </summary>
		void WriteSection<TConfigurationSection, TConfiguration>( string sectionName, TConfiguration value )
			where TConfigurationSection : SerializableConfigurationSectionBase<TConfiguration>, new();

		void RemoveSection( string sectionName );

		/// <summary>
		/// Checks for the existence of a configuration section in an external configuration.
		/// </summary>
		bool HasSection<TClassInAddOn>( string sectionName );
	}
}
