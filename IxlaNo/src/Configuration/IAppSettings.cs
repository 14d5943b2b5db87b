using System.Configuration;

namespace IxlaNo.Configuration
{
	/// <summary>
	/// Represents an <see cref="AppSettingsSection"/>.
	/// </summary>
	public interface IAppSettings
	{
		/// <summary>
		/// Gets the value with <paramref name="key"/> from the configuration.
		/// </summary>
		string this[ string key ] { get; set; }

		/// <summary>
		/// Tries to gets the value with <paramref name="key"/> from the configuration.
		/// </summary>
		bool TryGet( string key, out string value );
	}
}
