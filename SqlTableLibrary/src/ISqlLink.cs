/*
 * Declares the operations for copying data between DataTables and SQL Server tables: whole-table,
 * id-filtered and joined pulls, schema-only pulls, inserts, merges and deletes. SqlLink implements
 * it, so callers can hold this interface and swap in a test double.
 */
using System;
using System.Data;

namespace SqlTableLibrary
{
    public interface ISqlLink
    {
        DataTable PullTable(string tableName);
        void PullTable(DataTable table);
        DataTable PullTable(string tableName, Guid Id, IdType type = IdType.Case);
        void PullTable(DataTable table, Guid Id, IdType type = IdType.Case);
        DataTable PullTable(string tableName, Guid Id, string joinTableName, string joinField);
        void PullTable(DataTable table, Guid Id, DataTable joinTable, string joinField);
        DataTable PullSchema(string tableName);
        void PullSchema(DataTable table);
        void PushTable(DataTable table);
        void MergeTable(DataTable table, bool deleteEnabled = false);
        void DeleteSourceTable(DataTable table);
        void DeleteSourceTable(string tableName);
        void DeleteSourceTable(DataTable table, Guid Id, IdType type = IdType.Case);
        void DeleteSourceTable(string tableName, Guid Id, IdType type = IdType.Case);
    }
    /// <summary>
    /// Chooses the id column that filters a pull or delete. SqlLink's id-filtered PullTable accepts
    /// only Case and Patient and throws for the rest, while its deletes accept all five.
    /// </summary>
    public enum IdType { Case, Patient, NSQIP, Note, Preop };
}
