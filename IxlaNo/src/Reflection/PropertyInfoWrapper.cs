/*
 * Wraps a PropertyInfo so a property can be read or written on a given instance and its attributes
 * inspected, in the same way FieldInfoWrapper does for fields.
 */
namespace IxlaNo.Reflection
{
	using System;
	using System.Reflection;
	public class PropertyInfoWrapper
	{
		private PropertyInfo _propertyInfo;
		public PropertyInfoWrapper(PropertyInfo propertyInfo)
		{
			_propertyInfo = propertyInfo;
		}
		public TypeWrapper PropertyType
		{
			get { return new TypeWrapper(_propertyInfo.PropertyType); }
		}
		public string Name
		{
			get { return _propertyInfo.Name; }
		}
		public PropertyInfo PropertyInfo
		{
			get { return _propertyInfo; }
		}

		/// <summary>
		/// Passes null index arguments, which suits properties that take no index.
		/// </summary>
		public object GetValue(object parent)
		{
			return _propertyInfo.GetValue(parent, null);
		}
		public void SetValue(object parent, object value)
		{
			_propertyInfo.SetValue(parent, value, null);
		}

		public bool HasAttribute(Type attributeType)
		{
			return _propertyInfo.IsDefined(attributeType, false);
		}
		/// <summary>
		/// Returns the first TAttribute declared on the property itself, or null if there is none.
		/// </summary>
		public TAttribute GetAttribute<TAttribute>()
			where TAttribute : Attribute
		{
			foreach (var a in _propertyInfo.GetCustomAttributes(typeof(TAttribute), false))
			{
				return (TAttribute)a;
			}
			return null;
		}
	}
}
