/*
 * Checks a method's attributes, looking only at those declared directly on it rather than
 * inherited; GetAttribute returns the first match or null.
 */
namespace IxlaNo.Reflection
{
	using System;
	using System.Reflection;
	public class MethodInfoWrapper
	{
		private MemberInfo _memberInfo;

		public MethodInfoWrapper(MethodInfo methodInfo)
		{
			_memberInfo = methodInfo;
		}

		public bool HasAttribute(Type attributeType)
		{
			return _memberInfo.IsDefined(attributeType, false);
		}

		public TAttribute GetAttribute<TAttribute>()
			where TAttribute : Attribute
		{
			foreach (var a in _memberInfo.GetCustomAttributes(typeof(TAttribute), false))
			{
				return (TAttribute)a;
			}
			return null;
		}
	}
}
