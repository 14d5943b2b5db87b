/*
 * Thrown when conditions rendered with and without sub-queries, or sub-queries on different
 * columns, cannot be combined.
 */
using System;
using System.Runtime.Serialization;

namespace IxlaNo.Data
{
	[Serializable]
	public class RenderWithSubqueryException : Exception
	{
		public RenderWithSubqueryException(string format, params object[] args)
			: base(string.Format(format, args))
		{
		}

		protected RenderWithSubqueryException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
