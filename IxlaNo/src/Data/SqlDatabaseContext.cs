using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Data;
using IxlaNo.Data.Configuration;

namespace IxlaNo.Data
{
    /// <summary>
    /// Represents the execution context of a SQL database.
    /// </summary>
    /// <remarks>
    /// This class must be thread-safe.
    /// </remarks>
    public class SqlDatabaseContext : DatabaseContextBase
    {
        /// <param name="dbConfig">The database configuration.</param>
        /// <param name="useSsl">True to enable extended support for secure SQL connections.</param>
        /// <param name="minPoolSize">The minimum connection pool size, defaults if null.</param>
        public SqlDatabaseContext(DatabaseConfiguration dbConfig, bool useSsl = false, int? minPoolSize = null)
            : this(dbConfig, null, useSsl, minPoolSize)
        {
        }

        /// <param name="dbConfig">The database configuration.</param>
        /// <param name="options">SQL Server specific configuration options. Use <see cref="DatabaseConfiguration.Options"/> to get an instance based on the XML configuration.</param>
        /// <param name="useSsl">True to enable extended support for secure SQL connections.</param>
        /// <param name="minPoolSize">The minimum connection pool size, defaults if null.</param>
        public SqlDatabaseContext(DatabaseConfiguration dbConfig, SqlDatabaseOptions options, bool useSsl = false, int? minPoolSize = null)
        {
            // LocalDb gets its own short connection string; every other type goes through the full
            // SQL Server builder.
            switch (dbConfig.DatabaseType)
            {
                case DatabaseType.LocalDb:
                    // When no instance is configured, the default LocalDb instance name is used.
                    ConnectionString = CreateLocalDbConnectionString(dbConfig.Instance ?? "IxlaNoLocalDb", dbConfig.Name);
                    break;
                default:
                    ConnectionString = CreateSqlServerConnectionString(dbConfig, useSsl, minPoolSize);
                    break;
            }
            Options = options;
        }

        /// <param name="connectionStringBuilder">The connection string builder to use.</param>
        public SqlDatabaseContext(DbConnectionStringBuilder connectionStringBuilder)
        {
            ConnectionString = connectionStringBuilder.ConnectionString;
        }

        private static string CreateLocalDbConnectionString(string instanceName, string dbName)
        {
            // Localdb does not support LAN traffic, so don't bother with SSL.
            var connectionString = $@"Data Source=(LocalDB)\{instanceName};Initial Catalog={dbName};Integrated Security=True";
            // Round-tripping through the builder normalises the string into the same form the
            // other constructors produce.
            return new SqlConnectionStringBuilder(connectionString).ConnectionString;
        }

        private static string CreateSqlServerConnectionString(DatabaseConfiguration dbConfig, bool useSsl, int? minPoolSize)
        {
            // Attempt to avoid DNS lookups when possible.
            if ((dbConfig.Port == null || dbConfig.Port == 1433) && (dbConfig.Instance == null || dbConfig.Instance == "MSSQLSERVER"))
            {
                // Force localhost when possible.
                if (IPAddress.TryParse(dbConfig.Server, out var ipAddress) && 
                    (IPAddress.IsLoopback(ipAddress) || NetworkInterface.GetAllNetworkInterfaces().SelectMany(s => s.GetIPProperties().UnicastAddresses).Any(s => s.Address.Equals(ipAddress))))
                {
                    // This writes back into the caller's configuration object, so the same
                    // configuration read later shows "(local)" and not the address.
                    dbConfig.Server = "(local)";
                }
            }
            var builder = new SqlConnectionStringBuilder
            {
                ApplicationName = "IxlaNo",
                ConnectTimeout = 30,
                Encrypt = useSsl,
                DataSource = (string.IsNullOrWhiteSpace(dbConfig.Instance) ? dbConfig.Server : $@"{dbConfig.Server}\{dbConfig.Instance}"),
                InitialCatalog = dbConfig.Name,
                IntegratedSecurity = true,
                MaxPoolSize = 1000,
                MinPoolSize = minPoolSize ?? 0
            };

            // The port is appended after any instance name, e.g. "db01\SALES,1500"; a zero or
            // negative port is ignored.
            if (dbConfig.Port != null && dbConfig.Port > 0)
                builder.DataSource = $"{builder.DataSource},{dbConfig.Port.Value}";

            // SQL authentication replaces Windows authentication only when both the user name and
            // the password are non-blank; otherwise integrated security stays on.
            if (!string.IsNullOrWhiteSpace(dbConfig.UserName) && !string.IsNullOrWhiteSpace(dbConfig.Password))
            {
                builder.IntegratedSecurity = false;
                builder.UserID = dbConfig.UserName;
                builder.Password = dbConfig.Password;
            }

            return builder.ConnectionString;
        }

