/*
 * Hands out strictly increasing long values from any thread, seeded from the current UTC tick
 * count.
 */
using System;
using System.Threading;

namespace IxlaNo.Threading
{
    public class IncrementingCounter
    {
        private long _counter;

        public IncrementingCounter()
        {
            _counter = DateTime.UtcNow.Ticks;
        }

        public long GetNext()
        {
            return Interlocked.Increment(ref _counter);
        }
    }
}
