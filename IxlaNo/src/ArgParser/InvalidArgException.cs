/*
 * An exception whose message is built by string.Format from a format string and arguments,
 * optionally wrapping an inner exception and restorable through binary serialization.
 */
using System;
using System.Runtime.Serialization;

namespace IxlaNo.ArgParser
{
    [Serializable]
    public class InvalidArgException : Exception
    {
        /// <summary>
        /// A format placeholder whose index has no matching argument makes string.Format throw
        /// FormatException while constructing this exception.
        /// </summary>
        public InvalidArgException(string messageFormat, params object[] args) : base(string.Format(messageFormat, args))
        {
        }

        public InvalidArgException(Exception innerException, string messageFormat, params object[] args)
            : base(string.Format(messageFormat, args), innerException)
        {
        }

        /// <summary>
        /// The serialization runtime uses this constructor to rebuild the exception from stored
        /// data.
        /// </summary>
        protected InvalidArgException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
