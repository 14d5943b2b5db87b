using System;
using System.Collections.Generic;
using System.Threading;

namespace IxlaNo.Threading
{
    /// <summary>
    /// Runs work items on the thread pool while capping both the number of waiting items and the
    /// number of items running at once; a limit of 0 means no limit.
    /// </summary>
    public class ThreadPoolQueue
    {
        private readonly Queue<Tuple<WaitCallback, object>> _waitCallbackQueue = new Queue<Tuple<WaitCallback, object>>();
        private int _parallelThreadCount;
        private readonly int _maxQueueSize;
        private readonly int _maxParallelThreads;

        public ThreadPoolQueue(int maxQueueSize, int maxParallelThreads)
        {
            if (maxQueueSize < 0)
                throw new ArgumentException(
                    "maxQueueSize must be greater than or equal to zero");

            if (maxParallelThreads < 0)
                throw new ArgumentException(
                    "maxParallelThreads must be greater than or equal to zero");

            _maxQueueSize = maxQueueSize;
            _maxParallelThreads = maxParallelThreads;
        }

        public void QueueUserWorkItem(WaitCallback waitCallback)
        {
            QueueUserWorkItem(waitCallback, null);
        }

        public void QueueUserWorkItem(WaitCallback waitCallback, object state)
        {
            // Queue the work item
            lock (GetThreadPoolQueueLock())
            {
                // the queue can only have a certain number of items in it
                while (!CanAddToQueue())
                {
                    // if the maximum size of the queue is exceeded then wait until wait callback is pulsed
                    Monitor.Wait(GetThreadPoolQueueLock());
                }
                // Callers block above while the queue is full, so producers are held back instead
                // of the queue growing past maxQueueSize.
                _waitCallbackQueue.Enqueue(new Tuple<WaitCallback, object>(waitCallback, state));

                // If this is the first queued work item, execute it.
                // Otherwise the thread calls ProcessNextWorkItem..
                // This is how the queue is processed even the first time
                if (CanExecuteNewThread())
                    ProcessNextWorkItems();

                // the queue has changed so pulse that the queue changed so other waiting threads can interrogate the queue to their
                //  meet their designs
                Monitor.Pulse(GetThreadPoolQueueLock());
            }
        }

        /// <summary>
        /// Blocks until the queue is empty and no items are running; new items may be added right
        /// after it returns.
        /// </summary>
        public void WaitForCompletion()
        {
            lock (GetThreadPoolQueueLock())
            {
                // wait until there are no items queued and no threads processing items.
                while (_waitCallbackQueue.Count > 0 || _parallelThreadCount > 0)
                {
                    // wait for changes to the queue
                    Monitor.Wait(GetThreadPoolQueueLock());
                }

                // a change is made to the queue so pulse it to let other threads know keep going
                Monitor.Pulse(GetThreadPoolQueueLock());
            }
        }

        private bool IsInfiniteQueue()
        {
            return _maxQueueSize == 0;
        }

        private bool IsInfinitelyParallel()
        {
            return _maxParallelThreads == 0;
        }

        private bool CanExecuteNewThread()
        {
            return IsInfinitelyParallel() || _parallelThreadCount < _maxParallelThreads;
        }

        private bool CanAddToQueue()
        {
            // if the queue is infinite it can always have new items added
            // if it's not infinite it has a max amount of items allowed in the queue
            return IsInfiniteQueue() || _waitCallbackQueue.Count < _maxQueueSize;
        }

        private void ProcessNextWorkItems()
        {
            // Wait releases the queue lock, so a worker can finish, lower the count and let
            // processing go on.
            while (!CanExecuteNewThread())
                Monitor.Wait(GetThreadPoolQueueLock());

            while (CanExecuteNewThread() && _waitCallbackQueue.Count > 0)
            {
                // determine if a new thread can be executed. this is true when it's an infinite queue or the current thread count is lower than the max
                // determine if there are any waiting callbacks to execute

                Tuple<WaitCallback, object> waitCallback = _waitCallbackQueue.Dequeue();// grab the next item on the queue
                // Raised before the work item is scheduled, so CanExecuteNewThread counts it at
                // once.
                _parallelThreadCount++;//track that we have a thread in the parralel thread pool so we know how many
                // The wrapper lowers the count when the item finishes, even when it throws,
                // because that is done in a finally block.
                ThreadPool.QueueUserWorkItem(WaitCallbackWrapper, waitCallback);//invoke the wait callback
            }
        }

        private void WaitCallbackWrapper(object state)
        {
            try
            {
                // process the next work item on the queue, when it's not the first item and the QueueUserWorkItem method is not called
                var tuple = state as Tuple<WaitCallback, object>;
                if (tuple != null)
                    tuple.Item1(tuple.Item2); //call the wait callback
            }
            finally
            {
                // Each finished item starts the next waiting items and wakes one blocked producer
                // or waiter.
                lock (GetThreadPoolQueueLock())
                {
                    //track that the thread is no longer being used and process the next work items if any. Notify anyone waiting that work be completed, the queue is pulsed
                    _parallelThreadCount--;
                    ProcessNextWorkItems();
                    Monitor.Pulse(GetThreadPoolQueueLock());
                }
            }
        }

        private object GetThreadPoolQueueLock()
        {
            return _waitCallbackQueue;
        }
    }
}
