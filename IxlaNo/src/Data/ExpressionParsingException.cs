/*
 * Exception for an expression that cannot be parsed. Every public constructor ends in the string
 * form, which puts the expression text in front of the message. Callers may pass an Expression,
 * its text, or a format string with arguments.
 */
using System;
using System.Linq.Expressions;
using System.Runtime.Serialization;

namespace IxlaNo.Data
{
	[Serializable]
	public class ExpressionParsingException : Exception
	{
		public ExpressionParsingException(Expression expression, string format, params object[] args)
			: this(expression.ToString(), format, args)
		{
		}

		public ExpressionParsingException(Expression expression, string message)
			: this(expression.ToString(), message)
		{
		}

		public ExpressionParsingException(string expressionString, string format, params object[] args)
			: this(expressionString, string.Format(format, args))
		{
		}

		/// <summary>
		/// Example: ("x + 1", "bad token") gives the message "Unable to parse 'x + 1': bad token".
		/// </summary>
		public ExpressionParsingException(string expressionString, string message)
			: base(string.Format("Unable to parse '{0}': {1}", expressionString, message))
		{
		}

		protected ExpressionParsingException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
