namespace IxlaNo.Configuration
{
	/// <summary>Specifies how an audit logger should behave when writing values to an external storage medium.</summary>
	public enum AuditLogWriterMode
	{
		/// <summary>Save a value immediately whenever logging.</summary>
		Unbuffered = 0,

		/// <summary>Saves a value only when CommitChanges has been called.</summary>
		BufferedCommitted = 1,

		/// <summary>Saves values after they have completed enough time or rolling back when CommitChanges() has been called.</summary>
		BufferedUncommitted = 2,
	}
}
