using System.Configuration;
using System.Linq;
using System.Xml.Linq;

namespace IxlaNo.Configuration
{
	/// <summary>
	/// Reads and writes the running executable's configuration file through ConfigurationManager.
	/// Each call opens the file afresh, so a read sees what was written before it (no cached
	/// ConfigurationManager.GetSection, which Mono never reloads).
	/// </summary>
	public class ConfigurationStore : IConfigurationStore
	{
		private static readonly ConfigurationStore _instance = new ConfigurationStore();
		private readonly IAppSettings _appSettings = new ConfigurationManagerAppSettings();

		public static ConfigurationStore Instance
		{
			get { return _instance; }
		}

		public IAppSettings AppSettings
		{
			get { return _appSettings; }
		}

		/// <summary>
		/// No section name is fixed in code, so the section is the one whose class reads
		/// TConfiguration, under whatever name the file registers it. When none is registered, the
		/// type name stands in (and names the section in the error).
		/// </summary>
		public TConfiguration GetSerializableSection<TConfiguration>( bool throwOnMissingSection )
			where TConfiguration : class
		{
			var section = OpenExeConfiguration().Sections
				.Cast<ConfigurationSection>()
				.OfType<SerializableConfigurationSectionBase<TConfiguration>>()
				.FirstOrDefault();
			var sectionName = section != null ? section.SectionInformation.SectionName : typeof( TConfiguration ).Name;
			return GetConfiguration<TConfiguration>( section, sectionName, throwOnMissingSection );
		}

		public TConfiguration GetSerializableSection<TConfiguration>( string sectionName, bool throwOnMissingSection = true )
			where TConfiguration : class
		{
			return GetConfiguration<TConfiguration>( OpenExeConfiguration().GetSection( sectionName ), sectionName, throwOnMissingSection );
		}

		public TConfiguration GetSerializableSection<TClassInAddOn, TConfiguration>( string sectionName, bool throwOnMissingSection = true )
			where TConfiguration : class
		{
			return GetConfiguration<TConfiguration>( OpenAddOnConfiguration<TClassInAddOn>().GetSection( sectionName ), sectionName, throwOnMissingSection );
		}

		public bool HasSection( string sectionName )
		{
			return OpenExeConfiguration().GetSection( sectionName ) != null;
		}

		public void WriteSection<TConfigurationSection, TConfiguration>( string sectionName, TConfiguration value )
			where TConfigurationSection : SerializableConfigurationSectionBase<TConfiguration>, new()
		{
			var configuration = OpenExeConfiguration();
			var section = configuration.GetSection( sectionName ) as TConfigurationSection;
			if( section == null )
			{
				section = new TConfigurationSection();
				configuration.Sections.Add( sectionName, section );
			}
			section.SetConfiguration( value );
			configuration.Save( ConfigurationSaveMode.Modified, true );
		}

		public void RemoveSection( string sectionName )
		{
			var configuration = OpenExeConfiguration();
			configuration.Sections.Remove( sectionName );
			configuration.Save( ConfigurationSaveMode.Modified, true );
			// Mono keeps the section's declaration, by which GetSection still finds the section.
			var document = XDocument.Load( configuration.FilePath, LoadOptions.PreserveWhitespace );
			document.Root.Elements( "configSections" ).Elements( "section" ).Where( s => (string)s.Attribute( "name" ) == sectionName ).Remove();
			document.Save( configuration.FilePath, SaveOptions.DisableFormatting );
		}

		public bool HasSection<TClassInAddOn>( string sectionName )
		{
			return OpenAddOnConfiguration<TClassInAddOn>().GetSection( sectionName ) != null;
		}

		/// <summary>
		/// A section that is absent, of another class, or declared but empty counts as missing.
		/// </summary>
		private static TConfiguration GetConfiguration<TConfiguration>( object section, string sectionName, bool throwOnMissingSection )
			where TConfiguration : class
		{
			var serializableSection = section as SerializableConfigurationSectionBase<TConfiguration>;
			var configuration = serializableSection == null ? null : serializableSection.GetConfiguration();
			if( configuration == null && throwOnMissingSection )
			{
				throw new ConfigurationErrorsException( string.Format( "Configuration section '{0}' of type {1} is missing.", sectionName, typeof( TConfiguration ).Name ) );
			}
			return configuration;
		}

		private static System.Configuration.Configuration OpenExeConfiguration()
		{
			return ConfigurationManager.OpenExeConfiguration( ConfigurationUserLevel.None );
		}

		/// <summary>
		/// The configuration file beside the add-on's assembly (its path plus ".config").
		/// </summary>
		private static System.Configuration.Configuration OpenAddOnConfiguration<TClassInAddOn>()
		{
			return ConfigurationManager.OpenExeConfiguration( typeof( TClassInAddOn ).Assembly.Location );
		}

		/// <summary>
		/// The appSettings section of the executable's configuration.
		/// </summary>
		private class ConfigurationManagerAppSettings : IAppSettings
		{
			public string this[ string key ]
			{
				get
				{
					string value;
					TryGet( key, out value );
					return value;
				}
				set
				{
					var configuration = OpenExeConfiguration();
					configuration.AppSettings.Settings.Remove( key );
					configuration.AppSettings.Settings.Add( key, value );
					configuration.Save( ConfigurationSaveMode.Modified );
				}
			}

			public bool TryGet( string key, out string value )
			{
				var setting = OpenExeConfiguration().AppSettings.Settings[ key ];
				value = setting != null ? setting.Value : null;
				return setting != null;
			}
		}
	}
}
