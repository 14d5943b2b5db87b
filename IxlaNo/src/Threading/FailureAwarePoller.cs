/*
 * Runs a callback repeatedly on a one-shot System.Threading.Timer, and after each run re-arms the
 * timer with SuccessInterval or, if the callback threw, FailureInterval. Start, Stop, Dispose and
 * ManualExecute all work under _lockObject, and the _execute and _executing flags let only one run
 * proceed at a time; a tick or manual call that arrives during a run is skipped. If Start, Stop or
 * Dispose changes the timer during a run, _timerChangedDuringExecute stops the finishing run from
 * overwriting that schedule. WaitForExecutionToComplete blocks on the same monitor until the
 * active run pulses it at its end.
 */
using System;
using System.Threading;

namespace IxlaNo.Threading
{
    public class FailureAwarePoller<TResult> : IDisposable
    {
        public delegate void SuccessEventHandler(TResult result);
        public delegate void FailureEventHandler(Exception exception);
        private readonly object _lockObject = new object();
        /// <summary>
        /// _execute is cleared by Stop and Dispose and gates every run; _timerChangedDuringExecute
        /// records that a caller rescheduled the timer while a run was active.
        /// </summary>
        private bool _execute = true, _disposed, _executing, _timerChangedDuringExecute;
        private readonly Timer _timer;

        public FailureAwarePoller(MethodToTryCallback methodToTry, int successInterval, int failureInterval)
        {
            MethodToTry = methodToTry;
            SuccessInterval = successInterval;
            FailureInterval = failureInterval;
            // Created disarmed, so nothing runs until Start or ManualExecute is called.
            _timer = new Timer(RefreshTimer_Tick, null, Timeout.Infinite, Timeout.Infinite);
        }

        public void Start(int dueTime = 0)
        {
            if (!_disposed)
            {
                lock (_lockObject)
                {
                    _execute = true;
                    // The period is Infinite, so this fires once; later runs are armed only by
                    // ExecutePoll's finally block. Example: Start(500) gives a first run after 500
                    // ms.
                    _timer.Change(dueTime, Timeout.Infinite);
                    // Tells the active run's finally block to keep this new due time rather than
                    // re-arm with its own interval.
                    if (_executing)
                        _timerChangedDuringExecute = true;
                }
            }
        }

        public void Stop()
        {
            if (!_disposed)
            {
                lock (_lockObject)
                {
                    _execute = false;
                    _timer.Change(Timeout.Infinite, Timeout.Infinite);
                    if (_executing)
                        _timerChangedDuringExecute = true;
                }
            }
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                lock (_lockObject)
                {
                    if (_timer != null)
                        _timer.Dispose();
                    _execute = false;
                    if (_executing)
                        _timerChangedDuringExecute = true;
                    _disposed = true;
                }
            }
        }

        public void WaitForExecutionToComplete()
        {
            lock (_lockObject)
            {
                while (_executing)
                {
                    // Wait releases the lock; the Pulse at the end of ExecutePoll wakes a waiter,
                    // which rechecks _executing before returning.
                    Monitor.Wait(_lockObject);
                }
            }
        }

        public void ManualExecute()
        {
            // Runs on the caller's thread, and does nothing if a run is already active or Stop has
            // been called.
            if(!_disposed)
                ExecutePoll();
        }

        public int SuccessInterval { get; set; }

        public int FailureInterval { get; set; }

        public event SuccessEventHandler Succeeded;
        public event FailureEventHandler Failed;
        public MethodToTryCallback MethodToTry { get; set; }
 
        protected virtual void OnSucceeded(TResult result)
        {
            if (Succeeded != null)
                Succeeded(result);
        }
 
        protected virtual void OnFailed(Exception exception)
        {
            if (Failed != null)
                Failed(exception);
        }

        private void RefreshTimer_Tick(object state)
        {
            if (!_disposed)
                ExecutePoll();
        }

        private void ExecutePoll()
        {
            bool shouldExecute = false;
            // Stays SuccessInterval unless the catch block replaces it with FailureInterval.
            int interval = SuccessInterval;
            lock (_lockObject)
            {
                if (_execute && !_executing)
                {
                    shouldExecute = true;
                    _executing = true;
                    _timerChangedDuringExecute = false;
                    // Disarmed for the length of the run; the finally block re-arms it.
                    _timer.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }

            if (shouldExecute)
            {
                try
                {
                    // The callback and the handlers run outside the lock so Start and Stop are not
                    // blocked; an exception thrown by a Succeeded handler also lands in the catch
                    // and is reported through OnFailed.
                    TResult result = MethodToTry();
                    OnSucceeded(result);
                }
                catch (Exception e)
                {
                    OnFailed(e);

                    interval = FailureInterval;
                }
                finally
                {
                    lock (_lockObject)
                    {
                        // Example: if Stop ran during the run, the flag is set and the timer stays
                        // disarmed; otherwise the next run comes after SuccessInterval or
                        // FailureInterval ms.
                        if (!_timerChangedDuringExecute)
                        {
                            _timer.Change(interval, Timeout.Infinite);
                        }
                        _executing = false;
                        Monitor.Pulse(_lockObject);
                    }
                }
            }
        }

        public delegate TResult MethodToTryCallback();
    }
}
