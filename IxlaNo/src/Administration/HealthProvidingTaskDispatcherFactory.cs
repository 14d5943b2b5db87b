/*
 * Decorates another ITaskDispatcherFactory so that every dispatcher it creates reports into one
 * shared health provider. Both Create overloads hand their arguments unchanged to the wrapped
 * factory. They then subscribe the provider's success and failure handlers to the new dispatcher's
 * events before returning it. Because all dispatchers feed the same provider, a success from any
 * of them clears a failure reported by another.
 */
using System;
using IxlaNo.Tasks;

namespace IxlaNo.Administration
{
	public class HealthProvidingTaskDispatcherFactory
		: ITaskDispatcherFactory
	{
		private readonly TaskDispatcherMelvitorHealthProvider _healthProvider;
		private readonly ITaskDispatcherFactory _factoryToWrap;

		public HealthProvidingTaskDispatcherFactory( TaskDispatcherMelvitorHealthProvider healthProvider, ITaskDispatcherFactory factoryToWrap )
		{
			this._healthProvider = healthProvider;
			this._factoryToWrap = factoryToWrap;
		}

		public ITaskDispatcher<TTask> Create<TTask>( string instanceName, ITaskTableProvider taskTableProvider, ITaskProcessor<TTask> taskProcessor ) where TTask : Task, new()
		{
			var taskDispatcher = this._factoryToWrap.Create( instanceName, taskTableProvider, taskProcessor );

			RegisterDispatcherEvents( taskDispatcher );

			return taskDispatcher;
		}

		public ITaskDispatcher<TTask> Create<TTask>( string instanceName, ITaskTableProvider taskTableProvider, Func<ITaskProcessor<TTask>> taskProcessor ) where TTask : Task, new()
		{
            var taskDispatcher = this._factoryToWrap.Create(instanceName, taskTableProvider, taskProcessor);

			RegisterDispatcherEvents( taskDispatcher );

			return taskDispatcher;
		}

		private void RegisterDispatcherEvents<T>( ITaskDispatcher<T> taskDispatcher )
		{
			taskDispatcher.DispatchSucceeded += _healthProvider.TaskDispatchSucceeded;
			taskDispatcher.DispatchFailed += _healthProvider.TaskDispatchFailed;
		}
	}
}
