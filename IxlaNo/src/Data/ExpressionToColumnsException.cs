/*
 * Exception for an expression that cannot be turned into columns. The format overload runs
 * string.Format on its arguments and passes the text to the message constructor.
 */
using System;
using System.Runtime.Serialization;

namespace IxlaNo.Data
{
	[Serializable]
	public class ExpressionToColumnsException : Exception
	{
		public ExpressionToColumnsException(string format, params object[] args)
			: this(string.Format(format, args))
		{
		}
		public ExpressionToColumnsException(string message)
			: base(message)
		{
		}

		protected ExpressionToColumnsException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
