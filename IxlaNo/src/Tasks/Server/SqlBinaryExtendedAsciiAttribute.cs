/*
 * Property marker selecting the byte[]-to-nvarchar extended-ASCII column mapping.
 */
using System;

namespace IxlaNo.Tasks.Server
{
	[AttributeUsage(AttributeTargets.Property)]
    public sealed class SqlBinaryExtendedAsciiAttribute : Attribute
	{
        public SqlBinaryExtendedAsciiAttribute()
		{
		}
	}
}
