using System;
using System.Linq;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace SqlTableLibrary
{
    /// <summary>
    /// Allows data to be easily transferred between DataTables and SQL tables.
    /// 
    /// To manage transactions, start a transaction on your own, then pass it to the ctor.
    /// 
    /// Has a few helper functions for transfering typed sql data to .NET data types (e.g., GetNullableString).  To use these functions set your SqlDataReader object
    /// equal to the SqlNullable variable.  Please see the helper function source for more details.
    /// 
    /// Declare as ISqlLink for easy mocking for tests.
    /// </summary>
    public class SqlLink : ISqlLink
    {
        private SqlConnection _conn;
        private SqlTransaction _tran;

        public SqlLink(SqlConnection connection, SqlTransaction transaction = null)
        {
            _conn = connection;
            // Opens the connection if it is not already open, so callers may pass a closed one. A
            // transaction passed in must belong to this same connection, or commands that carry it
            // fail.
            if (_conn.State != ConnectionState.Open) _conn.Open();
            // When null, every command runs outside any transaction and each statement commits by
            // itself.
            _tran = transaction;
        }

        /// <summary>
        /// Only a null table or a null TableName is rejected here. Every method then pastes
        /// TableName straight into SQL, so it must be a valid table name as the server sees it.
        /// </summary>
        private void CheckTableName(DataTable table)
        {
            if (table == null || table.TableName == null)
            {
                throw new ArgumentNullException("DataTable table", "DataTable's TableName property must be set");
            }
        }

        // DataTable's come with a DateTimeMode property that determines the DateTimeKind of the DataColumns of type DateTime.
        // This needs to be set to DateTimeMode.Unspecified to prevent SQLDataAdapter Fills from killing the time portion of DateTimes when stored
        // in SQL server time* types because DataSetDateTime.Utc is the default for DateTimeMode and that mode tries to convert all dates to UTC.
        //
        // Note that Unspecified means the time is treated as is, not that it is considered UTC, which is decidely not the case.
        private void ConvertDateTimes(DataTable table)
        {
            foreach (DataColumn column in table.Columns)
            {
                if (column.DataType != typeof(DateTime)) continue;

                // This runs after Fill, so it also applies to columns that Fill created from the
                // server schema.
                column.DateTimeMode = DataSetDateTime.Unspecified;
            }
        }

        // simply dumps all of the table's data into a new DataTable
        public DataTable PullTable(string tableName)
        {
            DataTable table = new DataTable(tableName);
            PullTable(table);
            return table;
        }

        // dumps all of the table's data into the given DataTable
        public void PullTable(DataTable table)
        {
            CheckTableName(table);

            string sql = "SELECT * FROM " + table.TableName;
            using (SqlDataAdapter sqlDumpAdapter = new SqlDataAdapter(sql, _conn))
            {
                sqlDumpAdapter.SelectCommand.Transaction = _tran;
                // Fill appends to rows already in the table. It only merges rows by key when the
                // table has a PrimaryKey, so calling this twice on a keyless table doubles the
                // rows.
                sqlDumpAdapter.Fill(table);
            }

            ConvertDateTimes(table);
        }

        // Returns a DataTable containing only rows related by the case/patient id
        public DataTable PullTable(string tableName, Guid Id, IdType type = IdType.Case)
        {
            DataTable table = new DataTable(tableName);
            PullTable(table, Id, type);
            return table;
        }

        // Given a Case or Patient Id, will fill the DataTable with only those records that have a matching Case or Patient ID.
        public void PullTable(DataTable table, Guid Id, IdType type = IdType.Case)
        {
            CheckTableName(table);

            string sql = null;
            // Only Case and Patient are accepted when reading. DeleteSourceTable also takes NSQIP,
            // Note and Preop.
            switch (type)
            {
                case IdType.Case:
                    sql = "SELECT * FROM " + table.TableName + " WHERE CYVAVIK_Case_ID = @ID";
                    break;
                case IdType.Patient:
                    sql = "SELECT * FROM " + table.TableName + " WHERE CYVAVIK_Patient_ID = @ID";
                    break;
                default:
                    throw new ArgumentException("Only Case and Patient are supported by this function overload");
            }

            using (SqlDataAdapter sqlDumpAdapter = new SqlDataAdapter(sql, _conn)) 
            {
                sqlDumpAdapter.SelectCommand.Transaction = _tran;
                sqlDumpAdapter.SelectCommand.Parameters.AddWithValue("@ID", Id);
                sqlDumpAdapter.Fill(table);
            }

            ConvertDateTimes(table);
        }

        // shortcut for when we just need the records that don't contain important key fields
        public DataTable PullTable(string tableName, Guid Id, string joinTableName, string joinField)
        {
            DataTable table = new DataTable(tableName);
            DataTable joinTable = new DataTable(joinTableName);
            PullTable(table, Id, joinTable, joinField);
            return table;
        }

        // useful when tables are related by more than the case id, e.g., Preop and PreopMedications are joined via Note_ID
        // arguments
        // table: table to fill 
        // Id: case id to filter by
        // joinTable: table containing the filtering case_id to join by
        // joinField: name of the column to join on, should exist in both joinTable and table arguments
        public void PullTable(DataTable table, Guid Id, DataTable joinTable, string joinField)
        {
            CheckTableName(table);
            CheckTableName(joinTable);
            // Rows come only from table (a.*). A row of table that matches several joinTable rows
            // for the case appears once per match.
            string sql = "SELECT a.* FROM " + table.TableName + " a INNER JOIN " + joinTable.TableName +
                        " b ON a." + joinField + " = b." + joinField + " WHERE b.CYVAVIK_Case_ID = @ID";
            using (SqlDataAdapter sqlDumpAdapter = new SqlDataAdapter(sql, _conn))
            {
                sqlDumpAdapter.SelectCommand.Transaction = _tran;
                sqlDumpAdapter.SelectCommand.Parameters.AddWithValue("@ID", Id);
                sqlDumpAdapter.Fill(table);
            }

            ConvertDateTimes(table);
        }

        public void PullTablePatient(DataTable table, Guid PatientId, DataTable joinTable, string joinField)
        {
            CheckTableName(table);
            CheckTableName(joinTable);
            string sql = "SELECT a.* FROM " + table.TableName + " a INNER JOIN " + joinTable.TableName +
                        " b ON a." + joinField + " = b." + joinField + " WHERE b.CYVAVIK_Patient_ID = @ID";
            using (SqlDataAdapter sqlDumpAdapter = new SqlDataAdapter(sql, _conn))
            {
                sqlDumpAdapter.SelectCommand.Transaction = _tran;
                sqlDumpAdapter.SelectCommand.Parameters.AddWithValue("@ID", PatientId);
                sqlDumpAdapter.Fill(table);
            }

            ConvertDateTimes(table);
        }

        public DataTable PullSchema(string tableName)
        {
            DataTable table = new DataTable(tableName);
            PullSchema(table);
            return table;
        }

        // fills a DataTable with no rows, just the schema
        // useful for setting up datatables that will be rubbed into the source SQL server table later on
        public void PullSchema(DataTable table)
        {
            CheckTableName(table);
            string sql = "SELECT TOP 0 * FROM " + table.TableName;
            using (SqlDataAdapter sqlDumpAdapter = new SqlDataAdapter(sql, _conn))
            {
                sqlDumpAdapter.SelectCommand.Transaction = _tran;
                // AddWithKey makes FillSchema also set PrimaryKey, AutoIncrement, MaxLength and
                // AllowDBNull from the server.
                sqlDumpAdapter.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                sqlDumpAdapter.FillSchema(table, SchemaType.Source);
            }

            ConvertDateTimes(table);
        }


        // INSERTs all rows from the DataTable INTO a target SQL Server table with the same table name
        public void PushTable(DataTable table)
        {
            CheckTableName(table);
            string sql = "SELECT TOP 0 * FROM " + table.TableName;

            // SetAdded only works on rows whose RowState is Unchanged (for example, after Fill or
            // AcceptChanges); rows the caller added are already Added.
            foreach (DataRow row in table.Rows)
            {
                if (row.RowState == DataRowState.Unchanged) row.SetAdded();
            }

            using (SqlDataAdapter sqlDumpAdapter = new SqlDataAdapter(sql, _conn))
            {
                sqlDumpAdapter.SelectCommand.Transaction = _tran;

                using (SqlCommandBuilder cb = new SqlCommandBuilder(sqlDumpAdapter))
                {
                    // The command is cloned so it stays usable after the builder is disposed at
                    // the end of the using block.
                    sqlDumpAdapter.InsertCommand = cb.GetInsertCommand().Clone();
                }

                // Rows go to the server in groups, so 4500 rows take 3 round trips (2000, 2000,
                // 500). When the update succeeds, the rows are left Unchanged.
                sqlDumpAdapter.UpdateBatchSize = 2000 ;
                sqlDumpAdapter.Update(table);
            }
        }


        public void PushTableOld(DataTable table)
        {
            CheckTableName(table);
            string sql = "SELECT TOP 0 * FROM " + table.TableName;

            foreach (DataRow row in table.Rows)
            {
                if (row.RowState == DataRowState.Unchanged) row.SetAdded();
            }

            using (SqlDataAdapter sqlDumpAdapter = new SqlDataAdapter(sql, _conn))
            {
                sqlDumpAdapter.SelectCommand.Transaction = _tran;

                using (SqlCommandBuilder cb = new SqlCommandBuilder(sqlDumpAdapter))
                {
                    sqlDumpAdapter.InsertCommand = cb.GetInsertCommand().Clone();
                }

                sqlDumpAdapter.UpdateBatchSize = 2000;
                sqlDumpAdapter.Update(table);
            }
        }

        // example for using the bulk copy function to move MUCH larger datasets around efficiently
        // http://www.codeproject.com/Articles/33145/Using-the-SqlBulkCopy-Class-in-NET
        public void PushTableBulk(DataTable table)
        {
            CheckTableName(table);

            // With no column mappings, columns are matched by ordinal. The DataTable column order
            // must therefore match the destination table. CheckConstraints makes the server
            // enforce CHECK and foreign key constraints during the copy.
            SqlBulkCopy sbc = new SqlBulkCopy(_conn, SqlBulkCopyOptions.CheckConstraints, _tran);
            // With this batch size, 4500 rows are sent in 3 batches. Inside a transaction, they
            // commit or roll back together with that transaction.
            sbc.BatchSize = 2000;
            sbc.DestinationTableName = table.TableName;
            sbc.WriteToServer(table);
        }

        // UPDATEs existing rows in a target SQL Server table with rows from the DataTable (based on ID of course)
        // used for transfering locally stored data back to central server, which should have the same schema and table name locally
        public void MergeTable(DataTable table, bool deleteEnabled = false)
        {
            CheckTableName(table);
            // This reads the whole destination table into memory just for key lookup, so cost
            // grows with the size of the destination, not of the input.
            string sql = "SELECT * FROM " + table.TableName;
            SqlDataAdapter sqlDumpAdapter;
            using (sqlDumpAdapter = new SqlDataAdapter(sql, _conn))
            {
                sqlDumpAdapter.SelectCommand.Transaction = _tran;
                // make dataset that has keys to check if the SQL row exists yet
                DataTable matchup = new DataTable();
                sqlDumpAdapter.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                // AddWithKey gives matchup the destination's PrimaryKey. Rows.Contains below needs
                // a key, so the destination table must have one.
                sqlDumpAdapter.Fill(matchup);

                // need to clear out old rows for the subsequent fill below
                sqlDumpAdapter.SelectCommand.CommandText = "SELECT TOP 0 * FROM " + table.TableName;
               
                // need clone because DataColumns get messed up somehow
                DataColumn[] primaryKeys = matchup.PrimaryKey.Clone() as DataColumn[];
                DataColumn[] localPrimaryKeys = new DataColumn[primaryKeys.Length];

                // the DataColumn's dataset is used by DataTable::Contains()
                // so we have to use our matchup table/src to make subsequent operations work
                for (int i = 0; i < primaryKeys.Length; i++)
                {
                    // Every destination key column must exist by name in table. A missing name
                    // yields null, and assigning the PrimaryKey then throws.
                    localPrimaryKeys[i] = table.Columns[primaryKeys[i].ColumnName];
                }

                // Setting this throws if table already holds duplicate key values.
                table.PrimaryKey = localPrimaryKeys;

                // flag all rows in our src table as Modified or Added for future update
                foreach (DataRow row in table.Rows)
                {
                    // need to get a list of key values for a given row for row based key
                    // index/match ups
                    object[] keys = new object[primaryKeys.Count()];
                    // The key is read by the destination column's name, so the local table's
                    // columns may sit in any order.
                    for (int i = 0; i < primaryKeys.Count(); i++ ) keys[i] = row[localPrimaryKeys[i]];

                    // if the row exists in the SQL destination table already then we need to update it
                    // otherwise we need to add it to the dest table
                    if (matchup.Rows.Contains(keys))
                        row.SetModified();
                    else
                        row.SetAdded();
                }

                // this is more efficient than doing each row at a time (default = 1)    
                sqlDumpAdapter.UpdateBatchSize = 1000;

                using (SqlCommandBuilder cb = new SqlCommandBuilder(sqlDumpAdapter))
                {
                    // With OverwriteChanges, the UPDATE matches on key columns only. Rows on the
                    // server are overwritten whatever they hold now.
                    cb.ConflictOption = ConflictOption.OverwriteChanges;

                    sqlDumpAdapter.InsertCommand = cb.GetInsertCommand().Clone();
                    sqlDumpAdapter.InsertCommand.Transaction = _tran;

                    sqlDumpAdapter.UpdateCommand = cb.GetUpdateCommand().Clone();
                    sqlDumpAdapter.UpdateCommand.Transaction = _tran;
                }

                sqlDumpAdapter.Update(table);
            }
        }

        public void MergeImportManagerConceptTypes(DataTable centralConceptTypes)
        {
            // The select lists only these two columns, so the generated INSERT and UPDATE write
            // only them.
            using (SqlDataAdapter adapter = new SqlDataAdapter("SELECT CYVAVIK_Concept_Type_ID, CYVAVIK_Concept_Type_Name FROM CYVAVIK.CYVAVIK_Concept_Types", _conn))
            {
                adapter.SelectCommand.Transaction = _tran;
                // make dataset that has keys to check if the SQL row exists yet
                DataTable matchup = new DataTable();
                adapter.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                adapter.Fill(matchup);

                // flag all rows in our src table as Modified or Added for future update
                foreach (DataRow row in centralConceptTypes.Rows)
                {
                    // This single-value lookup works only while the concept type table has a
                    // one-column primary key.
                    if (matchup.Rows.Contains(row["CYVAVIK_Concept_Type_ID"]))
                        row.SetModified();
                    else
                        row.SetAdded();
                }

                // this is more efficient than doing each row at a time (default = 1)    
                adapter.UpdateBatchSize = 1000;

                using (SqlCommandBuilder cb = new SqlCommandBuilder(adapter))
                {
                    cb.ConflictOption = ConflictOption.OverwriteChanges;

                    // true makes the parameters named after the columns rather than numbered.
                    SqlCommand command = cb.GetInsertCommand(true).Clone();
                    command.Transaction = _tran;
                    adapter.InsertCommand = command;

                    command = cb.GetUpdateCommand(true).Clone();
                    command.Transaction = _tran;
                    adapter.UpdateCommand = command;
                }

                // Update(DataTable) looks up mappings by the DataTable's TableName.
                // centralConceptTypes must therefore be named CYVAVIK_Concept_Types for its
                // CYVAVIK_Concept_Type_Description column to feed CYVAVIK_Concept_Type_Name.
                var mapping = new DataTableMapping("CYVAVIK.CYVAVIK_Concept_Types", "CYVAVIK_Concept_Types");
                mapping.ColumnMappings.Add("CYVAVIK_Concept_Type_Name", "CYVAVIK_Concept_Type_Description");
                adapter.TableMappings.Add(mapping);

                adapter.Update(centralConceptTypes);
            }
        }

        public void MergeImportManagerConcepts(DataTable centralConcepts)
        {
            using (SqlDataAdapter adapter = new SqlDataAdapter("SELECT CYVAVIK_Concept_ID, CYVAVIK_Concept_Type_ID, CYVAVIK_Concept_Name, Active_From, Active_To, Is_Active FROM CYVAVIK.CYVAVIK_Concepts", _conn))
            {
                adapter.SelectCommand.Transaction = _tran;
                // make dataset that has keys to check if the SQL row exists yet
                DataTable matchup = new DataTable();
                adapter.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                adapter.Fill(matchup);

                // flag all rows in our src table as Modified or Added for future update
                foreach (DataRow row in centralConcepts.Rows)
                {
                    // Same as for concept types: this relies on a one-column key,
                    // CYVAVIK_Concept_ID.
                    if (matchup.Rows.Contains(row["CYVAVIK_Concept_ID"]))
                        row.SetModified();
                    else
                        row.SetAdded();
                }

                // this is more efficient than doing each row at a time (default = 1)    
                adapter.UpdateBatchSize = 1000;

                using(SqlCommandBuilder cb = new SqlCommandBuilder(adapter))
                {
                    cb.ConflictOption = ConflictOption.OverwriteChanges;

                    SqlCommand command = cb.GetInsertCommand(true).Clone();
                    command.Transaction = _tran;
                    adapter.InsertCommand = command;

                    command = cb.GetUpdateCommand(true).Clone();
                    command.Transaction = _tran;
                    adapter.UpdateCommand = command;
                }

                // This applies only when centralConcepts is named CYVAVIK_Concepts. Its
                // concept_desc and active columns are then written to CYVAVIK_Concept_Name and
                // Is_Active; other columns must carry the database names.
                var mapping = new DataTableMapping("CYVAVIK.CYVAVIK_Concepts", "CYVAVIK_Concepts");
                mapping.ColumnMappings.Add("CYVAVIK_Concept_Name", "concept_desc");
                mapping.ColumnMappings.Add("Is_Active", "active");
                adapter.TableMappings.Add(mapping);

                adapter.Update(centralConcepts);
            }
        }


        public void DeleteSourceTable(DataTable table)
        {
            CheckTableName(table);
            DeleteSourceTable(table.TableName);
        }


        public void DeleteSourceTable(string tableName)
        {
            if (tableName == null) throw new ArgumentNullException("tableName");
            // This removes every row of the table and leaves the table itself in place.
            using (SqlCommand cmd = new SqlCommand("DELETE FROM " + tableName, _conn))
            {
                cmd.Transaction = _tran;
                cmd.CommandType = CommandType.Text;
                cmd.ExecuteNonQuery();
            }
        }


        public void DeleteSourceTable(DataTable table, Guid Id, IdType type = IdType.Case)
        {
            CheckTableName(table);
            DeleteSourceTable(table.TableName, Id, type);
        }


        public void DeleteSourceTable(string tableName, Guid Id, IdType type = IdType.Case)
        {
            if (tableName == null) throw new ArgumentNullException("tableName");

            string sql = null;

            switch (type)
            {
                case IdType.Case:
                    sql = "DELETE FROM " + tableName + " WHERE CYVAVIK_Case_ID = @ID";
                    break;
                case IdType.Patient:
                    sql = "DELETE FROM " + tableName + " WHERE CYVAVIK_Patient_ID = @ID";
                    break;
                case IdType.NSQIP:
                    sql = "DELETE FROM " + tableName + " WHERE CYVAVIK_NSQIP_Case_ID = @ID";
                    break;
                case IdType.Note:
                    sql = "DELETE FROM " + tableName + " WHERE CYVAVIK_Note_ID = @ID";
                    break;
                case IdType.Preop:
                    sql = "DELETE FROM " + tableName + " WHERE CYVAVIK_Preop_Note_ID = @ID";
                    break;
            }
                                
            
            using (SqlCommand command = _conn.CreateCommand())
            {
                command.Transaction = _tran;
                command.CommandText = sql;
                command.CommandType = CommandType.Text;

                command.Parameters.AddWithValue("@ID", Id);

                // don't allow the command to timeout on slower computers
                command.CommandTimeout = 180;
                command.ExecuteNonQuery();
            }
        }
    }
}
