/*
 * Builds T-SQL text fragments from a MappedSqlColumn's column name, property name, SQL type
 * declaration and nullability. The fragments cover column definitions, procedure parameters,
 * select, insert, update and OUTPUT items, XQuery value() extractions and null-aware comparisons.
 * Column names are inserted as they are; only the definition and XQuery forms wrap them in
 * brackets.
 */
using IxlaNo.Tasks.Server;

namespace IxlaNo.Tasks.Utilities
{
	public static class MappedSqlColumnFormatter
	{
		public static string GetTableColumn(MappedSqlColumn mappedSqlColumn)
		{
			var nullness = mappedSqlColumn.IsNullable ? "NULL" : "NOT NULL";
			return string.Format( "[{0}] {1} {2}", mappedSqlColumn.ColumnName, mappedSqlColumn.GetSqlTypeDeclaration(), nullness );
		}

		public static string GetNullableTableColumn( MappedSqlColumn mappedSqlColumn )
		{
			// Omits any NULL or NOT NULL clause, leaving nullability to the server's default.
			return string.Format("[{0}] {1}", mappedSqlColumn.ColumnName, mappedSqlColumn.GetSqlTypeDeclaration());
		}

		public static string GetStoredProcedureParameter( MappedSqlColumn mappedSqlColumn )
		{
			return string.Format("@{0} {1}", mappedSqlColumn.ColumnName, mappedSqlColumn.GetSqlTypeDeclaration());
		}

		/// <summary>
		/// Reads the property's child element from the XML node named by nodeName. xml columns are
		/// read as nvarchar(max) and converted back to xml. byte[] properties declared as
		/// nvarchar(max) are read as varbinary(max) and converted to varchar(max). Every other
		/// column is read with its own type declaration. For example, property Id, column Id,
		/// declaration [int] and node T give "T.value( './Id[1]', '[int]' ) as [Id]".
		/// </summary>
		public static string GetXQueryColumn(MappedSqlColumn mappedSqlColumn, string nodeName)
		{
			var propertyName = mappedSqlColumn.PropertyInfo.Name;
			var xpathReadType = mappedSqlColumn.GetSqlTypeDeclaration();
			var variableName = mappedSqlColumn.ColumnName;

			if( mappedSqlColumn.GetSqlTypeDeclaration() == "[xml]" )
				return string.Format("convert(xml, {2}.value('./{0}[1]', 'nvarchar(max)')) as [{1}]", propertyName, variableName, nodeName);

			if( mappedSqlColumn.GetSqlTypeDeclaration() == "[nvarchar](max)" && mappedSqlColumn.PropertyInfo.PropertyType.Type == typeof(byte[]))
				return string.Format("convert(varchar(max), {2}.value('./{0}[1]', 'varbinary(max)')) as [{1}]", propertyName, variableName, nodeName);

			return string.Format("{3}.value( './{0}[1]', '{1}' ) as [{2}]", propertyName, xpathReadType, variableName, nodeName );
		}
		
		public static string GetOutputColumn(MappedSqlColumn mappedSqlColumn)
		{
			// The inserted prefix refers to the new row values inside an OUTPUT clause.
			return "inserted." + mappedSqlColumn.ColumnName;
		}

		public static string GetSelectColumn(MappedSqlColumn mappedSqlColumn)
		{
			return mappedSqlColumn.ColumnName;
		}

		public static string GetSelectColumn( MappedSqlColumn mappedSqlColumn, string qualifier )
		{
			return string.Format("{0}.{1}", qualifier, mappedSqlColumn.ColumnName );
		}

		public static string GetInsertColumn(MappedSqlColumn mappedSqlColumn)
		{
			return string.Format("@{0}", mappedSqlColumn.ColumnName );
		}

		public static string GetUpdateColumn(MappedSqlColumn mappedSqlColumn)
		{
			return string.Format("{0} = @{0}", mappedSqlColumn.ColumnName );
		}

		public static string GetUpdateNullableColumn(MappedSqlColumn mappedSqlColumn)
		{
			// Plain = never matches two NULLs, so the second branch treats NULL against NULL as
			// equal. Column X gives "(X = @X OR (X is NULL AND @X is NULL))".
			return string.Format("({0} = @{0} OR ({0} is NULL AND @{0} is NULL))", mappedSqlColumn.ColumnName);
		}

		public static string GetQualifiedCompare(MappedSqlColumn mappedSqlColumn, string leftQualifier, string rightQualifier)
		{
			return string.Format( "{1}.{0} = {2}.{0}", mappedSqlColumn.ColumnName, leftQualifier, rightQualifier );
		}

		public static string GetQualifiedNullableColumnCompare(MappedSqlColumn mappedSqlColumn, string leftQualifier, string rightQualifier)
		{
			// Same null-aware equality between two qualified sides. Column X with qualifiers a and
			// b gives "(a.X = b.X OR (a.X is NULL AND b.X is NULL))".
			return string.Format("({1}.{0} = {2}.{0} OR ({1}.{0} is NULL AND {2}.{0} is NULL))", mappedSqlColumn.ColumnName, leftQualifier, rightQualifier );
		}
	}
}
