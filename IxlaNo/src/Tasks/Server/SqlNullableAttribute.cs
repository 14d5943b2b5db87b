/*
 * Parameterless marker attribute for properties; its presence is its only data.
 */
using System;

namespace IxlaNo.Tasks.Server
{
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class SqlNullableAttribute : Attribute
	{
		public SqlNullableAttribute()
		{
		}
	}
}