        /// <summary>
        /// Gets the SQL Server specific configuration options.
        /// </summary>
        /// <returns>An instance of <see cref="SqlDatabaseOptions"/> with configuration settings based on the XML database configuration.</returns>
        public SqlDatabaseOptions Options { get; }

        /// <summary>
        /// Create a database connection to the database wrapped by this context.
        /// </summary>
        /// <returns>A DbConnection</returns>
        public override DbConnection CreateConnection()
        {
            return new SqlConnection(ConnectionString);
        }

        /// <summary>
        /// Create a database command to the database wrapped by this context.
        /// </summary>
        /// <returns>A DbCommand</returns>
        public override DbCommand CreateCommand(CommandWrapper command)
        {
            var sqlCommand = new SqlCommand(command.CommandText)
            {
                CommandTimeout = command.Timeout,
                CommandType    = command.CommandType,
            };

            foreach (var parameter in command.Parameters)
            {
                var sqlParameter = new SqlParameter
                {
                    ParameterName = "@" + parameter.Name,
                    Value = parameter.Value ?? DBNull.Value,
                };
                // A parameter typed as DBNull gets no SqlDbType, so the provider infers the type
                // from the DBNull value.
                if (parameter.Type != typeof(DBNull))
                {
                    sqlParameter.SqlDbType = SqlTypeMapper.GetSqlType(parameter.Type);
                    // A table-valued parameter gets its server type name only when the DataTable
                    // names its element type in ExtendedProperties["Type"].
                    if (sqlParameter.SqlDbType == SqlDbType.Structured && parameter.Value is DataTable table &&
                        table.ExtendedProperties.ContainsKey("Type"))
                    {
                        sqlParameter.TypeName = SqlTypeMapper.GetTableType(table.ExtendedProperties["Type"] as System.Type);
                    }

                }
                if (parameter.Length.HasValue)
                    sqlParameter.Size = parameter.Length.Value;
                else if (sqlParameter.SqlDbType == SqlDbType.NVarChar || sqlParameter.SqlDbType == SqlDbType.VarChar)
                {
                    // With no explicit length, the size is the largest non-max size for the type:
                    // 8000 for varchar and 4000 for nvarchar. This keeps the parameter shape the
                    // same across calls.
                    sqlParameter.Size = sqlParameter.SqlDbType == SqlDbType.VarChar ? 8000 : 4000;
                    // A longer value switches to max size so that it is not cut off, e.g. a
                    // 5000-character nvarchar value.
                    if (sqlParameter.Value != null && !(sqlParameter.Value is DBNull) && sqlParameter.Value.ToString().Length > sqlParameter.Size)
                        sqlParameter.Size = -1; // -1 specifies nvarchar(max)
                }

                sqlCommand.Parameters.Add(sqlParameter);
            }

            return sqlCommand;
        }

        public IDbDataAdapter GetDataAdapter(CommandWrapper command, System.Data.IDbConnection connection)
        {
            // The cast holds because CreateCommand always builds a SqlCommand.
            var sqlCommand = (SqlCommand) CreateCommand(command);
            // A connection that is not a SqlConnection leaves the command without a connection.
            sqlCommand.Connection = connection as SqlConnection;
            return new SqlDataAdapter(sqlCommand);
        }

        public DataSet RawFillDataSet(CommandWrapper command)
        {
            var dataSet = new DataSet();
            // The connection is disposed once Fill returns, so the DataSet stays usable after the
            // connection is closed.
            using (var connection = CreateConnection())
            {
                connection.Open();
                var adapter = GetDataAdapter(command, connection);
                adapter.Fill(dataSet);
            }
            return dataSet;
        }

        public bool ServerSupportsAlwaysEncrypted()
        {
            var result = ExecuteScalar(new CommandWrapper("select object_id('sys.column_master_keys')", CommandType.Text));
            // Only a null result counts as unsupported; if object_id returns a database NULL, the
            // result depends on how ExecuteScalar passes DBNull back.
            return result != null;
        }

        /// <summary>
        /// Gets the connection string for this context.
        /// </summary>
        /// <value>A connection string.</value>
        public string ConnectionString { get; }

        /// <summary>
        /// Returns true when the exception is a duplicate key exception.
        /// </summary>
        /// <param name="exception">An exception</param>
        /// <returns>True or false</returns>
        public static bool IsDuplicateKeyException(System.Exception exception)
        {
            // SQL Server error 2601 is a duplicate key row in a unique index, and error 2627 a
            // primary key or unique constraint violation.
            return exception is SqlException sqlException && (sqlException.Number == 2601 || sqlException.Number == 2627);
        }

        /// <summary>
        /// Returns true when the exception is a foreign key violation exception.
        /// </summary>
        /// <param name="exception">An exception</param>
        /// <returns>True or false</returns>
        public static bool IsForeignKeyViolationException(System.Exception exception)
        {
            // SQL Server error 547 covers constraint conflicts, including foreign key violations.
            return exception is SqlException sqlException && sqlException.Number == 547;
        }
    }
}
