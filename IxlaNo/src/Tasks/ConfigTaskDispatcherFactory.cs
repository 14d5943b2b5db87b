using IxlaNo.Tasks.Configuration;

namespace IxlaNo.Tasks
{
    /// <summary>
    /// Looks up the dispatcher settings by the task type and instance name of each requested
    /// dispatcher.
    /// </summary>
    public class ConfigTaskDispatcherFactory : ITaskDispatcherFactory
    {
        private readonly TaskConfiguration _taskConfig;

        public ConfigTaskDispatcherFactory(TaskConfiguration taskConfig)
        {
            _taskConfig = taskConfig;
        }

        /// <param name="taskProcessor">
        ///     The actual task processor will be shared by all task dispatcher threads.  If the task processor
        ///     requires resources that cannot be shared between threads, you should pass a task processor _provider_
        ///     instead of a straight task processor.
        /// </param>
        /// <returns>A task dispatcher constructed with the given task processor and dispatcher configuration.</returns>
        public ITaskDispatcher<TTask> Create<TTask>(string instanceName, ITaskTableProvider taskTableProvider, ITaskProcessor<TTask> taskProcessor) where TTask : Task, new()
        {
            // The handle combines the task type with the instance name, and it is the key used to
            // find the matching dispatcher configuration.
            var handle = new TaskTableHandle(typeof(TTask), instanceName);
            return new TaskDispatcher<TTask>(
                _taskConfig.GetTaskDispatcherConfiguration(handle),
                taskTableProvider,
                taskProcessor,
                disposeProcessor: false);
        }

        /// <param name="taskProcessor">
        ///     The task processor provider will provide an independent task processor for each thread that the task dispatcher
        ///     will use.  Each task processor will be disposed if it is disposable.
        /// </param>
        public ITaskDispatcher<TTask> Create<TTask>(string instanceName, ITaskTableProvider taskTableProvider, System.Func<ITaskProcessor<TTask>> taskProcessor) where TTask : Task, new()
        {
            var handle = new TaskTableHandle(typeof(TTask), instanceName);
            // Each call of the provider gives one processor per dispatcher thread, and the
            // dispatcher owns and disposes these.
            return new TaskDispatcher<TTask>(
                _taskConfig.GetTaskDispatcherConfiguration(handle),
                taskTableProvider,
                taskProcessor,
                disposeProcessor: true);
        }
    }
}
