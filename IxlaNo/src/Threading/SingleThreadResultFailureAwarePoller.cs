/*
 * Routes FailureAwarePoller's success and failure notifications through an ISingleThreadInvoker,
 * so the base OnSucceeded and OnFailed run via BeginInvokeOrCall rather than directly on the
 * thread that ran the poll.
 */
using System;

namespace IxlaNo.Threading
{
    public class SingleThreadResultFailureAwarePoller<TResult> : FailureAwarePoller<TResult>
    {
        private readonly ISingleThreadInvoker _singleThreadInvoker;

        public SingleThreadResultFailureAwarePoller(ISingleThreadInvoker singleThreadInvoker, MethodToTryCallback methodToTry, int successInterval, int failureInterval)
            : base(methodToTry, successInterval, failureInterval)
        {
            // Rejected here because every notification goes through the invoker.
            if (singleThreadInvoker == null)
                throw new ArgumentNullException();
            _singleThreadInvoker = singleThreadInvoker;
        }

        protected override void OnSucceeded(TResult result)
        {
            // Goes through BaseOnSucceeded so the queued call reaches
            // FailureAwarePoller.OnSucceeded and not this override again; BaseOnFailed plays the
            // same role for failures.
            _singleThreadInvoker.BeginInvokeOrCall(() => BaseOnSucceeded(result));
        }

        protected override void OnFailed(Exception exception)
        {
            _singleThreadInvoker.BeginInvokeOrCall(() => BaseOnFailed(exception));
        }

        private void BaseOnSucceeded(TResult result)
        {
            base.OnSucceeded(result);
        }

        private void BaseOnFailed(Exception exception)
        {
            base.OnFailed(exception);
        }
    }
}
