using System;

namespace IxlaNo.Threading
{
    /// <summary>
    /// Opens after failureThreshold failures in a row and stays open for resetTimeout; a success
    /// closes it and clears the count. Once the timeout has passed one attempt is let through, and
    /// a further failure opens it again for another resetTimeout.
    /// </summary>
    public class CircuitBreaker
    {
        private readonly object _lock = new object();
        private readonly int _failureThreshold;
        private readonly TimeSpan _resetTimeout;
        private int _failureCount;
        private DateTime _openedAtUtc;

        public CircuitBreaker(int failureThreshold, TimeSpan resetTimeout)
        {
            _failureThreshold = failureThreshold;
            _resetTimeout = resetTimeout;
        }

        public bool IsOpen()
        {
            lock (_lock)
            {
                return _failureCount >= _failureThreshold && DateTime.UtcNow - _openedAtUtc < _resetTimeout;
            }
        }

        public void NoteFailure()
        {
            lock (_lock)
            {
                _failureCount++;
                if (_failureCount >= _failureThreshold)
                    _openedAtUtc = DateTime.UtcNow;
            }
        }

        public void NoteSuccess()
        {
            lock (_lock)
            {
                _failureCount = 0;
            }
        }
    }
}
