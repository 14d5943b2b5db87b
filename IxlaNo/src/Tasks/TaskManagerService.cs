/*
 * Serves task-table operations as one shared, concurrently called WCF service. Most public methods
 * pass a handle to the nested TaskTableStore, which creates the table on first use under its lock,
 * and then forward the call to that table. At construction the store loads persisted tables,
 * statistics are refreshed, a dispatcher is started for each task type marked as demultiplexing,
 * and all known tables are cleaned up. A polling dispatcher then refreshes statistics and prunes
 * archived tasks on a five-minute interval. Dispose disposes the poller and the demultiplex
 * dispatchers, then cleans up the tables again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using IxlaNo.Certificates;
using IxlaNo.Configuration;
using IxlaNo.Tasks.Configuration;
using IxlaNo.Tasks.Server;
using IxlaNo.Threading;
using IxlaNo.Tracing;

namespace IxlaNo.Tasks
{
	/// <summary>
	/// One instance handles every call, and calls may run concurrently. Table state is guarded by
	/// the store's lock. _dispatchers is written only during construction and read in Dispose.
	/// </summary>
	[System.ServiceModel.ServiceBehavior( InstanceContextMode = System.ServiceModel.InstanceContextMode.Single, ConcurrencyMode = System.ServiceModel.ConcurrencyMode.Multiple, Namespace = "http://ixlano.com" )]
	public class TaskManagerService : ITaskManager
	{
		/// <summary>
		/// May be null. RemoveOldArchivedTasks then falls back to a default three-day archive life
		/// span for every table.
		/// </summary>
		private readonly IConfigurationProvider<TaskManagerServiceConfiguration> _taskManagerConfigurationProvider;
		/// <summary>
		/// Holds one dispatcher per demultiplexing task type. The ContainsKey check in
		/// CreateDemultiplexingTable keeps a type from getting a second one.
		/// </summary>
		private readonly Dictionary<Type, IDisposable> _dispatchers = new Dictionary<Type, IDisposable>();

		/// <summary>
		/// Searched by CreateDispatcher for an entry whose task name and instance name match the
		/// demultiplexing source. When none matches, a default configuration is built instead.
		/// </summary>
		private readonly List<TaskDispatcherConfiguration> _taskDispatcherConfigurations;
		private readonly TaskTableStore _taskTableStore;
		private readonly PollingDispatcher _refreshDispatcher;
		private readonly IDemultiplexingOutputStore _demultiplexRegisterStore;

		public TaskManagerService(IEnumerable<Type> taskTypes, IConfigurationProvider<TaskManagerServiceConfiguration> taskManagerConfigurationProvider, List<TaskDispatcherConfiguration> taskDispatcherConfigurations, ITaskTableFactory taskTableFactory, IDemultiplexingOutputStore demultiplexingOutputStore)
		{
			_taskManagerConfigurationProvider = taskManagerConfigurationProvider;
			_taskDispatcherConfigurations = taskDispatcherConfigurations;
			_taskTableStore = new TaskTableStore(taskTypes, taskTableFactory);
			// Load must run before the statistics refresh and the cleanup loop below, or persisted
			// tables would be missed by both.
			_taskTableStore.Load();

			_demultiplexRegisterStore = demultiplexingOutputStore;

			RefreshAllStatistics();
			// Creates the demultiplexing source tables, so the cleanup loop that follows also
			// covers those new tables.
			InitializeDemultiplexTables();
			foreach(var taskTable in _taskTableStore.GetAllTaskTables())
				taskTable.Cleanup();

			// Created last, after the initial refresh and cleanup. RefreshAllTaskTables is its
			// callback.
			_refreshDispatcher = new PollingDispatcher(RefreshAllTaskTables, TimeSpan.FromMinutes(5) );
		}

		public void Dispose()
		{
			// The poller is disposed before the dispatchers and before the final table cleanup.
			_refreshDispatcher.Dispose();

			foreach(var dispatcher in _dispatchers.Values)
				dispatcher.Dispose();

			foreach(var taskTable in _taskTableStore.GetAllTaskTables())
				taskTable.Cleanup();
		}

		public void InsertManyTasks(Task[] tasks)
		{
			// Returns early on an empty array. The trace label reads tasks[0], which would fail if
			// the array were empty.
			if(tasks.Length == 0)
				return;

			// The activity label names only the first task's type, even when the array mixes task
			// types.
			using(Tracer.StartBoundedActivity(string.Format("Inserting Tasks: {0}", tasks[0].GetType().Name)))
			{
				// Tasks are checked and inserted one at a time. If a later task has a null handle,
				// the exception comes after the earlier tasks are already inserted, and those stay
				// inserted.
				foreach(var task in tasks)
				{
					VerifyIsLegalWrite(task.TaskTableHandle);
					// ProduceTaskTable creates the table if this handle has not been seen. An
					// instance name used for the first time therefore creates a new table, while a
					// task name that was never registered throws InvalidOperationException.
					_taskTableStore.ProduceTaskTable(task.TaskTableHandle).InsertTask(task);
				}
			}
		}

		public void InsertTask(Task task)
		{
			using(Tracer.StartBoundedActivity(string.Format("Inserting Task: {0}", task.GetType().Name)))
			{
				VerifyIsLegalWrite(task.TaskTableHandle);
				_taskTableStore.ProduceTaskTable(task.TaskTableHandle).InsertTask(task);
			}
		}

		public void RetryTask(TaskTableHandle taskTableHandle, int taskID)
		{
			_taskTableStore.ProduceTaskTable(taskTableHandle).RetryTask(taskID);
		}

		public void RetryFailedTasks(TaskTableHandle taskTableHandle, params TaskFilter[] taskFilters)
		{
			_taskTableStore.ProduceTaskTable(taskTableHandle).RetryFailedTasks(taskFilters);
		}

		public void RequeueCompletedTasks(TaskTableHandle taskTableHandle, params TaskFilter[] taskFilters)
		{
			_taskTableStore.ProduceTaskTable(taskTableHandle).RequeueCompletedTasks(taskFilters);
		}

		public Task PeekByID(TaskTableHandle taskTableHandle, int taskID)
		{
			VerifyIsLegalRead(taskTableHandle);
			return _taskTableStore.ProduceTaskTable(taskTableHandle).PeekByID(taskID);
		}

		public Task[] GetNextTasks(TaskTableHandle taskTableHandle, int maxTasks)
		{
			// Passes int.MaxValue as the maximum priority, so no priority ceiling narrows the
			// request.
			return GetNextTasks(taskTableHandle, maxTasks, int.MaxValue);
		}

		public Task[] GetNextTasks(TaskTableHandle taskTableHandle, int maxTasks, int maximumTaskPriority)
		{
			VerifyIsLegalRead(taskTableHandle);
			return _taskTableStore.ProduceTaskTable(taskTableHandle).GetNextTasks(maxTasks, maximumTaskPriority);
		}

		/// <summary>
		/// Each entry pairs a handle with its own MaxTasks and MaxTaskPriority. The result is keyed
		/// by the same handles. A null handle throws partway through, and the results gathered so
		/// far are discarded.
		/// </summary>
		public TasksByHandle GetMultipleNextTasks(NextTasksParametersByHandle nextTasksParametersByHandle)
		{
			var result = new TasksByHandle();

			foreach(var entry in nextTasksParametersByHandle)
			{
				var taskTableHandle = entry.Key;
				var nextTasksParameters = entry.Value;

				VerifyIsLegalRead(taskTableHandle);
				var value = _taskTableStore.ProduceTaskTable(taskTableHandle).GetNextTasks(nextTasksParameters.MaxTasks, nextTasksParameters.MaxTaskPriority);
				result.Add(taskTableHandle, value);
			}

			return result;
		}

		public void MarkTaskComplete(TaskTableHandle taskTableHandle, int taskID, string logMessage)
		{
			_taskTableStore.ProduceTaskTable(taskTableHandle).MarkTaskComplete(taskID, logMessage);
		}

		public void MarkTaskFailed(TaskTableHandle taskTableHandle, int taskID, string logMessage)
		{
			_taskTableStore.ProduceTaskTable(taskTableHandle).MarkTaskFailed(taskID, logMessage);
		}

		public void MarkInProgressTasksReady(TaskTableHandle taskTableHandle)
		{
			_taskTableStore.ProduceTaskTable(taskTableHandle).MarkInProgressTasksReady();
		}

		public void RemoveFailedTasks(TaskTableHandle taskTableHandle, string logMessage)
		{
			_taskTableStore.ProduceTaskTable(taskTableHandle).RemoveFailedTasks(logMessage);
		}

		public void RemoveAllFailedTasks(TaskTableHandle taskTableHandle)
		{
			_taskTableStore.ProduceTaskTable(taskTableHandle).RemoveAllFailedTasks();
		}

		public void RemoveTaskTableInstance(TaskTableHandle taskTableHandle)
		{
			_taskTableStore.RemoveTaskTableInstance(taskTableHandle);
		}

		public void InsertRelatedTaskIdentifiers(TaskTableHandle taskTableHandle, int taskID, string patientRecordAuthorityCode, string patientIdentifier, string encounterIdentifier)
		{
			_taskTableStore.ProduceTaskTable(taskTableHandle).InsertRelatedTaskIdentifiers(taskID, patientRecordAuthorityCode, patientIdentifier, encounterIdentifier);
		}

		public Task[] PagedQueryTasks(TaskTableHandle taskTableHandle, TaskFilter[] filters, int startRowIndex, int maximumRows)
		{
			// Defaults: forward order, archived tasks included, no archive filters.
			return PagedQueryTasks(taskTableHandle, filters, startRowIndex, maximumRows, false, true, null);
		}

		public Task[] PagedQueryTasks(TaskTableHandle taskTableHandle, TaskFilter[] filters, int startRowIndex, int maximumRows, bool orderByReverseChronological)
		{
			return PagedQueryTasks(taskTableHandle, filters, startRowIndex, maximumRows, orderByReverseChronological, true, null);
		}

		public Task[] PagedQueryTasks(TaskTableHandle taskTableHandle, TaskFilter[] filters, int startRowIndex, int maximumRows, bool orderByReverseChronological, bool includeArchivedTasks, TaskFilter[] archiveRelatedFilters)
		{
			VerifyIsLegalRead(taskTableHandle);

			// Row indexes are one-based, so a startRowIndex of 0 is rejected. A maximumRows of 0
			// passes the check below.
			if(startRowIndex < 1)
				throw new ArgumentException("StartRowIndex must be one or more.");
			if(maximumRows < 0)
				throw new ArgumentException("MaximumRows must be greater than zero.");

			return _taskTableStore.ProduceTaskTable(taskTableHandle).PagedQueryTasks(filters, startRowIndex, maximumRows, orderByReverseChronological, includeArchivedTasks, archiveRelatedFilters);
		}

		public TaskTableMonitoringInfo[] GetTaskTableInfos()
		{
			var result = new List<TaskTableMonitoringInfo>();
			// Iterates a snapshot copied under the store lock, so a table created during this loop
			// is not included.
			foreach(var taskTable in _taskTableStore.GetAllTaskTables())
			{
				result.Add(GetMonitoringInfo(taskTable));
			}
			return result.ToArray();
		}

		public TaskTableStatistics GetStatistics(TaskTableHandle taskTableHandle)
		{
			return _taskTableStore.ProduceTaskTable(taskTableHandle).Statistics;
		}

		public TaskTableRollUp GetRollUp(TaskTableHandle taskTableHandle)
		{
			return _taskTableStore.ProduceTaskTable(taskTableHandle).GetRollUp();
		}

		public TaskTableRollUp GetRollUp(TaskTableHandle taskTableHandle, DateTime? insertedAfter, DateTime? insertedBefore)
		{
			return _taskTableStore.ProduceTaskTable(taskTableHandle).GetRollUp(insertedAfter, insertedBefore);
		}

		public TaskTableRollUp GetArchiveRollUp(TaskTableHandle taskTableHandle)
		{
			return _taskTableStore.ProduceTaskTable(taskTableHandle).GetArchiveRollUp();
		}

		public TaskTableRollUp GetArchiveRollUp(TaskTableHandle taskTableHandle, DateTime? insertedAfter, DateTime? insertedBefore)
		{
			return _taskTableStore.ProduceTaskTable(taskTableHandle).GetArchiveRollUp(insertedAfter, insertedBefore);
		}

		public void Pause(TaskTableHandle taskTableHandle)
		{
			_taskTableStore.ProduceTaskTable(taskTableHandle).Pause();
		}

		public void Pause(TaskTableHandle taskTableHandle, Guid userID)
		{
			_taskTableStore.ProduceTaskTable(taskTableHandle).Pause(userID);
		}

		public void Unpause(TaskTableHandle taskTableHandle)
		{
			_taskTableStore.ProduceTaskTable(taskTableHandle).Unpause();
		}

		public void Unpause(TaskTableHandle taskTableHandle, Guid userID)
		{
			_taskTableStore.ProduceTaskTable(taskTableHandle).Unpause(userID);
		}

		public void Pulse(TaskTableHandle taskTableHandle)
		{
			_taskTableStore.ProduceTaskTable(taskTableHandle).Pulse();
		}

		public bool IsPaused(TaskTableHandle taskTableHandle)
		{
			return _taskTableStore.ProduceTaskTable(taskTableHandle).IsPaused;
		}

		public void Cleanup(TaskTableHandle taskTableHandle)
		{
			_taskTableStore.ProduceTaskTable(taskTableHandle).Cleanup();
		}

		public void RefreshStatistics(TaskTableHandle taskTableHandle)
		{
			_taskTableStore.ProduceTaskTable(taskTableHandle).RefreshStatistics();
		}

		public void RegisterDemultiplexingOutput(TaskTableHandle taskTableHandle)
		{
			// The type is resolved and checked before anything else. An unregistered name throws
			// InvalidOperationException, and a type without DemultiplexingTaskTableAttribute
			// throws ArgumentException, both before any table is created.
			Type taskType = _taskTableStore.GetTaskType(taskTableHandle.TaskName);
			VerifyIsDemultiplexingTaskType(taskType);
			// Makes sure the output instance's table exists before it is registered with the
			// demultiplexing store.
			_taskTableStore.ProduceTaskTable(taskTableHandle);
			_demultiplexRegisterStore.RegisterOutput(taskType, taskTableHandle.InstanceName);
		}

		public void UnregisterDemultiplexingOutput(TaskTableHandle taskTableHandle)
		{
			Type taskType = _taskTableStore.GetTaskType(taskTableHandle.TaskName);
			VerifyIsDemultiplexingTaskType(taskType);
			// The table is produced even when unregistering, so unregistering an instance never
			// seen before creates its table.
			_taskTableStore.ProduceTaskTable(taskTableHandle);
			_demultiplexRegisterStore.UnregisterOutput(taskType, taskTableHandle.InstanceName);
		}

		public void UpdateQueueComments(TaskTableHandle taskTableHandle, string comments)
		{
			_taskTableStore.ProduceTaskTable(taskTableHandle).UpdateInstanceComments(comments);
		}

		private static TaskTableMonitoringInfo GetMonitoringInfo(ITaskTable taskTable)
		{
			// Copies identity, pause state, comments and the Statistics counters and timings into
			// a monitoring record. GenerateProcessingStatistics is invoked on each call.
			return new TaskTableMonitoringInfo
			{
				InstanceID = taskTable.InstanceID,
				FriendlyName = taskTable.TaskTableHandle.GetFriendlyName(),
				TaskName = taskTable.TaskTableHandle.TaskName,
				InstanceName = taskTable.TaskTableHandle.InstanceName,
				FailedCount = taskTable.Statistics.FailedCount,
				InProgressCount = taskTable.Statistics.InProgressCount,
				ReadyCount = taskTable.Statistics.ReadyCount,
				CurrentRetries = taskTable.Statistics.CurrentRetries,
				IsPaused = taskTable.IsPaused,
				SupportsFindByIdentifiers = taskTable.SupportsFindByIdentifiers,
				Comments = taskTable.InstanceComments,
				LastPausedUnpausedByUserID = taskTable.LastPausedUnpausedByUserID,
				LastPausedUnpausedDate = taskTable.LastPausedUnpausedDate,
				ProcessedTasksDeltas = taskTable.GenerateProcessingStatistics(),
				CompletedCount = taskTable.Statistics.CompletedCount,
				ShortestProcessingTimeInMilliseconds = taskTable.Statistics.ShortestProcessingTimeInMilliseconds,
				AverageProcessingTimeInMilliseconds = taskTable.Statistics.AverageProcessingTimeInMilliseconds,
				LongestProcessingTimeInMilliseconds = taskTable.Statistics.LongestProcessingTimeInMilliseconds,
				LastCompletedTaskDate = taskTable.Statistics.LastCompletedTaskDate
			};
		}

		/// <summary>
		/// Callback for the polling dispatcher. Any exception is logged and swallowed, so a failed
		/// pass does not escape into the poller, and the next interval simply tries again.
		/// </summary>
		private void RefreshAllTaskTables()
		{
			try
			{
				// Statistics are refreshed before pruning, so a failure while refreshing also
				// skips the pruning for that pass.
				RefreshAllStatistics();
				RemoveOldArchivedTasks();
			}
			catch(Exception x)
			{
				Logging.SystemLog.Error(string.Format("An error occurred while refreshing the task tables.  Retry will occur at the next polling interval.{0}{0}{1}", Environment.NewLine, x));
			}
		}

		private void RefreshAllStatistics()
		{
			foreach(var taskTable in _taskTableStore.GetAllTaskTables())
			{
				taskTable.RefreshStatistics();
			}
		}

		private void RemoveOldArchivedTasks()
		{
			foreach(var taskTable in _taskTableStore.GetAllTaskTables())
			{
				// Configuration is read anew for each table on every pass, so a changed life span
				// applies from the next poll. A null provider or a missing entry for the task name
				// both lead to the default below.
				var configuration = _taskManagerConfigurationProvider == null ? null : _taskManagerConfigurationProvider.Read().GetTaskTable(taskTable.TaskTableHandle.TaskName);
				if(configuration == null)
				{
					configuration =	new TaskTableConfiguration();
					// Default retention: three days of archived tasks.
					configuration.ArchivedTaskLifeSpan.Days = 3;
				}
				// The cutoff is now minus the life span. With the three-day default at noon UTC,
				// the cutoff is noon UTC three days earlier.
				taskTable.RemoveArchivedTasks(DateTime.UtcNow - configuration.ArchivedTaskLifeSpan.CreateTimeSpan());
			}
		}

		/// <summary>
		/// Rejects only a null handle. Unregistered task names are caught later by the store.
		/// </summary>
		private void VerifyIsLegalWrite(TaskTableHandle taskTableHandle)
		{
			if (taskTableHandle == null)
				throw new ArgumentNullException("taskTableHandle");
		}

		private void VerifyIsLegalRead(TaskTableHandle taskTableHandle)
		{
			if (taskTableHandle == null)
				throw new ArgumentNullException("taskTableHandle");
		}

		private void VerifyIsDemultiplexingTaskType(Type taskType)
		{
			// Throws unless the type carries DemultiplexingTaskTableAttribute.
			var hasCustomAttribute = new Reflection.TypeWrapper(taskType).HasCustomAttribute(typeof(DemultiplexingTaskTableAttribute));
			if(!hasCustomAttribute)
				throw new ArgumentException(string.Format("Task type is not demultiplex task type: {0}", taskType));
		}

		private object CreateGenericTemplateType(Type genericTemplatedType, Type[] templateParameters, object[] constructorParameters)
		{
			// Closes an open generic type over the given arguments and calls the constructor that
			// matches constructorParameters. For example, TaskDispatcher<> with taskType becomes
			// TaskDispatcher of that task type.
			var type = genericTemplatedType.MakeGenericType(templateParameters);
			return Activator.CreateInstance(type, constructorParameters);
		}

		private void InitializeDemultiplexTables()
		{
			// Only task types carrying DemultiplexingTaskTableAttribute get a source table and a
			// dispatcher.
			foreach(var taskType in _taskTableStore.GetTaskTypes())
			{
				var hasCustomAttribute = new Reflection.TypeWrapper(taskType).HasCustomAttribute(typeof(DemultiplexingTaskTableAttribute));
				if(!hasCustomAttribute)
					continue;

				CreateDemultiplexingTable(taskType);
			}
		}

		private void CreateDemultiplexingTable(Type taskType)
		{
			if (taskType == null)
				throw new ArgumentNullException("taskType");

			VerifyIsDemultiplexingTaskType(taskType);

			// Ensures the demultiplexing source instance's table exists before its dispatcher is
			// created.
			_taskTableStore.ProduceTaskTable(new TaskTableHandle(taskType, Task.DemultiplexingSourceInstanceName));

			// See if the task has already been dispatched.
			if(!_dispatchers.ContainsKey(taskType))
			{
				var dispatcher = CreateDispatcher(taskType);
				_dispatchers.Add(taskType, dispatcher);
			}
		}

		private IDisposable CreateDispatcher(Type taskType)
		{
			// Dispatcher and processor reach tables through this service by way of a
			// TaskTableProvider, not through the store directly. Calls from them therefore go
			// through the same public methods as remote callers.
			ITaskTableProvider taskTableProvider = new TaskTableProvider(this);
			var blockingTask = CreateGenericTemplateType(typeof(DemultiplexingTaskTableProcessor<>), new[] { taskType }, new object[] { taskTableProvider, _demultiplexRegisterStore });
			// Takes a configured entry for this type's source instance if one exists. Otherwise it
			// uses a configuration holding only the task name and the source instance name.
			var taskDispatcherConfiguration = _taskDispatcherConfigurations.FirstOrDefault(s => s.TaskName == taskType.Name && s.InstanceName == Task.DemultiplexingSourceInstanceName) ?? new TaskDispatcherConfiguration
			{
				TaskName = taskType.Name,
				InstanceName = Task.DemultiplexingSourceInstanceName
			};
			return (IDisposable)CreateGenericTemplateType(typeof(TaskDispatcher<>), new[] { taskType }, new object[] { taskDispatcherConfiguration, taskTableProvider, blockingTask, null, true });
		}

		public void Clear()
		{
			// Cleans up and forgets all tables. Later calls recreate tables through
			// ProduceTaskTable, and new tables are not reloaded from persisted ones.
			_taskTableStore.CleanupAllTaskTables();
		}

		#region Nested type: TaskTableStore

		/// <summary>
		/// Maps registered task types by simple name, and live tables by handle. The table map is
		/// read and written only under _lockObject.
		/// </summary>
		public class TaskTableStore
		{
			private readonly ITaskTableFactory _taskTableFactory;
			/// <summary>
			/// Keyed by TaskTableHandle, so lookups depend on that type's equality and hashing.
			/// </summary>
			private readonly Dictionary<TaskTableHandle, ITaskTable> _taskTableMap = new Dictionary<TaskTableHandle, ITaskTable>();
			/// <summary>
			/// Keyed by Type.Name. Two task types with the same simple name in different namespaces
			/// make the constructor throw on the duplicate key. Written only in the constructor, so
			/// later reads take no lock.
			/// </summary>
			private readonly Dictionary<string, Type> _taskTableTypeMap = new Dictionary<string, Type>();
			private readonly object _lockObject = new object();

			public TaskTableStore(IEnumerable<Type> taskTypes, ITaskTableFactory taskTableFactory)
			{
				foreach(var taskType in taskTypes)
					AddTaskType(taskType);

				_taskTableFactory = taskTableFactory;
			}

			/// <summary>
			/// Adds every persisted table of every registered type. Dictionary.Add throws if two
			/// persisted tables share a handle, or if Load runs a second time.
			/// </summary>
			public void Load()
			{
				lock(GetTaskTableStoreLock())
				{
					foreach(var taskType in _taskTableTypeMap.Values)
					{
						foreach(var persistedTaskTable in _taskTableFactory.GetPersistedTaskTables(taskType))
						{
							persistedTaskTable.SupportsFindByIdentifiers = new Reflection.TypeWrapper(taskType).HasCustomAttribute(typeof(SupportsFindByIdentifiersTaskTableAttribute));
							_taskTableMap.Add(persistedTaskTable.TaskTableHandle, persistedTaskTable);
						}
					}
				}
			}

			public ITaskTable[] GetAllTaskTables()
			{
				// Returns a copy so callers can iterate and call into tables without holding the
				// store lock.
				lock(GetTaskTableStoreLock())
					return new List<ITaskTable>(_taskTableMap.Values) .ToArray();
			}

			/// <summary>
			/// Unlike ProduceTaskTable, this never creates a table. An unknown handle of a
			/// registered type throws KeyNotFoundException.
			/// </summary>
			public ITaskTable GetTaskTable(TaskTableHandle taskTableHandle)
			{
				CheckTaskTableType(taskTableHandle.TaskName);

				lock(GetTaskTableStoreLock())
					return _taskTableMap[taskTableHandle];
			}

			/// <summary>
			/// Check and create happen under one lock, so concurrent first calls for the same
			/// handle yield a single table. The factory call and the first statistics refresh run
			/// while the lock is held, which blocks every other store operation meanwhile.
			/// </summary>
			public ITaskTable ProduceTaskTable(TaskTableHandle taskTableHandle)
			{
				lock(GetTaskTableStoreLock())
				{
					if(!_taskTableMap.ContainsKey(taskTableHandle))
					{
						var taskType = GetTaskType(taskTableHandle);

						var taskTable = _taskTableFactory.CreateTaskTable(taskTableHandle, taskType);
						taskTable.SupportsFindByIdentifiers = new Reflection.TypeWrapper(taskType).HasCustomAttribute(typeof(SupportsFindByIdentifiersTaskTableAttribute));
						taskTable.RefreshStatistics();
						_taskTableMap.Add(taskTableHandle, taskTable);
					}
					return _taskTableMap[taskTableHandle];
				}
			}

			/// <summary>
			/// Does nothing for an unknown handle. The table's RemoveInstance runs before the entry
			/// is dropped from the map.
			/// </summary>
			public void RemoveTaskTableInstance(TaskTableHandle taskTableHandle)
			{
				lock(GetTaskTableStoreLock())
				{
					if(_taskTableMap.ContainsKey(taskTableHandle))
					{
						_taskTableMap[taskTableHandle].RemoveInstance();
						_taskTableMap.Remove(taskTableHandle);
					}
				}
			}

			public void CleanupAllTaskTables()
			{
				lock(GetTaskTableStoreLock())
				{
					foreach(var taskTable in _taskTableMap.Values)
						taskTable.Cleanup();

					_taskTableMap.Clear();
				}
			}

			public Type GetTaskType(TaskTableHandle taskTableHandle)
			{
				return GetTaskType(taskTableHandle.TaskName);
			}

			public Type GetTaskType(string taskTypeName)
			{
				// Throws InvalidOperationException for an unregistered name, rather than the
				// dictionary's KeyNotFoundException.
				CheckTaskTableType(taskTypeName);

				return _taskTableTypeMap[taskTypeName];
			}

			public IEnumerable<Type> GetTaskTypes()
			{
				return _taskTableTypeMap.Values;
			}

			private void AddTaskType(Type taskType)
			{
				_taskTableTypeMap.Add(taskType.Name, taskType);
			}

			private void CheckTaskTableType(string taskTypeName)
			{
				if(!_taskTableTypeMap.ContainsKey(taskTypeName))
					throw new InvalidOperationException(string.Format("Must register {0}", taskTypeName));
			}

			private object GetTaskTableStoreLock()
			{
				return _lockObject;
			}
		}

		#endregion
	}
}
