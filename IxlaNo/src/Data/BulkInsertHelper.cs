/*
 * Runs caller-supplied SQL on a connection, then bulk-copies a sequence of values into one column
 * of the named table. The SQL runs first, so it can create or prepare the destination table before
 * any rows are sent.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace IxlaNo.Data
{
    public class BulkInsertHelper
    {
        private readonly IDbConnection _connection;

        public BulkInsertHelper(IDbConnection connection)
        {
            this._connection = connection;
        }

        public void InsertValues<T>(string table, IEnumerable<T> values, string tableSql, string column, Type valueType)
        {
            // tableSql runs before the copy on the same connection. The connection must already be
            // open, because neither call here opens it.
            IDbCommand command = this._connection.CreateCommand();
            command.CommandType = CommandType.Text;
            command.CommandText = tableSql;
            command.ExecuteNonQuery();

            // The cast throws unless the connection is a SqlConnection. TableLock takes a bulk
            // update lock on the table, and UseInternalTransaction commits each batch in its own
            // transaction.
            using (var sqlBulkCopy = new SqlBulkCopy((SqlConnection)this._connection, SqlBulkCopyOptions.TableLock | SqlBulkCopyOptions.UseInternalTransaction, null))
            {
                // Rows go to the server in batches, so 25000 values are sent as 10000, 10000 and
                // 5000.
                sqlBulkCopy.BatchSize = 10000;
                sqlBulkCopy.DestinationTableName = table;

                // Every value is materialized into this in-memory table before WriteToServer sends
                // anything.
                DataTable dt = new DataTable(table);
                dt.Columns.Add(column, valueType);
                foreach (var value in values)
                {
                    DataRow dr = dt.NewRow();
                    dr[column] = value;
                    dt.Rows.Add(dr);
                }

                sqlBulkCopy.WriteToServer(dt);
            }
        }
    }
}
