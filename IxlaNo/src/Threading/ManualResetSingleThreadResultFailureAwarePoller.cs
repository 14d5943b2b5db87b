/*
 * Passes -1 (Timeout.Infinite) for both intervals, so after each run the timer stays disarmed
 * until Reset arms it again.
 */
namespace IxlaNo.Threading
{
    public class ManualResetSingleThreadResultFailureAwarePoller<TResult> : SingleThreadResultFailureAwarePoller<TResult>
    {
        public ManualResetSingleThreadResultFailureAwarePoller(ISingleThreadInvoker singleThreadInvoker, MethodToTryCallback methodToTry)
            : base(singleThreadInvoker, methodToTry, -1, -1)
        {
        }

        public void Reset(int interval)
        {
            // Example: Reset(0) runs soon; Reset(2000) runs once after 2000 ms.
            Start(interval);
        }
    }
}
