/*
 * Invoke only queues the work and returns at once, so both events fire later on a thread-pool
 * thread and not on the caller's thread; handlers should be attached before Invoke is called.
 */
using System;
using System.Threading;

namespace IxlaNo.Threading
{
    /// <summary>
    /// Runs MethodToTry once on a thread-pool thread and reports the result through OnSucceeded, or
    /// the exception through OnFailed; the one-shot counterpart of FailureAwarePoller.
    /// </summary>
    public class FailureAwareAsyncInvoke<TResult>
    {
        public delegate void SuccessEventHandler(TResult result);
        public delegate void FailureEventHandler(Exception exception);

        public FailureAwareAsyncInvoke(MethodToTryCallback methodToTry)
        {
            MethodToTry = methodToTry;
        }

        public void Invoke()
        {
            // MethodToTry is read when the queued work runs, not when Invoke is called, so setting
            // it in between changes what runs.
            ThreadPool.QueueUserWorkItem(state => Execute());
        }

        public event SuccessEventHandler Succeeded;
        public event FailureEventHandler Failed;
        public MethodToTryCallback MethodToTry { get; set; }

        protected virtual void OnSucceeded(TResult result)
        {
            // With no subscriber the result is dropped without notice.
            if (Succeeded != null)
                Succeeded(result);
        }

        protected virtual void OnFailed(Exception exception)
        {
            if (Failed != null)
                Failed(exception);
        }

        private void Execute()
        {
            TResult result;
            try
            {
                result = MethodToTry();
            }
            catch (Exception e)
            {
                OnFailed(e);
                return;
            }
            // Called outside the try, so an exception thrown by a Succeeded handler is not
            // reported through Failed.
            OnSucceeded(result);
        }

        public delegate TResult MethodToTryCallback();
    }
}
