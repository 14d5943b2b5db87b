/*
 * Receiver of MethodInvocation records, one call for each logged invocation.
 */
namespace IxlaNo.Diagnostics
{
    public interface IInvocationListener
    {
        void LogMethodInvocation(MethodInvocation methodInvocation);
    }
}
