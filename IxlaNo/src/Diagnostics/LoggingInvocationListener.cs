using System.Linq;
using System.Xml.Serialization;

namespace IxlaNo.Diagnostics
{
    /// <summary>
    /// Represents an invocation listener that logs its method calls.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class LoggingInvocationListener<T> : IInvocationListener
    {
        /// <summary>
        /// The underlying serializer that may be used
        /// to serialize any kind of data about the method invocation to 
        /// log that to a file.
        /// </summary>
        private InvocationLogSerializer<T> _serializer;

        /// <summary>
        /// Indicates that the file based xmlserializer should be used with the logPath specified
        /// </summary>
        public LoggingInvocationListener(string logPath)
        {
            // The serializer is created once for each listener and bound to one log path, then
            // reused for every logged call.
            _serializer = new InvocationLogSerializer<T>(logPath);
        }

        /// <summary>
        /// Logs the method invocation to the log path
        /// </summary>
        /// <param name="methodInvocation">The method invocation that occurred</param>
        public void LogMethodInvocation(MethodInvocation methodInvocation)
        {
            // Each invocation is appended as it arrives; nothing is buffered or filtered here.
            _serializer.Append(methodInvocation);
        }
    }
}
