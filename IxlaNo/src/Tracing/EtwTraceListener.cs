using System.Diagnostics;

namespace IxlaNo.Tracing
{
    /// <summary>
    /// Passes the trace text on to System.Diagnostics.Trace under the provider name as category.
    /// (EventProviderTraceListener is not available on Mono.)
    /// </summary>
    public class EtwTraceListener : TraceListener
    {
        private readonly string _providerName;

        public EtwTraceListener(string providerName)
            : base(providerName)
        {
            _providerName = providerName;
        }

        public override void Write(string message)
        {
            Trace.Write(message, _providerName);
        }

        public override void WriteLine(string message)
        {
            Trace.WriteLine(message, _providerName);
        }
    }
}
