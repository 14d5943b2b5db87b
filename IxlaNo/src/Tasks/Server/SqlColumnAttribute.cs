/*
 * Property attribute carrying a column name, set by the constructor and changeable afterwards.
 */
using System;

namespace IxlaNo.Tasks.Server
{
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class SqlColumnAttribute : Attribute
	{
		string _columnName;

		public SqlColumnAttribute(string columnName)
		{
			_columnName = columnName;
		}

		public string ColumnName
		{
			get { return _columnName; }
			set { _columnName = value; }
		}
	}
}
