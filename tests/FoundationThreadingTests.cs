/*
 * Tests the locking, polling, queueing, counting and circuit-breaker primitives. Blocking is shown
 * by a task that has not finished after 200 ms, and release by the same task finishing within 2000
 * ms once the holder disposes its handle. Within spins on a condition until it is true or a
 * timeout passes, for behaviour that happens on background threads. Events raised on other threads
 * are collected in concurrent collections before the assertions read them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxlaNo.Threading;
using Xunit;

namespace Tests
{
    public class ThreadingTests
    {
        private static bool Within(Func<bool> condition, int milliseconds = 5000)
        {
            // Returns false if the condition is still false after the timeout, so the assertion
            // fails instead of hanging.
            return SpinWait.SpinUntil(condition, milliseconds);
        }

        [Fact]
        public void PollingDispatcherKeepsPollingAfterAThrowingHandler()
        {
            var calls = 0;
            using (new PollingDispatcher(() =>
            {
                // Only the first call throws. Counting at least 3 calls shows that polling went on
                // after the exception.
                if (Interlocked.Increment(ref calls) == 1)
                    throw new InvalidOperationException("first poll fails");
            }, 20))
            {
                // A throwing handler does not stop the polling.
                Assert.True(Within(() => Volatile.Read(ref calls) >= 3));
            }
        }

        [Fact]
        public void LockDictionaryBlocksTheSameKeyOnly()
        {
            // The dictionary ignores case, so "a" and "A" share one lock.
            var locks = new LockDictionary<string>(StringComparer.OrdinalIgnoreCase);
            var held = locks.GetLock("a");

            Assert.True(Task.Run(() => locks.GetLock("b").Dispose()).Wait(2000));
            // The Ordinal comparer passed with the keys does not stop "A" from waiting on "a",
            // because the lock itself is chosen by the dictionary's case-insensitive comparer.
            var waiter = Task.Run(() => locks.GetLocks(new[] { "b", "A" }, StringComparer.Ordinal).Dispose());
            Assert.False(waiter.Wait(200));

            held.Dispose();
            Assert.True(waiter.Wait(2000));
            // After release, the same key can be taken again straight away.
            using (locks.GetLock("a")) { }
        }

        [Fact]
        public void SharedLocksAdmitReadersTogetherAndWritersAlone()
        {
            var rw = new SharedExclusiveLock();
            var reader = rw.GetSharedLock();
            Assert.True(Task.Run(() => rw.GetSharedLock().Dispose()).Wait(2000));
            var writer = Task.Run(() => rw.GetExclusiveLock().Dispose());
            Assert.False(writer.Wait(200));

            reader.Dispose();
            // Dispose is called twice on the same shared lock. The test expects no exception and
            // the writer to get in afterwards.
            reader.Dispose();
            Assert.True(writer.Wait(2000));
        }

        [Fact]
        public void MutexSwitchLetsEqualStatesShareAndMakesOthersWait()
        {
            var mutexSwitch = new MutexSwitch();
            var first = mutexSwitch.Enter("read");
            // Entering with an equal state string does not block while "read" is held.
            Assert.True(Task.Run(() => mutexSwitch.Enter("read").Dispose()).Wait(2000));

            var other = Task.Run(() => mutexSwitch.Enter("write").Dispose());
            Assert.False(other.Wait(200));

            first.Dispose();
            Assert.True(other.Wait(2000));
        }

        [Fact]
        public void FailureAwarePollerRetriesFailuresAndStops()
        {
            var attempts = 0;
            var results = new ConcurrentQueue<string>();
            // Attempts 1 and 2 throw, and attempt 3 returns 3. The test relies on failed attempts
            // being retried quickly while the next poll after a success stays out of the test's
            // reach.
            using (var poller = new FailureAwarePoller<int>(() =>
            {
                if (Interlocked.Increment(ref attempts) < 3)
                    throw new TimeoutException("not yet");
                return attempts;
            }, 60000, 10))
            {
                poller.Failed += e => results.Enqueue(e.Message);
                poller.Succeeded += r => results.Enqueue("ok " + r);
                poller.Start();

                // Exactly three events are expected: two failures and one success, in that order.
                Assert.True(Within(() => results.Count == 3));
                poller.Stop();
                // Waits for any run still in progress, so the queue is final before it is
                // compared.
                poller.WaitForExecutionToComplete();
                Assert.Equal(new[] { "not yet", "not yet", "ok 3" }, results);

                // After a success the next poll waits SuccessInterval; a manual run goes at once.
                poller.Start(60000);
                // ManualExecute runs right away on the calling thread: its result is the last
                // entry as soon as the call returns.
                poller.ManualExecute();
                Assert.Equal("ok 4", results.Last());
                poller.Stop();
                // After Stop, ManualExecute adds nothing, so the count stays at 4.
                poller.ManualExecute();
                Assert.Equal(4, results.Count);
            }
        }

        [Fact]
        public void SingleThreadPollerRaisesItsEventsOnTheInvokersThread()
        {
            // The thread given here is the current thread, so OnDifferentThread is false and
            // InvokeOrCall runs the action inline.
            var invoker = new WinFormsSingleThreadInvoker(null, Thread.CurrentThread);
            Assert.False(invoker.OnDifferentThread);
            var ran = 0;
            invoker.InvokeOrCall(() => ran++);
            Assert.Equal(1, ran);

            Thread raisedOn = null;
            using (var poller = new ManualResetSingleThreadResultFailureAwarePoller<string>(invoker, () => "done"))
            {
                // The handler records the thread it runs on. The poller must raise Succeeded on
                // the invoker's thread, which is the test thread here.
                poller.Succeeded += r => raisedOn = Thread.CurrentThread;
                poller.ManualExecute();
                Assert.Same(Thread.CurrentThread, raisedOn);
            }
            // A null invoker is rejected in the constructor.
            Assert.Throws<ArgumentNullException>(() => new SingleThreadResultFailureAwarePoller<int>(null, () => 1, 1, 1));
        }

        [Fact]
        public void ThreadPoolQueueCapsParallelItemsAndWaitsForAll()
        {
            var queue = new ThreadPoolQueue(2, 2);
            int running = 0, peak = 0, done = 0;
            for (var i = 0; i < 8; i++)
            {
                queue.QueueUserWorkItem(state =>
                {
                    var now = Interlocked.Increment(ref running);
                    // The lock keeps the read-and-update of the peak from losing a higher value
                    // written by another item at the same moment.
                    lock (queue) peak = Math.Max(peak, now);
                    Thread.Sleep(20);
                    Interlocked.Decrement(ref running);
                    // Each item's state is 1, so done counts the items that finished: 8 in total.
                    Interlocked.Add(ref done, (int)state);
                }, 1);
            }
            // WaitForCompletion returns only after all eight items have run, and at most two were
            // ever running at the same time.
            queue.WaitForCompletion();

            Assert.Equal(8, done);
            Assert.InRange(peak, 1, 2);
            // Negative values for either constructor argument are rejected.
            Assert.Throws<ArgumentException>(() => new ThreadPoolQueue(-1, 0));
            Assert.Throws<ArgumentException>(() => new ThreadPoolQueue(0, -1));
        }

        [Fact]
        public void IncrementingCounterHandsOutDistinctRisingValues()
        {
            var counter = new IncrementingCounter();
            // The first value is close to the current UTC time in ticks.
            var start = counter.GetNext();
            var values = new ConcurrentBag<long>();
            Parallel.For(0, 1000, i => values.Add(counter.GetNext()));

            Assert.True(start > DateTime.UtcNow.AddMinutes(-1).Ticks);
            Assert.Equal(1000, values.Distinct().Count());
            // 1000 parallel calls give 1000 different values, and the largest is start + 1000, so
            // each call adds exactly one.
            Assert.Equal(start + 1000, values.Max());
        }

        [Fact]
        public void CircuitBreakerOpensAtTheThresholdUntilTheTimeoutOrASuccess()
        {
            // With a threshold of 2, the first failure leaves the breaker closed and the second
            // opens it.
            var breaker = new CircuitBreaker(failureThreshold: 2, resetTimeout: TimeSpan.FromMilliseconds(150));
            breaker.NoteFailure();
            Assert.False(breaker.IsOpen());
            breaker.NoteFailure();
            Assert.True(breaker.IsOpen());

            // After the 150 ms timeout the breaker reports closed. A single further failure then
            // reopens it, so the failure count was not cleared by the timeout.
            Assert.True(Within(() => !breaker.IsOpen(), 2000));
            breaker.NoteFailure();
            Assert.True(breaker.IsOpen());

            // A success closes the breaker and clears the count, so one failure afterwards does
            // not reopen it.
            breaker.NoteSuccess();
            Assert.False(breaker.IsOpen());
            breaker.NoteFailure();
            Assert.False(breaker.IsOpen());
        }

        [Fact]
        public void AsyncInvokeReportsResultOrException()
        {
            // Both calls report from other threads, in no fixed order. The two results are sorted
            // before they are compared ("boom" before "ok 5").
            var outcomes = new BlockingCollection<string>();
            var ok = new FailureAwareAsyncInvoke<int>(() => 5);
            ok.Succeeded += r => outcomes.Add("ok " + r);
            ok.Invoke();
            var bad = new FailureAwareAsyncInvoke<int>(() => { throw new InvalidOperationException("boom"); });
            bad.Failed += e => outcomes.Add(e.Message);
            bad.Invoke();

            string first, second;
            Assert.True(outcomes.TryTake(out first, 5000));
            Assert.True(outcomes.TryTake(out second, 5000));
            Assert.Equal(new[] { "boom", "ok 5" }, new[] { first, second }.OrderBy(s => s));
        }
    }
}
