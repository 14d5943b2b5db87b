/*
 * Extends CommandWrapper so a mapped property value can be added as a stored-procedure parameter
 * named after its column.
 */
using System;

using IxlaNo.Data;

namespace IxlaNo.Tasks.Server
{
	public class MappingCommandWrapper : CommandWrapper
	{
		public MappingCommandWrapper(string storedProcedureName) : base(storedProcedureName)
		{
		}

		public void AddMappedParameter(Object parent, MappedSqlColumn mappedSqlColumn)
		{
			// The value is already converted for SQL and may be null; the length overload is used
			// only when the column declares a length.
			var value = mappedSqlColumn.GetSqlValue(parent);
			if (mappedSqlColumn.Length.HasValue)
			{
				this.Parameters.AddObject(mappedSqlColumn.ColumnName, value, mappedSqlColumn.Length.Value);
			}
			else
			{
				this.Parameters.AddObject(mappedSqlColumn.ColumnName, value);
			}
		}
	}
}
