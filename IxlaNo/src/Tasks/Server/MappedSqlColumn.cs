/*
 * Maps one task-type property to a SQL column. Create picks a subclass from the property's
 * attributes and type, and the base class reads name, length, nullability and key membership from
 * the TaskTypePropertyAttributes it holds. Values go out through GetSqlValue and come back through
 * SetMappedProperty. Both screen out null, and DBNull on the way in, before calling the virtual
 * Core conversions, so overrides only ever receive non-null values. GetSqlType and
 * GetSqlTypeDeclaration derive the column's SQL type text from the same attributes.
 */
using System;
using System.Data;
using System.Text;
using System.IO;
using System.Xml.Linq;

using IxlaNo.Data;
using IxlaNo.Encoding;
using IxlaNo.Reflection;

namespace IxlaNo.Tasks.Server
{
	public abstract class MappedSqlColumn
	{
		protected TaskTypePropertyAttributes _taskTypePropertyAttributes;

		public static MappedSqlColumn Create(TaskTypePropertyAttributes attributes)
		{
			MappedSqlColumn mappedColumn;
			// First match wins: SqlBinaryExtendedAscii, then SqlXml, then an enum property type,
			// else the pass-through default.
			if (attributes.PropertyInfo.HasAttribute(typeof(SqlBinaryExtendedAsciiAttribute)))
			{
				mappedColumn = new BinaryAsciiMappedSqlColumn();
			}
			else if (attributes.PropertyInfo.HasAttribute(typeof(SqlXmlAttribute)))
			{
				mappedColumn = new XmlMappedSqlColumn();
			}
			else if (attributes.PropertyInfo.PropertyType.IsEnum())
			{
				mappedColumn = new EnumMappedSqlColumn();
			}
			else
			{
				mappedColumn = new DefaultMappedSqlColumn();
			}

			// Set after construction because the subclasses only have default constructors; every
			// accessor below dereferences this field.
			mappedColumn._taskTypePropertyAttributes = attributes;
			return mappedColumn;
		}

		public void SetMappedProperty(Object parent, object sqlValue)
		{
			var value = ConvertToPropertyValue(sqlValue);
			this.PropertyInfo.SetValue(parent, value);
		}

		public string GetSqlTypeDeclaration()
		{
			// Examples: SqlVarChar with Length 50 gives "[varchar](50)", SqlXml with no length
			// gives "[xml]", and SqlBinaryExtendedAscii with no length gives "[nvarchar](max)".
			return string.Format("[{0}]{1}", GetSqlType().ToString().ToLower(), GetSqlLengthString());
		}

		public SqlDbType GetSqlType()
		{
			// Explicit SQL attributes take precedence over the CLR type and are checked in the
			// order Xml, BinaryExtendedAscii, VarChar.
			if (this.PropertyInfo.HasAttribute(typeof(SqlXmlAttribute)))
			{
				return SqlDbType.Xml;
			}
			if (this.PropertyInfo.HasAttribute(typeof(SqlBinaryExtendedAsciiAttribute)))
			{
				return SqlDbType.NVarChar;
			}
			if (this.PropertyInfo.HasAttribute(typeof(SqlVarCharAttribute)))
			{
				return SqlDbType.VarChar;
			}

			var innerType = this.PropertyInfo.PropertyType.GetInnerType();
			// Enums are mapped by their underlying integral type.
			if (innerType.IsEnum)
			{
				innerType = Enum.GetUnderlyingType(innerType);
			}
			return SqlTypeMapper.GetSqlType(innerType);
		}

		public object GetSqlValue(Object parent)
		{
			var propertyValue = this.PropertyInfo.GetValue(parent);
			if (propertyValue == null)
			{
				return null;
			}
			return ConvertToSqlValueCore(propertyValue);
		}

		public string ColumnName
		{
			get { return _taskTypePropertyAttributes.ColumnName; }
		}

		public int? Length
		{
			get { return _taskTypePropertyAttributes.Length; }
		}

		public bool IsNullable
		{
			get { return _taskTypePropertyAttributes.IsNullable; }
		}

		public bool IsInNaturalKey
		{
			get { return _taskTypePropertyAttributes.IsInNaturalKey; }
		}

		public PropertyInfoWrapper PropertyInfo
		{
			get { return _taskTypePropertyAttributes.PropertyInfo; }
		}

		protected virtual object ConvertToPropertyValueCore(object sqlValue)
		{
			return sqlValue;
		}

		protected virtual object ConvertToSqlValueCore(object propertyValue)
		{
			return propertyValue;
		}

		private string GetSqlLengthString()
		{
			string lengthString = string.Empty;
			if (this.Length != null)
			{
				// SqlLengthAttribute.Max (int.MaxValue) renders as "(max)"; any other value
				// renders literally, so 50 gives "(50)".
				if (this.Length == SqlLengthAttribute.Max)
				{
					lengthString = "(max)";
				}
				else
				{
					lengthString = "(" + this.Length + ")";
				}
			}
			else if(this.PropertyInfo.HasAttribute(typeof(SqlBinaryExtendedAsciiAttribute)))
			{
				lengthString = "(max)";
			}
			return lengthString;
		}

		private object ConvertToPropertyValue(object sqlValue)
		{
			if (sqlValue == null)
			{
				return null;
			}
			if (sqlValue is DBNull)
			{
				return null;
			}
			return ConvertToPropertyValueCore(sqlValue);
		}
	}

	public class DefaultMappedSqlColumn : MappedSqlColumn
	{
	}

	public class XmlMappedSqlColumn : MappedSqlColumn
	{
		protected override object ConvertToSqlValueCore(object propertyValue)
		{
			// Requires exactly a string; any other type throws InvalidOperationException.
			if (propertyValue.GetType() != typeof(string))
			{
				throw new InvalidOperationException();
			}
			// Round-trips the text through XDocument, so malformed XML throws here and the stored
			// value is the re-serialized document, not the input verbatim.
			var document = XDocument.Parse(propertyValue as string);
			var textWriter = new StringWriter();
			document.Save(textWriter);
			return textWriter.GetStringBuilder().ToString();
		}
	}

	public class EnumMappedSqlColumn : MappedSqlColumn
	{
		protected override object ConvertToPropertyValueCore(object sqlValue)
		{
			// Enum.Parse also accepts numeric text, so a stored 2 becomes "2" and then the member
			// whose value is 2.
			return Enum.Parse(PropertyInfo.PropertyType.GetInnerType(), sqlValue.ToString());
		}

		protected override object ConvertToSqlValueCore(object propertyValue)
		{
			return EnumHelper.GetUnderlyingObjectOfEnum(propertyValue);
		}
	}

	public class BinaryAsciiMappedSqlColumn : MappedSqlColumn
	{
		protected override object ConvertToPropertyValueCore(object sqlValue)
		{
			// Both directions require a byte[] property, and reading also requires a string column
			// value; either mismatch throws InvalidOperationException.
			if (PropertyInfo.PropertyType.Type != typeof(byte[]))
			{
				throw new InvalidOperationException();
			}
			if (sqlValue.GetType() != typeof(string))
			{
				throw new InvalidOperationException();
			}
			return ExtendedAsciiEncoding.Instance.GetBytes(sqlValue as string);
		}

		protected override object ConvertToSqlValueCore(object propertyValue)
		{
			if (PropertyInfo.PropertyType.Type != typeof(byte[]))
			{
				throw new InvalidOperationException();
			}
			return ExtendedAsciiEncoding.Instance.GetString(propertyValue as byte[]);
		}
	}
}
