/*
 * Returns an enum value boxed as its underlying integral type, such as int for an int-based enum.
 */
using System;
using System.Globalization;
namespace IxlaNo.Reflection
{
	public static class EnumHelper
	{
		public static object GetUnderlyingObjectOfEnum(object enumValue)
		{
			Type t = Enum.GetUnderlyingType(enumValue.GetType());
			return (enumValue as IConvertible).ToType(t, new NumberFormatInfo());
		}
	}
}
