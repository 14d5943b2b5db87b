namespace IxlaNo.Configuration
{
	/// <summary>
	/// Reads and writes a single <see cref="TConfiguration"/> type from {somewhere}.
	/// </summary>
	public interface IConfigurationProvider<TConfiguration>
	{
		/// <summary>
		/// Reads the configuration from {somewhere}.
		/// </summary>
		TConfiguration Read();

		/// <summary>
		/// Writes the configuration to {somewhere}.
		/// </summary>
		void Write( TConfiguration config );
	}
}
