/*
 * Creates a dispatcher for a named task table instance from a table provider. It takes either one
 * processor instance or a delegate that produces processors, and TTask must derive from Task and
 * have a parameterless constructor.
 */
using System;

namespace IxlaNo.Tasks
{
    public interface ITaskDispatcherFactory
    {
        ITaskDispatcher<TTask> Create<TTask>(string instanceName, ITaskTableProvider taskTableProvider, ITaskProcessor<TTask> taskProcessor)
            where TTask : Task, new();

        ITaskDispatcher<TTask> Create<TTask>(string instanceName, ITaskTableProvider taskTableProvider, Func<ITaskProcessor<TTask>> taskProcessor)
            where TTask : Task, new();
    }
}
