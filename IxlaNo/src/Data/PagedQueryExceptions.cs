using System;
using System.Runtime.Serialization;

namespace IxlaNo.Data
{
    /// <summary>
    /// The base class for paged query exceptions.
    /// </summary>
    public abstract class PagedQueryException : Exception
    {
        /// <summary>
        /// Creates a new exception.
        /// </summary>
        /// <param name="messageFormat">The exception message.</param>
        /// <param name="args">The message arguments.</param>
        public PagedQueryException(string messageFormat, params object[] args)
            : base(string.Format(messageFormat, args))
        {
        }

        /// <summary>
        /// Deserialization rebuilds the exception through this constructor, with the message read
        /// back from info rather than formatted again. The format arguments are never stored
        /// separately, so a miss count or query ID survives only inside Message.
        /// </summary>
        protected PagedQueryException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// Thrown when the data matching the query conditions have changed.
    /// </summary>
    public class PagedQueryDataModifiedException : PagedQueryException
    {
        /// <summary>
        /// Creates a new exception.
        /// </summary>
        public PagedQueryDataModifiedException()
            : base("The data matching the query conditions has changed, please re-execute the initial query")
        {
        }

        /// <summary>
        /// Used when deserializing. This exception has no arguments, so only the fixed message is
        /// restored.
        /// </summary>
        protected PagedQueryDataModifiedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// Thrown when the paged query need to skip too many results for a page.
    /// </summary>
    public class PagedQueryTooManyMissesException : PagedQueryException
    {
        /// <summary>
        /// Creates a new exception.
        /// </summary>
        public PagedQueryTooManyMissesException(int consecutiveMisses)
            : base("Queried {0} items without finding a valid one, please use more restrictive criteria", consecutiveMisses)
        {
        }

        /// <summary>
        /// Used when deserializing. The consecutive miss count is recovered only as part of the
        /// message text.
        /// </summary>
        protected PagedQueryTooManyMissesException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// Thrown when a paged query is previously run skipping too many results for a page.
    /// </summary>
    public class PagedQuerySkipTooFarException : PagedQueryException
    {
        /// <summary>
        /// Creates a new exception.
        /// </summary>
        public PagedQuerySkipTooFarException(int maxConsecutiveMisses)
            : base("Cannot skip more than {0} items, please avoid jumping directly to the end of a big results' list", maxConsecutiveMisses)
        {
        }

        /// <summary>
        /// Used when deserializing. The skip limit is recovered only as part of the message text.
        /// </summary>
        protected PagedQuerySkipTooFarException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// Thrown when the query ID is not found.
    /// </summary>
    public class PagedQueryNotFoundException : PagedQueryException
    {
        /// <summary>
        /// Creates a new exception.
        /// </summary>
        public PagedQueryNotFoundException(Guid queryID)
            : base("The query '{0}' does not exist or it has expired, please re-execute the initial query", queryID)
        {
        }

        /// <summary>
        /// Used when deserializing. The query ID is recovered only as part of the message text.
        /// </summary>
        protected PagedQueryNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
