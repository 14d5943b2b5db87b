/*
 * Lets any number of threads in at once as long as they pass equal state objects; a thread with a
 * different state waits until every ticket is disposed and _state is cleared to null. Enter
 * returns a ticket whose Dispose calls Leave, so it suits a using block.
 */
using System;
using System.Threading;

namespace IxlaNo.Threading
{
    public class MutexSwitch
    {
        class Ticket : IDisposable
        {
            private readonly MutexSwitch _mutexSwitch;

            public Ticket(MutexSwitch mutexSwitch)
            {
                _mutexSwitch = mutexSwitch;
            }

            public void Dispose()
            {
                _mutexSwitch.Leave();
            }
        }

        private readonly object _lock = new object();

        public MutexSwitch()
        {
            MaxWaitingCount = 4;
        }

        private object _state;
        private int _waitingCount, _activeCount;

        public IDisposable Enter(object state)
        {
            lock (_lock)
            {
                _waitingCount++;
                while (!CanEnter(state))
                {
                    Monitor.Wait(_lock);
                }
                --_waitingCount;
                _state = state;
                _activeCount++;
                // Passes the wake-up on, since another waiter may share this state and be able to
                // enter too.
                Monitor.Pulse(_lock);
                return new Ticket(this);
            }
        }

        public int MaxWaitingCount { get; set; }

        private void Leave()
        {
            lock (_lock)
            {
                _activeCount--;
                // Only the last leaver clears _state, which is what lets a different state in.
                if (_activeCount == 0)
                    _state = null;
                Monitor.Pulse(_lock);
            }
        }

        private bool CanEnter(object state)
        {
            // _waitingCount includes the caller, hence the minus one. Example: MaxWaitingCount 4
            // and 6 waiting gives 5 > 4, so even a matching state is held back until the active
            // count drains.
            return (_state == null) || (_state.Equals(state) && !(_waitingCount - 1 > MaxWaitingCount));
        }

    }
}
