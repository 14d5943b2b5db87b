/*
 * Calls an action over and over, with a fixed gap from the end of one call to the start of the
 * next, because the one-shot timer is re-armed only after the action returns. The default gap is
 * one second. Exceptions are logged through SystemLog and do not stop the polling; Dispose sets
 * _disposed and disposes the timer.
 */
using System;
using System.Threading;
using IxlaNo.Logging;

namespace IxlaNo.Threading
{
    public class PollingDispatcher : IDisposable
    {
        private readonly Action _taskHandler;
        private readonly Timer _timer;
        private bool _disposed;
        private readonly TimeSpan _interval;

        public PollingDispatcher(Action taskHandler) : this(taskHandler, TimeSpan.FromSeconds(1))
        {
        }

        public PollingDispatcher(Action taskHandler, int milliseconds) : this(taskHandler, TimeSpan.FromMilliseconds(milliseconds))
        {
        }

        public PollingDispatcher(Action taskHandler, TimeSpan interval)
        {
            _taskHandler = taskHandler;
            _interval = interval;
            // The first call comes one interval after construction, not at once.
            _timer = new Timer(TimerElapsed, null, _interval, Timeout.InfiniteTimeSpan);
        }

        private void TimerElapsed(object state)
        {
            try
            {
                try
                {
                    _taskHandler();
                }
                finally
                {
                    // Re-armed also when taskHandler throws, so polling goes on; checked so the
                    // timer is not re-armed after Dispose.
                    if (!_disposed)
                        _timer.Change(_interval, Timeout.InfiniteTimeSpan);
                }
            }
            catch (Exception e)
            {
                // Catches what the handler threw once the finally block has re-armed the timer, so
                // it does not escape onto the timer thread.
                SystemLog.LogException(e);
            }
        }

        public void Dispose()
        {
            // Set before the timer is disposed so a callback already running sees it and does not
            // re-arm.
            _disposed = true;
            _timer.Dispose();
        }
    }
}
