/*
 * Pulls ready tasks from one task table in batches and runs them through task processors, marking
 * each one complete or failed and requeuing some failures. A single polling loop fetches up to
 * batch size times processor count tasks. With one processor it runs them inline; otherwise it
 * pushes them into a bounded queue that one consumer loop per processor drains. The loops share a
 * cancellation token, the queue and a per-task attempt counter. Dispose cancels them, waits
 * briefly, cleans up the table and may dispose the processors.
 */
using IxlaNo.Logging;
using IxlaNo.Tasks.Configuration;
using IxlaNo.Tracing;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;

namespace IxlaNo.Tasks
{
    public class TaskDispatcher<TTask> : ITaskDispatcher<TTask> where TTask : Task, new()
    {
        readonly ITaskTable<TTask> _taskTable;
        readonly bool _disposeProcessors;

        readonly int _batchSize;
        readonly int _maxAutoRetryCount;
        readonly Func<int> _priorityLimitProvider;
        /// <summary>
        /// Capacity is thread count times batch size, so the polling loop blocks on Add once the
        /// consumers fall that far behind.
        /// </summary>
        readonly BlockingCollection<TTask> _pendingTasks;
        /// <summary>
        /// Maps a task ID to its attempt count within this dispatcher instance: 0 on the first run,
        /// 1 on the second, and so on.
        /// </summary>
        readonly ConcurrentDictionary<int, int> _taskRetries;

        readonly ITaskProcessor<TTask>[] _processors;

        // Loops
        readonly CancellationTokenSource _cts;
        readonly TimeSpan _waitAfterEmptyPoll;
        readonly TimeSpan _waitAfterDispatchFailure;
        readonly List<System.Threading.Tasks.Task> _tasks;

        /// <summary>
        /// Wraps the single processor in a provider that returns the same object for every thread.
        /// By default, disposing it is left to the caller.
        /// </summary>
        public TaskDispatcher(TaskDispatcherConfiguration dispatcherConfig, ITaskTableProvider taskTableProvider, ITaskProcessor<TTask> taskProcessor, Func<int> priorityLimitProvider = null, bool disposeProcessor = false)
            : this(dispatcherConfig, taskTableProvider, () => taskProcessor, priorityLimitProvider, disposeProcessor)
        { }

        public TaskDispatcher(TaskDispatcherConfiguration dispatcherConfig, ITaskTableProvider taskTableProvider, Func<ITaskProcessor<TTask>> taskProcessorProvider, Func<int> priorityLimitProvider = null, bool disposeProcessor = true)
        {
            if (dispatcherConfig == null)
                throw new ArgumentNullException(nameof(dispatcherConfig));

            if (taskTableProvider == null)
                throw new ArgumentNullException(nameof(taskTableProvider));

            if (taskProcessorProvider == null)
                throw new ArgumentNullException(nameof(taskProcessorProvider));

            if (dispatcherConfig.TaskName != typeof(TTask).Name)
                throw new InvalidOperationException("Name in taskDispatcherConfig must be the same as parameterized type");

            // Both delays are later passed to Task.Delay, and values below 1 ms are refused here.
            if (dispatcherConfig.EmptyPollDelayMilliseconds < 1)
                throw new InvalidOperationException("Poll delay must be at least 1 ms");

            if (dispatcherConfig.FailedDispatchDelayMilliseconds < 1)
                throw new InvalidOperationException("Failed dispatch delay must be at least 1 ms");

            string instanceName = dispatcherConfig.InstanceName;
            // Null and empty names both map to the singleton name.
            if (string.IsNullOrEmpty(instanceName))
                instanceName = Task.SingletonInstanceName;

            _taskTable = taskTableProvider.GetTaskTable<TTask>(instanceName);
            // Runs before any loop starts, so no fetch happens until the table has been cleaned
            // up.
            _taskTable.Cleanup();

            // A thread count or batch size of 0 or less becomes 1. For example, ThreadCount 4 and
            // BatchSize 10 give a queue capacity of 40 and fetches of up to 40 tasks.
            var threadCount = Math.Max(1, dispatcherConfig.ThreadCount);
            _batchSize = Math.Max(1, dispatcherConfig.BatchSize);
            _maxAutoRetryCount = dispatcherConfig.GetAutomatedRetryCount();
            _taskRetries = new ConcurrentDictionary<int, int>();

            _priorityLimitProvider = priorityLimitProvider;
            _disposeProcessors = disposeProcessor;

            _waitAfterDispatchFailure = TimeSpan.FromMilliseconds(dispatcherConfig.FailedDispatchDelayMilliseconds);
            _waitAfterEmptyPoll = TimeSpan.FromMilliseconds(dispatcherConfig.EmptyPollDelayMilliseconds);

            _pendingTasks = new BlockingCollection<TTask>(new ConcurrentQueue<TTask>(), threadCount * _batchSize);
            _cts = new CancellationTokenSource();

            _processors = new ITaskProcessor<TTask>[threadCount];
            _tasks = new List<System.Threading.Tasks.Task>();

            // The provider is called once per thread, so with the shared-processor constructor
            // every slot holds the same object.
            for (int i = 0; i < threadCount; i++)
                _processors[i] = taskProcessorProvider();

            // With one processor, no consumer loop is started and PollingLoop does the processing
            // on its own thread.
            if (_processors.Length > 1)
            {
                for (int i = 0; i < _processors.Length; i++)
                {
                    // Copying into a local gives each lambda its own processor. Capturing i
                    // directly would see the loop's final value.
                    var processor = _processors[i];
                    _tasks.Add(System.Threading.Tasks.Task.Run(() => ProcessTasksLoop(processor, _cts.Token)));
                }
            }

            _tasks.Add(System.Threading.Tasks.Task.Run(() => PollingLoop(_cts.Token)));
        }

