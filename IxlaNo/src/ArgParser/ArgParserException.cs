/*
 * Exception thrown for any argument problem, carrying a help-request flag and the printable usage
 * text; both are written and read back during serialization.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace IxlaNo.ArgParser
{
    [Serializable]
    public class ArgParserException : Exception
    {
        public ArgParserException()
        {
            // Starts empty so readers of UsageMessage never get null unless it is set to null.
            UsageMessage = string.Empty;
        }

        public ArgParserException(string message)
            : base(message)
        {
            UsageMessage = string.Empty;
        }

        public ArgParserException(string message, Exception exception)
            : base(message, exception)
        {
            UsageMessage = string.Empty;
        }

        /// <summary>
        /// Used for help switches, where PrintUsageMessage omits the error line.
        /// </summary>
        public ArgParserException(string message, bool helpRequested)
            : this(message)
        {
            HelpRequested = helpRequested;
        }

        /// <summary>
        /// Restores the two extra values under the same keys GetObjectData writes; renaming a key
        /// in one place breaks the other.
        /// </summary>
        protected ArgParserException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            HelpRequested = info.GetBoolean("HelpRequested");
            UsageMessage = info.GetString("UsageMessage");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);

            info.AddValue("HelpRequested", HelpRequested);
            info.AddValue("UsageMessage", UsageMessage);
        }

        public bool HelpRequested { get; set; }

        public string UsageMessage { get; set; }

    }

}
