/*
 * Routes the success and failure notifications of FailureAwareAsyncInvoke through an
 * ISingleThreadInvoker: each override hands the base notification to BeginInvokeOrCall instead of
 * running it directly on the thread that called the override.
 */
using System;

namespace IxlaNo.Threading
{
    public class SingleThreadResultFailureAwareAsyncInvoke<TResult> : FailureAwareAsyncInvoke<TResult>
    {
        private readonly ISingleThreadInvoker _singleThreadInvoker;

        public SingleThreadResultFailureAwareAsyncInvoke(ISingleThreadInvoker singleThreadInvoker, MethodToTryCallback methodToTry)
            : base(methodToTry)
        {
            _singleThreadInvoker = singleThreadInvoker;
        }

        protected override void OnSucceeded(TResult result)
        {
            // Goes through BaseOnSucceeded so the queued call reaches the base implementation;
            // calling OnSucceeded here would hit this override and queue again.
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
