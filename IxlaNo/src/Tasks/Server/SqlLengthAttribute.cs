/*
 * Property attribute carrying a column length; Max (int.MaxValue) renders as "(max)" in
 * declarations.
 */
using System;

namespace IxlaNo.Tasks.Server
{
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class SqlLengthAttribute : Attribute
	{
		public const int Max = int.MaxValue;

		int _length;

		public SqlLengthAttribute(int length)
		{
			_length = length;
		}

		public int Length
		{
			get { return _length; }
		}
	}
}
