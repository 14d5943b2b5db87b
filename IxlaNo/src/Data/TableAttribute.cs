/*
 * Marks a class with its database table name and that table's identifier column; the attribute
 * applies only to classes.
 */
using System;

namespace IxlaNo.Data
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute : Attribute
    {
        public TableAttribute(string tableName, string idColumnName)
        {
            this.TableName = tableName;
            this.IDColumnName = idColumnName;
        }

        public string TableName { get; set; }
        public string IDColumnName { get; set; }
    }
}
