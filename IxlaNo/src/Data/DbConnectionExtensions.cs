using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Threading.Tasks;
using IxlaNo.Tracing;

namespace IxlaNo.Data
{
  /// <summary>
  /// Provides simple wrapper extension methods for IDbConnection.
  /// </summary>
  public static class DbConnectionExtensions
  {
    /// <summary>
    /// Fully opens a connection and executes queries. This method wraps behavior found in ADO.NET in
    /// order to deal with the SQL Server-specific behavior raising promoted exceptions when a
    /// low-level error is shown as a high-level, connection terminating error.
    /// </summary>
    public static int ExecuteNonQuery(this IDbConnection connection, IDbCommand command)
    {
      // The command is bound to this connection only for the call and unbound in the finally
      // block, so one command object can be reused on another connection.
      command.Connection = connection;

      using (Tracer.StartBoundedActivity(GetActivityName("Read: ExecuteNonQuery", command.CommandText)))
      {
        try
        {
          return command.ExecuteNonQuery();
        }
        catch (SqlException ex)
        {
          // In SQL Server. capturing exeptions raised directly by the RAISERROR() function is complicated due to
          // the behavior of that function with respect to connection state (close it, if it's above level 20)
          // and changes to severity (setting the level to 11 if the value is 16 and the error is a user-defined
          // catch all error 50000).

          // The below code tries to sniff out exceptions of this kind and thrown an InvalidOperationException
          // instead to make it more reasonable to catch user-defined exceptions.
          if (ex.Class == 16 && ex.Number >= 50000)
          {
            // Severity 16 with a number of 50000 or above marks a user-raised error; it is
            // rethrown as InvalidOperationException with the SqlException kept as the inner
            // exception.
            throw new InvalidOperationException(ex.Message, ex);
          }

          // Any other SQL error keeps its original type and stack trace.
          throw;
        }
        finally
        {
          command.Connection = null;
        }
      }
    }

    /// <summary>
    /// Fully opens a connection and excutes a query, calling the given rowReader for each row in the result set.
    /// The function might not be called if no rows are returned.
    /// </summary>
    public static T ExecuteReader<T>(this IDbConnection connection, IDbCommand command, Func<IDataReader, T> rowReader)
    {
      using (Tracer.StartBoundedActivity(GetActivityName("Read: Execute", command.CommandText)))
      using (var reader = connection.ExecuteReaderInternal(command))
      {
        // The reader is disposed when rowReader returns, so rowReader must not keep it or defer
        // reading it.
        return rowReader(reader);
      }
    }

    /// <summary>
    /// Fully open a connection and execute a query, calling the given rowReader for each row in the result set.
    /// The function might not be called if no rows are returned.
    /// </summary>
    public static async Task<T> ExecuteReaderAsync<T>(this DbConnection connection, DbCommand command, Func<IDataReader, T> rowReader)
    {
      using (Tracer.StartBoundedActivity(GetActivityName("Read: Execute", command.CommandText)))
      {
        // Unlike the synchronous path, the connection is left set on the command and SQL errors
        // are not translated here.
        command.Connection = connection;
        using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
          return rowReader(reader);
      }
    }

    /// <summary>
    /// Fully opens a connection and executes a query, calling the given rowReader if a row is returned.
    /// If no rows are returned, the function returns the default.
    /// </summary>
    public static T ExecuteSingleRow<T>(this IDbConnection connection, IDbCommand command, Func<IDataReader, T> rowReader)
    {
      using (Tracer.StartBoundedActivity(GetActivityName("Read: ExecuteSingleRow", command.CommandText)))
      using (var reader = connection.ExecuteReaderInternal(command))
      {
        // Only the first row is read; any further rows are ignored, and an empty result gives
        // default(T).
        if (reader.Read())
          return rowReader(reader);
      }

      return default(T);
    }

    /// <summary>
    /// Fully opens a connection and executes a query, calling the given rowReader for a list of results. The list
    /// might be empty if no rows are returned.
    /// </summary>
    public static List<T> ExecuteList<T>(this IDbConnection connection, IDbCommand command, Func<IDataReader, T> rowReader)
    {
      using (Tracer.StartBoundedActivity(GetActivityName("Read: ExecuteList", command.CommandText)))
      {
        var list = new List<T>();

        using (var reader = connection.ExecuteReaderInternal(command))
        {
          while (reader.Read())
            list.Add(rowReader(reader));
        }

        return list;
      }
    }

    /// <summary>
    /// Fully open a connection and execute a query, calling the given rowReader for a list of results. The list
    /// might be empty if no rows are returned.
    /// </summary>
    public static async Task<List<T>> ExecuteListAsync<T>(this DbConnection connection, DbCommand command, Func<IDataReader, T> rowReader)
    {
      using (Tracer.StartBoundedActivity(GetActivityName("Read: ExecuteList", command.CommandText)))
      {
        var list = new List<T>();

        command.Connection = connection;
        using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
        {
          // Each row is handed to rowReader while the reader is positioned on it, so rowReader
          // must copy values out rather than keep the reader.
          while (await reader.ReadAsync().ConfigureAwait(false))
            list.Add(rowReader(reader));
        }

        return list;
      }
    }

    /// <summary>
    /// Fully opens a connection and executes a query, returning the first column of the first row of the
    /// last result set, or null if there is no such value.
    /// </summary>
    public static object ExecuteScalar(this IDbConnection connection, IDbCommand command)
    {
      using (Tracer.StartBoundedActivity(GetActivityName("Read: ExecuteScalar", command.CommandText)))
      using (var reader = connection.ExecuteReaderInternal(command))
      {
        object value = null;

        // Every result set is walked and value is overwritten each time, so a later empty set
        // resets the result to null.
        do
        {
          // A result set with no columns also gives null instead of throwing on GetValue(0).
          value = reader.Read() && reader.FieldCount > 0 ? reader.GetValue(0) : null;
        }
        while (reader.NextResult());

        // Need to return null and not DbNull since this method previously used command.CommandObject
        if (value == null || value is DBNull)
          return null;

        return value;
      }
    }

    private static IDataReader ExecuteReaderInternal(this IDbConnection connection, IDbCommand command)
    {
      command.Connection = connection;

      try
      {
        // The returned reader is still bound to the command, but the command's Connection is
        // cleared in finally before the caller reads.
        return command.ExecuteReader();
      }
      catch (SqlException ex)
      {
        // Unlike ExecuteNonQuery, any severity 16 error is translated here regardless of its error
        // number.
        if (ex.Class == 16)
          throw new InvalidOperationException(ex.Message, ex);

        throw;
      }
      finally
      {
        command.Connection = null;
      }
    }

    private static string GetActivityName(string prefix, string command)
    {
      // Limit the activity name to 100 -- matches the DB column length
      // ActivityBasedStatistic.Description (Statistics.Activity.ActivityName).
      var activityName = string.Format("Database: {0}: {1}", prefix, command);

      // Only the platform newline sequence is replaced; a lone line feed or carriage return in the
      // command text stays as is.
      activityName = activityName.Replace(Environment.NewLine, " ");

      // Truncation to 100 characters keeps the name within its stored length; for example, a
      // 250-character command with the prefix "Read: Execute" keeps only its first 75 characters
      // after "Database: Read: Execute: ".
      if (activityName.Length > 100)
        activityName = activityName.Substring(0, 100);

      return activityName;
    }
  }
}
