/*
 * Wraps a FieldInfo so callers can read and write the field on a given instance, get its type as a
 * TypeWrapper, and look up attributes. Attribute lookups see only attributes declared on the field
 * itself, not inherited ones.
 */
namespace IxlaNo.Reflection
{
	using System;
	using System.Reflection;
	public class FieldInfoWrapper
	{
		private FieldInfo _fieldInfo;
		public FieldInfoWrapper(FieldInfo fieldInfo)
		{
			_fieldInfo = fieldInfo;
		}
		public TypeWrapper FieldType
		{
			get { return new TypeWrapper(_fieldInfo.FieldType); }
		}
		public string Name
		{
			get { return _fieldInfo.Name; }
		}
		public FieldInfo FieldInfo
		{
			get { return _fieldInfo; }
		}

		public object GetValue(object parent)
		{
			return _fieldInfo.GetValue(parent);
		}
		public void SetValue(object parent, object value)
		{
			_fieldInfo.SetValue(parent, value);
		}

		public bool HasAttribute(Type attributeType)
		{
			return _fieldInfo.IsDefined(attributeType, false);
		}
		/// <summary>
		/// Returns the first TAttribute found on the field, or null when none is declared.
		/// </summary>
		public TAttribute GetAttribute<TAttribute>()
			where TAttribute : Attribute
		{
			foreach (var a in _fieldInfo.GetCustomAttributes(typeof(TAttribute), false))
			{
				return (TAttribute)a;
			}
			return null;
		}
	}
}
