/*
 * Thrown by Concat when the chain being added does not start at the table the current chain ends
 * at. The message names both tables.
 */
using System;
using System.Runtime.Serialization;

namespace IxlaNo.Data
{
	[Serializable]
	public class TableOrJoinConcatException : Exception
	{
		public TableOrJoinConcatException(string expectedTableName, string actualTableName)
			: base(string.Format("Expected table '{0}', got '{1}'", expectedTableName, actualTableName))
		{
		}

		protected TableOrJoinConcatException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
