using System;
using System.Collections.Generic;

namespace IxlaNo.Tasks
{
    /// <summary>
    /// Disposable dispatcher over a set of task processors. It reports outcomes through
    /// DispatchSucceeded and DispatchFailed, and DispatchFailed carries the exception.
    /// </summary>
    public interface ITaskDispatcher<TTask> : IDisposable
    {
        event Action DispatchSucceeded;
        event Action<Exception> DispatchFailed;
        IReadOnlyCollection<ITaskProcessor<TTask>> TaskProcessors { get; }
    }
}
