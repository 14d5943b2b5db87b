/*
 * Mutable holder for one property's mapping settings, and MappedSqlColumn reads every field
 * through it. A null Length means no size suffix in the column declaration, except for
 * extended-ASCII columns, which still get "(max)".
 */
using IxlaNo.Reflection;

namespace IxlaNo.Tasks.Server
{
	public class TaskTypePropertyAttributes
	{
		string _columnName;
		int? _length;
		bool _isNullable;
		bool _isInNaturalKey;

		PropertyInfoWrapper _propertyInfo;

		public string ColumnName
		{
			get { return _columnName; }
			set { _columnName = value; }
		}

		public int? Length
		{
			get { return _length; }
			set { _length = value; }
		}

		public bool IsNullable
		{
			get { return _isNullable; }
			set { _isNullable = value; }
		}

		public bool IsInNaturalKey
		{
			get { return _isInNaturalKey; }
			set { _isInNaturalKey = value; }
		}

		public PropertyInfoWrapper PropertyInfo
		{
			get { return _propertyInfo; }
			set { _propertyInfo = value; }
		}
	}
}