        public event Action<Exception> DispatchFailed;

        public event Action DispatchSucceeded;

        public IReadOnlyCollection<ITaskProcessor<TTask>> TaskProcessors
        {
            get { return _processors; }
        }

        public void Dispose()
        {
            _cts.Cancel();
            _pendingTasks.CompleteAdding();

            // Waits at most five seconds. Loops still running after that are left behind, and
            // disposal carries on.
            System.Threading.Tasks.Task.WaitAll(_tasks.ToArray(), TimeSpan.FromSeconds(5));

            // Ensure task table is not using any more of this process's resources
            try {
                _taskTable.Cleanup();
            } catch (ObjectDisposedException) { }

            // Only processors that implement IDisposable are disposed, and only when the flag is
            // set; the provider constructor sets it by default.
            if (_disposeProcessors)
            {
                foreach (var processor in _processors)
                    (processor as IDisposable)?.Dispose();
            }
        }

        void OnDispatchSucceeded()
        {
            // Raised on the polling thread. DispatchFailed can also be raised from a consumer
            // thread in ProcessTask, so handlers may run concurrently.
            if (DispatchSucceeded != null)
                DispatchSucceeded();
        }

        void OnDispatchFailed(Exception exception)
        {
            if (DispatchFailed != null)
                DispatchFailed(exception);
        }

        async System.Threading.Tasks.Task PollingLoop(CancellationToken cancellationToken)
        {
            while (cancellationToken.IsCancellationRequested == false)
            {
                bool dispatchFailed = false;

                try
                {
                    var tasks = GetNextTasks();
                    // Raised after every successful fetch, including one that returned no tasks.
                    OnDispatchSucceeded();

                    if (tasks.Length > 0)
                    {
                        foreach (var task in tasks)
                        {
                            // In the single-processor case each task finishes before the next one
                            // starts, so the next poll waits for the whole batch.
                            if (_processors.Length > 1)
                                _pendingTasks.Add(task, cancellationToken);
                            else
                                ProcessTask(_processors[0], task);
                        }
                        // A non-empty batch skips the delay and polls again at once. Only an empty
                        // poll or a failure waits.
                        continue;
                    }
                }
                catch (Exception exception)
                {
                    OnDispatchFailed(exception);
                    // Exceptions from fetching or queueing are reported through DispatchFailed and
                    // then waited out with the failure delay instead of the empty-poll delay.
                    dispatchFailed = true;
                }

                try
                {
                    await System.Threading.Tasks.Task.Delay(dispatchFailed ? _waitAfterDispatchFailure : _waitAfterEmptyPoll, cancellationToken).ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                    // Cancellation during the wait ends the loop without reporting a failure.
                    break;
                }
            }
        }

