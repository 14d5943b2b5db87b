/*
 * Parameterless marker attribute for classes; its presence is its only data.
 */
using System;

namespace IxlaNo.Tasks.Server
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class RequireSerialExecutionAttribute : Attribute
	{
		public RequireSerialExecutionAttribute()
		{
		}
	}
}
