using System;

namespace IxlaNo.Data.Configuration
{
  /// <summary>
  /// Where a database is and how to log on to it. Without a user name and password, Windows
  /// authentication is used.
  /// </summary>
  [Serializable]
  public class DatabaseConfiguration
  {
    public DatabaseType DatabaseType { get; set; }
    public string Server { get; set; }
    public string Instance { get; set; }
    public string Name { get; set; }
    public int? Port { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }

    /// <summary>
    /// SQL Server specific options, such as index hints.
    /// </summary>
    public SqlDatabaseOptions Options { get; set; }
  }
}