        private TTask[] GetNextTasks()
        {
            TTask[] tasks;
            // The priority limit is requested on every poll, so it can change between batches.
            if (_priorityLimitProvider == null)
                tasks = _taskTable.GetNextTasks(_batchSize * _processors.Length);
            else
                tasks = _taskTable.GetNextTasks(_batchSize * _processors.Length, _priorityLimitProvider());

            return tasks;
        }

        private void ProcessTasksLoop(ITaskProcessor<TTask> processor, CancellationToken cancellationToken)
        {
            try
            {
                // Blocks until a task is queued. The enumeration ends once adding is completed and
                // the queue is empty; cancellation throws OperationCanceledException, which ends
                // the loop quietly.
                foreach (var task in _pendingTasks.GetConsumingEnumerable(cancellationToken))
                    ProcessTask(processor, task);
            }
            catch (OperationCanceledException) { }
        }

        private void ProcessTask(ITaskProcessor<TTask> processor, TTask task)
        {
            try
            {
                // Records the attempt before processing so NoteError can read it later; the first
                // run of a task stores 0.
                NoteBeginProcessing(task);

                using (Tracer.StartBoundedActivity(string.Format("Processing Task: {0}.{1}", typeof(TTask).Name, _taskTable.TaskTableHandle.InstanceName)))
                {
                    processor.ProcessTask(task);

                    // Completion is marked inside the try, so a failure to mark the task complete
                    // sends it down the failure path.
                    _taskTable.MarkTaskComplete(task);
                    NoteSuccessfulProcessCompletion(task);
                }
            }
            catch (Exception exception)
            {
                try
                {
                    // The full exception text, stack trace included, is stored as the task's log
                    // message.
                    task.LogMessage = exception.ToString();
                    _taskTable.MarkTaskFailed(task);

                    NoteError(task, exception);
                }
                catch (Exception exc)
                {
                    // An error while recording the failure is reported through DispatchFailed
                    // instead of escaping into the loop.
                    OnDispatchFailed(exc);
                }
                // Failed tasks return here, so related identifiers are recorded only for
                // successful tasks.
                return;
            }

            // We sort of hijack the task processing framework to record identifiers
            ProcessTaskIdentifiers(task);
        }

        private void ProcessTaskIdentifiers(TTask task)
        {
            try
            {
                // Only tasks derived from TaskWithIdentifiers that have a non-null identifier list
                // produce rows.
                var taskIdentifiers = task as TaskWithIdentifiers;
                if (taskIdentifiers != null && taskIdentifiers.PatientAndEncounterIdentifiers != null)
                {
                    foreach (var item in taskIdentifiers.PatientAndEncounterIdentifiers)
                    {
                        _taskTable.InsertRelatedTaskIdentifiers(task.ID.Value, item.PatientRecordAuthorityCode, item.PatientIdentifier, item.EncounterIdentifier);
                    }
                }
            }
            catch (Exception exception)
            {
                // Errors here are only logged, and the task stays marked complete.
                SystemLog.Error(string.Format("Error inserting related task identifiers for task id {0}", task.ID) + Environment.NewLine + exception.ToString());
            }
        }

        private void NoteBeginProcessing(TTask task)
        {
            // The first time an ID is seen, 0 is stored; each later run of the same ID adds 1.
            _taskRetries.AddOrUpdate(task.ID.Value, 0, (id, retries) => retries + 1);
        }

        private void NoteSuccessfulProcessCompletion(TTask task)
        {
            int value;
            // Success removes the count, so if the same task is requeued later, its count starts
            // again at 0.
            _taskRetries.TryRemove(task.ID.Value, out value);
        }

        private void NoteError(TTask task, Exception exception)
        {
            var communicationException = exception as CommunicationException;
            var faultException = (exception as FaultException);

            // A CommunicationException that is not a FaultException is always retried, whatever
            // the count. Any other error is retried while the stored count is below the limit.
            // With a limit of 2, the runs recorded as 0 and 1 are retried, and the third run,
            // recorded as 2, stays failed.
            if ((communicationException != null && faultException == null)
                || _taskRetries[task.ID.Value] < _maxAutoRetryCount)
            {
                _taskTable.RetryTask(task);
            }
        }
    }
}
