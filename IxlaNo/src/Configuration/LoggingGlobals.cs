/*
 * Holds the static log name "IxlaNo" used for logging.
 */
namespace IxlaNo.Configuration
{
    public class LoggingGlobals
    {
        public static readonly string IxlaNoLogName = "IxlaNo";
    }
}
