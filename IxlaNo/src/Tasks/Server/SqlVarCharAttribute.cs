/*
 * Property marker making GetSqlType report varchar unless the Xml or extended-ASCII attributes
 * apply.
 */
using System;

namespace IxlaNo.Tasks.Server
{
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class SqlVarCharAttribute : Attribute
	{
		public SqlVarCharAttribute()
		{
		}
	}
}
