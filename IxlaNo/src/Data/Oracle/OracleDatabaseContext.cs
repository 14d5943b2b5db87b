/*
 * Provides Oracle database access through System.Data.OracleClient. The constructors build a
 * connection string from a TNS name, user name and password, and CreateConnection returns a new,
 * unopened connection each time. CommandWrapper objects become OracleCommand instances with
 * colon-prefixed parameters whose OracleType comes from a static CLR-type map. RawFillDataSet runs
 * such a command through a data adapter into a new DataSet.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OracleClient;
using System.Xml;

namespace IxlaNo.Data.Oracle
{
  public class OracleDatabaseContext : DatabaseContextBase
  {
    private OracleConnectionStringBuilder _connectionStringBuilder;
    /// <summary>
    /// Built once by InitOracleMap at type initialization and only read afterwards.
    /// </summary>
    private static readonly Dictionary<Type, OracleType> _oracleMap = InitOracleMap();

    public OracleDatabaseContext(Configuration.OracleDatabaseConfiguration config)
    {
      InitConnectionContext(config.TNSName, config.UserName, config.Password);
    }

    public OracleDatabaseContext(string tnsName, string userName, string password)
    {
      InitConnectionContext(tnsName, userName, password);
    }

    public override DbConnection CreateConnection()
    {
      return new OracleConnection(GetConnectionString());
    }

    public override DbCommand CreateCommand(CommandWrapper command)
    {
      return GetCommandInternal(command);
    }

    /// <summary>
    /// Attaches the given connection to a new command; the connection stays owned by the caller.
    /// </summary>
    public OracleDataAdapter GetDataAdapter(CommandWrapper command, IDbConnection connection)
    {
      var cmd = GetCommandInternal(command);
      cmd.Connection = connection as OracleConnection;
      return new OracleDataAdapter(cmd);
    }

    public System.Data.DataSet RawFillDataSet(CommandWrapper command)
    {
      DataSet dataSet = new DataSet();
      // The connection is opened here and disposed when the block ends, after Fill has read all
      // rows into the DataSet.
      using (var conn = CreateConnection())
      {
        conn.Open();
        GetDataAdapter(command, conn).Fill(dataSet);
      }
      return dataSet;
    }

    private OracleCommand GetCommandInternal(CommandWrapper command)
    {
      var oracleCommand = new OracleCommand(command.CommandText);

      oracleCommand.CommandTimeout = command.Timeout;
      oracleCommand.CommandType = command.CommandType;

      foreach (CommandParameter parameter in command.Parameters)
      {
        var sqlParam = new OracleParameter();
        // Named parameters are bound with a leading colon, so a parameter named Id becomes :Id.
        sqlParam.ParameterName = ":" + parameter.Name;
        // Null values are sent as DBNull.Value, the ADO.NET marker for database NULL.
        sqlParam.Value = parameter.Value ?? DBNull.Value;
        // Parameters whose Type is typeof(DBNull) keep the type the provider infers from the
        // value.
        if (parameter.Type != typeof(DBNull))
          sqlParam.OracleType = GetOracleType(parameter.Type);
        // Size is set only when a length is given, leaving the provider's default otherwise.
        if (parameter.Length.HasValue)
          sqlParam.Size = parameter.Length.Value;
        oracleCommand.Parameters.Add(sqlParam);
      }
      return oracleCommand;
    }

    private string GetConnectionString()
    {
      return _connectionStringBuilder.ConnectionString;
    }

    private void InitConnectionContext(string tnsName, string userName, string password)
    {
      _connectionStringBuilder = new OracleConnectionStringBuilder();
      _connectionStringBuilder.UserID = userName;
      _connectionStringBuilder.Password = password;
      _connectionStringBuilder.DataSource = tnsName;
    }

    /// <summary>
    /// Nullable types are unwrapped first, so int? maps like int to OracleType.Int32; a type not in
    /// the map throws InvalidOperationException.
    /// </summary>
    private static OracleType GetOracleType(Type type)
    {
      if (type == null)
        throw new ArgumentNullException("type");

      Type containedType = GetContainedType(type);

      if (!_oracleMap.ContainsKey(containedType))
        throw new InvalidOperationException(containedType + " not mapped to OracleType");

      return _oracleMap[containedType];
    }

    private static Type GetContainedType(Type type)
    {
      if (type == null)
        throw new ArgumentNullException("type");
      if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
      {
        return Nullable.GetUnderlyingType(type);
      }
      return type;
    }

    private static Dictionary<Type, OracleType> InitOracleMap()
    {
      // Both Int64 and decimal map to Number, and both XML reader types map to LongRaw.
      return new Dictionary<Type, OracleType>
      {
        { typeof(byte), OracleType.Byte },
        { typeof(Int16), OracleType.Int16 },
        { typeof(Int32), OracleType.Int32 },
        { typeof(Int64), OracleType.Number },
        { typeof(DateTime), OracleType.DateTime },
        { typeof(XmlTextReader), OracleType.LongRaw },
        { typeof(XmlReader), OracleType.LongRaw },
        { typeof(double), OracleType.Double },
        { typeof(decimal), OracleType.Number },
        { typeof(byte[]), OracleType.Raw },
        { typeof(string), OracleType.NVarChar }
      };
    }
  }
}
