/*
 * Runs a database-backed task queue for one task type and one instance, with tables and stored
 * procedures named through a DatabaseTaskTableHandle. Each public operation builds a
 * CommandWrapper, either a stored procedure or generated SQL text, runs it through the
 * SqlDatabaseContext and reads the rows back into tasks, counts or roll-up items. Most writes
 * return a row of count changes that are folded into the in-memory TaskTableStatistics under
 * _statisticsLock, and RefreshStatistics later resets those counts from the store and writes the
 * completion totals back. GetNextTasks is gated by the paused flag, a one-shot pulse and a circuit
 * breaker that is told about empty and non-empty fetches. Nested visitor classes turn TaskFilter
 * arrays into the delete, retry and requeue SQL.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Text;
using System.Data;
using System.Data.SqlTypes;
using System.Transactions;

using System.Data.SqlClient;

using IxlaNo.Data;
using IxlaNo.Xml;
using IxlaNo.Visitor;
using IxlaNo.Reflection;
using IxlaNo.Logging;
using IxlaNo.Threading;

namespace IxlaNo.Tasks.Server
{
	/// <summary>
	/// One object serves one instance ID of one task type; the counts in _stats are kept up to date
	/// in memory between calls to RefreshStatistics, and only the completion totals are written
	/// back.
	/// </summary>
	public class DatabaseTaskTable : ITaskTable
	{
		/// <summary>
		/// Every command in this class runs through this context, including the getstatistics query
		/// issued from the constructor.
		/// </summary>
		private SqlDatabaseContext _db;
		private int _instanceID;
		private string _instanceName;
		private Type _taskType;
		/// <summary>
		/// Set and cleared by Pause and Unpause before their database call runs, so the flag
		/// changes even when that call throws.
		/// </summary>
		private bool _isPaused;
		/// <summary>
		/// One-shot flag set by Pulse; GetNextTasks clears it and fetches at most one task, even
		/// while paused.
		/// </summary>
		private bool _pulse;
		/// <summary>
		/// Guards every change to _stats made here; the Statistics property returns the same object
		/// without taking this lock.
		/// </summary>
		private object _statisticsLock = new object();
		private TaskTableStatistics _stats;
		/// <summary>
		/// Supplies the table, archive table, instances table, identifiers table and stored
		/// procedure names for _taskType.
		/// </summary>
		private DatabaseTaskTableHandle _dbTaskTableHandle;
		/// <summary>
		/// Maps task properties to columns; it decides whether inserts are deduplicated, names the
		/// columns for queries and deletes, and fills tasks read from rows.
		/// </summary>
		private MappedSqlDataProvider _typeDataProvider;
		/// <summary>
		/// Used only by DedupeNaturalKeyedTasks, together with the comparer below, to merge tasks
		/// that share a natural key.
		/// </summary>
		private NaturalKeyedTaskAssigner _naturalKeyedTaskAssigner;
		private NaturalKeyedTaskComparer _naturalKeyedTaskComparer;
		/// <summary>
		/// Told of a failure on every empty fetch and of a success on every non-empty fetch or rise
		/// in ready tasks; while it is open, GetNextTasks returns nothing.
		/// </summary>
		private readonly CircuitBreaker _circuitBreaker;

		/// <summary>
		/// The completion totals come in as arguments, while the ready, in-progress and failed
		/// counts are read from the store here, so building this object runs a database query.
		/// </summary>
		public DatabaseTaskTable(SqlDatabaseContext db, string instanceName, int instanceID, bool isPaused, Type taskType, string instanceComments, Guid? lastPausedUnpausedByUserID, DateTimeOffset? lastPausedUnpausedDate, long? completedTasksTime, int? completedTasksCount, int? shortestProcessingTime, int? longestProcessingTime, DateTimeOffset? lastCompletedTaskDate)
		{
			_db = db;
			_isPaused = isPaused;
			_dbTaskTableHandle = new DatabaseTaskTableHandle(taskType);
			_instanceName = instanceName;
			_instanceID = instanceID;
			_taskType = taskType;
			_typeDataProvider = new MappedSqlDataProvider(taskType);

			_naturalKeyedTaskAssigner = new NaturalKeyedTaskAssigner(taskType);
			_naturalKeyedTaskComparer = new NaturalKeyedTaskComparer(taskType);

			// Must come after _db, _instanceID and _dbTaskTableHandle are assigned, since it
			// builds and runs the getstatistics command from them.
			_stats = GetStatisticsFromBackingStore();
			_stats.CompletedProcessingTimeInMilliseconds = completedTasksTime;
			_stats.CompletedCount = completedTasksCount;
			_stats.ShortestProcessingTimeInMilliseconds = shortestProcessingTime;
			// The long total is divided before the cast to int, and a missing or zero count gives
			// null rather than a divide by zero. For example, 4500 ms over 3 tasks gives 1500.
			_stats.AverageProcessingTimeInMilliseconds = (completedTasksTime != null && completedTasksCount != null && completedTasksCount > 0) ? (int)(completedTasksTime.Value / completedTasksCount.Value) : (int?)null;
			_stats.LongestProcessingTimeInMilliseconds = longestProcessingTime;
			_stats.LastCompletedTaskDate = lastCompletedTaskDate;

			InstanceComments = instanceComments;
			LastPausedUnpausedByUserID = lastPausedUnpausedByUserID;
			LastPausedUnpausedDate = lastPausedUnpausedDate;

			// Built with a threshold of 10 failures and a two-minute reset timeout.
			_circuitBreaker = new CircuitBreaker(failureThreshold: 10, resetTimeout: TimeSpan.FromMinutes(2));
		}

		/// <summary>
		/// For a quick lookup of any instance in the underlying backing store.
		/// This should not be used in most situations because the docker workers keep the
		/// virtual table layer in memory.
		/// </summary>
		public int InstanceID { get { return _instanceID; } }

		public TaskTableHandle TaskTableHandle
		{
			get
			{
				// A new handle is built on each read from the task type and instance name.
				return new TaskTableHandle(_taskType, _instanceName);
			}
		}

		public string InstanceComments { get; private set; }

		public Guid? LastPausedUnpausedByUserID { get; private set; }

		public DateTimeOffset? LastPausedUnpausedDate { get; private set; }

		/// <summary>
		/// Duplicates are merged only for task types with a natural key; all other types go to
		/// insertmany as given.
		/// </summary>
		public void InsertManyTasks(Task[] tasks)
		{
			if (_typeDataProvider.HasNaturalKey)
			{
				tasks = DedupeNaturalKeyedTasks(tasks);
			}

			InsertManyTasksInternal(tasks);
		}

		public void InsertTask(Task task)
		{
			InsertTaskInternal(task);
		}

		/// <summary>
		/// Reads the task first, because its current status picks the stored procedure: Completed
		/// uses retryarchive, InProgress and Failed use retry, and Ready or any other status throws
		/// before anything is changed.
		/// </summary>
		public void RetryTask(int taskID)
		{
			var task = PeekByID(taskID);
			var command = CreateRetryTaskCommand(task.TaskStatus.Value, taskID);

			// The chosen procedure returns a single row of count changes, which then updates the
			// stats and may close the circuit breaker.
			var statMutation = _db.ExecuteSingleRow<TaskTableStatisticsMutation>(command, ReadTaskTableStatisticsMutation);

			ConditionallyNoteSuccessAndApplyStatisticsMutation(statMutation);
		}

		/// <summary>
		/// Only Failed tasks of this instance are reset, narrowed further by any log message or
		/// inserted date filters; the reply is one row per previous status, which
		/// ReadRetryManyTaskTableStatisticsMutation totals.
		/// </summary>
		public void RetryFailedTasks(TaskFilter[] taskFilters)
		{
			var command = CreateRetryTasksCommand(taskFilters);
			var statMutation = _db.Execute(command, ReadRetryManyTaskTableStatisticsMutation);

			ConditionallyNoteSuccessAndApplyStatisticsMutation(statMutation);
		}

		public void RequeueCompletedTasks(TaskFilter[] taskFilters)
		{
			// The archive delete commits only together with the re-insert.
			TaskTableStatisticsMutation statMutation;
			using (var transactionScope = new TransactionScope())
			{
				// The rows come back already deleted from the archive, with natural-key duplicates
				// collapsed to one.
				var tasks = GetAndDeleteCompletedTasks(taskFilters);
				var command = CreateInsertManyExistingTasksCommand(tasks);
				statMutation = _db.ExecuteSingleRow<TaskTableStatisticsMutation>(command, ReadTaskTableStatisticsMutation);
				transactionScope.Complete();
			}

			// Applied only after the scope is completed and disposed, so when the read or
			// re-insert throws, the counts are left unchanged.
			ConditionallyNoteSuccessAndApplyStatisticsMutation(statMutation);
		}

		/// <summary>
		/// A negative maxTasks throws, while zero goes through to the stored procedure; a pulse
		/// overrides whatever count was asked for.
		/// </summary>
		public Task[] GetNextTasks(int maxTasks, int maximumTaskPriority)
		{
			if (maxTasks < 0)
				throw new ArgumentException("maxTasks");

			// A pulse lets one fetch through a paused table; without one a paused table returns an
			// empty array and the circuit breaker is not told.
			if (_isPaused && !_pulse)
				return new Task[] { };

			if (_circuitBreaker.IsOpen())
				return new Task[] { };

			if (_pulse)
			{
				maxTasks = 1;
				_pulse = false;
			}

			var command = CreateGetManyTasksCommand(maxTasks, maximumTaskPriority);
			Task[] allTasks;
			try
			{
				// The rows are sorted again in memory, lowest Priority first and then lowest ID,
				// whatever order the procedure returns them in.
				allTasks = _db.ExecuteArray(command, ReadTaskDynamic)
					.OrderBy(t => t.Priority)
					.ThenBy(t => t.ID)
					.ToArray();
			}
			catch (SqlException e)
			{
				// NOTE: The common sql error is 'transaction deadlock'. We want to ignore that.
				SystemLog.LogException(e);
				// The error is logged and the call then behaves like an empty fetch, so it also
				// counts as a circuit breaker failure below.
				allTasks = new Task[] { };
			}

			lock (_statisticsLock)
			{
				// try to keep the stats relatively accurate while in ram.
				// These stats will be restored when the task table is called
				// to refreh its virtual table layer.
				_stats.ReadyCount -= allTasks.Length;
				// Clamped at zero because the in-memory count can fall behind the store between
				// refreshes.
				if (_stats.ReadyCount < 0)
					_stats.ReadyCount = 0;

				_stats.InProgressCount += allTasks.Length;
			}

			if (allTasks.Length == 0)
			{
				// Every empty result, including one caused by a SQL error or a maxTasks of zero,
				// is noted as a failure.
				_circuitBreaker.NoteFailure();
			}
			else
			{
				_circuitBreaker.NoteSuccess();
			}

			return allTasks;
		}

		/// <summary>
		/// The procedure returns the processing time as a scalar; completion statistics change only
		/// when that time is positive, though the in-progress count drops in every case.
		/// </summary>
		public void MarkTaskComplete(int taskID, string logMessage)
		{
			var command = CreateMarkCompleteCommand(taskID, logMessage);
			var processingTime = (int)_db.ExecuteScalar(command);

			lock (_statisticsLock)
			{
				_stats.InProgressCount -= 1;
				if (_stats.InProgressCount < 0) _stats.InProgressCount = 0;

				if (processingTime > 0)
				{
					_stats.LastCompletedTaskDate = DateTimeOffset.Now;
					_stats.CompletedTasksTimestamps.Add(DateTime.UtcNow);

					// For example, a total of 4500 over 3 tasks plus a new time of 900 gives 5400
					// over 4, an average of 1350.
					_stats.CompletedProcessingTimeInMilliseconds = (_stats.CompletedProcessingTimeInMilliseconds ?? 0) + processingTime;
					_stats.CompletedCount = (_stats.CompletedCount ?? 0) + 1;
					_stats.AverageProcessingTimeInMilliseconds = (int)(_stats.CompletedProcessingTimeInMilliseconds / _stats.CompletedCount);
					// A null minimum or maximum means nothing has completed yet, so the first
					// positive time becomes both.
					if (_stats.ShortestProcessingTimeInMilliseconds == null || processingTime < _stats.ShortestProcessingTimeInMilliseconds)
						_stats.ShortestProcessingTimeInMilliseconds = processingTime;
					if (_stats.LongestProcessingTimeInMilliseconds == null || processingTime > _stats.LongestProcessingTimeInMilliseconds)
						_stats.LongestProcessingTimeInMilliseconds = processingTime;

					if (_stats.FailedTasksTimestamps.ContainsKey(taskID))
					{
						// in this rare case, the task failed but succeeded on a subsequent try.
						// so remove its failure timestap
						_stats.FailedTasksTimestamps.Remove(taskID);
					}
				}
			}
		}

		/// <summary>
		/// Unlike inserts and retries, a failure applies the count changes without telling the
		/// circuit breaker anything.
		/// </summary>
		public void MarkTaskFailed(int taskID, string logMessage)
		{
			var command = CreateMarkFailedCommand(taskID, logMessage);
			var statMutation = _db.ExecuteSingleRow<TaskTableStatisticsMutation>(command, ReadTaskTableStatisticsMutation);

			ApplyStatisticsMutation(statMutation);

			lock (_statisticsLock)
			{
				// The timestamps are keyed by task ID, so each task holds at most one entry;
				// removing the old one first keeps the Add below from meeting a key that is
				// already present.
				if (_stats.FailedTasksTimestamps.ContainsKey(taskID))
				{
					// remove the earlier failed timestamp. We only want to know about the most recent failures
					_stats.FailedTasksTimestamps.Remove(taskID);
				}
				_stats.FailedTasksTimestamps.Add(taskID, DateTime.UtcNow);
			}
		}

		public void MarkInProgressTasksReady()
		{
			var command = CreateMarkInProgressReadyCommand();
			// The procedure returns its own count changes, which are applied as given.
			var statMutation = _db.ExecuteSingleRow<TaskTableStatisticsMutation>(command, ReadTaskTableStatisticsMutation);

			ApplyStatisticsMutation(statMutation);
		}

		public void RemoveAllFailedTasks()
		{
			// Removes every failed task of this instance, whatever its log message, and moves it
			// to the archive.
			RemoveTasks(new TaskFilter[] { new TaskStatusFilter(TaskStatus.Failed) });
		}

		public void RemoveFailedTasks(string logMessage)
		{
			// Only failed tasks whose log message equals logMessage exactly are removed; a null
			// message matches rows whose log message is NULL.
			var logMessageFilter = new LogMessageFilter(logMessage, MatchType.Exact);
			RemoveTasks(new TaskFilter[] { new TaskStatusFilter(TaskStatus.Failed), logMessageFilter });
		}

		public void RemoveTasks(TaskFilter[] taskFilters)
		{
			var command = CreateRemoveTasksCommand(taskFilters);
			var statMutation = _db.ExecuteSingleRow<TaskTableStatisticsMutation>(command, ReadTaskTableStatisticsMutation);
			// The delete reports the number of removed rows as a positive failedcountchange, so it
			// is negated; 7 removed rows lower FailedCount by 7, and FailedCount is not clamped at
			// zero.
			statMutation.FailedCountChange = -statMutation.FailedCountChange;

			ApplyStatisticsMutation(statMutation);
		}

		public Task PeekByID(int taskID)
		{
			var command = CreatePeekByIDCommand(taskID);
			// The task is built by ReadTaskDynamic, so its dates are tagged as UTC and it carries
			// this instance's name.
			return _db.ExecuteSingleRow(command, ReadTaskDynamic);
		}

		public void InsertRelatedTaskIdentifiers(int taskID, string patientRecordAuthorityCode, string patientIdentifier, string encounterIdentifier)
		{
			// The four values are passed to the insertidentifiers procedure for this task ID.
			var command = CreateCommandWrapper(_dbTaskTableHandle.GetStoredProcedureName("insertidentifiers"));
			command.Parameters.Add("taskID", taskID);
			command.Parameters.Add("patientRecordAuthorityCode", patientRecordAuthorityCode);
			command.Parameters.Add("patientIdentifier", patientIdentifier);
			command.Parameters.Add("encounterIdentifier", encounterIdentifier);
			_db.ExecuteNonQuery(command);
		}

		/// <summary>
		/// The overload without a user sends a null user ID and leaves LastPausedUnpausedByUserID
		/// as it was.
		/// </summary>
		public void Pause()
		{
			_isPaused = true;
			LastPausedUnpausedDate = DateTimeOffset.Now;
			var command = CreateSetPausedStateCommand(isPaused: true);
			_db.ExecuteNonQuery(command);
		}

		public void Pause(Guid userID)
		{
			_isPaused = true;
			LastPausedUnpausedByUserID = userID;
			LastPausedUnpausedDate = DateTimeOffset.Now;
			var command = CreateSetPausedStateCommand(isPaused: true, userID: userID);
			_db.ExecuteNonQuery(command);
		}

		/// <summary>
		/// This overload updates neither LastPausedUnpausedDate nor the user, unlike the other
		/// three pause methods.
		/// </summary>
		public void Unpause()
		{
			_isPaused = false;
			var command = CreateSetPausedStateCommand(isPaused: false);
			_db.ExecuteNonQuery(command);
		}

		public void Unpause(Guid userID)
		{
			_isPaused = false;
			LastPausedUnpausedByUserID = userID;
			LastPausedUnpausedDate = DateTimeOffset.Now;
			var command = CreateSetPausedStateCommand(isPaused: false, userID: userID);
			_db.ExecuteNonQuery(command);
		}

		public void Pulse()
		{
			// Only sets the flag; the next GetNextTasks call fetches one task and clears it.
			_pulse = true;
		}

		public bool IsPaused { get { return _isPaused; } }
		public bool SupportsFindByIdentifiers { get; set; }

		public void Cleanup()
		{
			// The counts are refreshed afterwards so that they reflect whatever the cleanup
			// procedure changed.
			var command = CreateCleanupCommand();
			_db.ExecuteNonQuery(command);
			RefreshStatistics();
		}

		/// <summary>
		/// Delete archived tasks if they are older than the date specified
		/// </summary>
		/// <param name="oldestAllowedDate"></param>
		public void RemoveArchivedTasks(DateTime oldestAllowedDate)
		{
			var command = CreateRemoveArchivedTasksCommand(oldestAllowedDate);
			// Starting at the batch size makes the loop run at least once; it stops at the first
			// call that deletes fewer than 100,000 rows, including zero.
			int numberOfDeletedTasks = 100000;

			// The stored procedure only deletes 100,000 tasks per call because it took
			// 26 seconds to delete 100,000 tasks. So here, we'll call that stored procedure
			// until it no longer deletes 100,000 tasks.
			while (numberOfDeletedTasks == 100000)
			{
				numberOfDeletedTasks = (int)_db.ExecuteScalar(command);
			}
		}

		public void RemoveInstance()
		{
			// Runs as one serializable transaction that deletes this instance's rows from the task
			// table and then its row from the instances table.
			var command = CreateRemoveInstanceCommand();
			_db.ExecuteNonQuery(command);
		}

		public void RefreshStatistics()
		{
			// Read outside the lock, so changes made by other calls while the query runs are
			// overwritten by the values read here.
			var diskStatistics = GetStatisticsFromBackingStore();

			CommandWrapper command;
			lock (_statisticsLock)
			{
				// refresh the ready and in progress counts from the disk. This will give us a
				// change to accurately represent the state of the distributed tasks. The failures
				// aren't going to be as accurate but who cares.
				_stats.ReadyCount = diskStatistics.ReadyCount;
				_stats.InProgressCount = diskStatistics.InProgressCount;
				_stats.FailedCount = diskStatistics.FailedCount;
				// The retry counter is reset to zero on every refresh.
				_stats.CurrentRetries = 0;

				// Here, I want to clean up the stats that are at the max interval
				var cutOff = DateTime.UtcNow.AddMinutes(-_processingStatisticsIntervalsInMinutes.Max());
				_stats.CompletedTasksTimestamps.RemoveAll(x => x < cutOff);

				// The keys are copied with ToArray first so the dictionary is not changed while it
				// is being enumerated.
				foreach (var failTimestamp in _stats.FailedTasksTimestamps.Where(x => x.Value < cutOff).Select(x => x.Key).ToArray())
				{
					_stats.FailedTasksTimestamps.Remove(failTimestamp);
				}
			}

			// Writes the in-memory completion totals back to this instance's row; the command
			// reads _stats after the lock is released.
			command = CreateUpdateInstanceStatisticsCommand();
			_db.ExecuteNonQuery(command);
		}

		/// <summary>
		/// Window sizes in minutes: 5, 60, 720 and 1440. RefreshStatistics also prunes timestamps
		/// against the largest of them.
		/// </summary>
		private static readonly int[] _processingStatisticsIntervalsInMinutes = new int[] { 5, 60, 720, 1440 };

		/// <summary>
		/// Returns one delta per window for completed tasks and then one per window for failed
		/// tasks, eight in all, each counting timestamps newer than now minus that window.
		/// </summary>
		public TaskTableStatisticsDelta[] GenerateProcessingStatistics()
		{
			var now = DateTime.UtcNow;
			var intervals = _processingStatisticsIntervalsInMinutes.Select(interval => now.AddMinutes(-interval)).ToArray();
			var deltas = new List<TaskTableStatisticsDelta>();

			lock (_statisticsLock)
			{
				AddProcessedTaskDelta(deltas, intervals, now, TaskStatus.Completed, _stats.CompletedTasksTimestamps);
				// Only the most recent failure of each task is counted, since the failure
				// timestamps are keyed by task ID.
				AddProcessedTaskDelta(deltas, intervals, now, TaskStatus.Failed, _stats.FailedTasksTimestamps.Values);
			}
			return deltas.ToArray();
		}

		private void AddProcessedTaskDelta(List<TaskTableStatisticsDelta> deltas, DateTime[] intervals, DateTime now, TaskStatus taskStatus, IEnumerable<DateTime> stamps)
		{
			foreach (var interval in intervals)
			{
				var delta = new TaskTableStatisticsDelta
				{
					Status = taskStatus,
					Minutes = (int)(now - interval).TotalMinutes,
				};

				var cutOff = now.AddMinutes(-delta.Minutes);
				// The comparison is strict, so a timestamp exactly at the cutoff is not counted;
				// for Minutes 60, only stamps from the last hour count.
				delta.Count = stamps.Count(x => x > cutOff);
				deltas.Add(delta);
			}
		}

		public TaskTableStatistics Statistics
		{
			get
			{
				// Returns the live object that this class keeps changing, not a copy.
				return _stats;
			}
		}

		public TaskTableRollUp GetRollUp()
		{
			return GetRollUp(null, null);
		}

		public TaskTableRollUp GetRollUp(DateTime? insertedAfter, DateTime? insertedBefore)
		{
			// The result holds the roll-up rows from the store plus one extra item with the
			// archive row count.
			return GetRollUpFromBackingStore(insertedAfter, insertedBefore);
		}

		public TaskTableRollUp GetArchiveRollUp()
		{
			return GetArchiveRollUp(null, null);
		}

		/// <summary>
		/// Every archive row is reported with the Completed status, grouped by log message, within
		/// the optional inserted-date bounds.
		/// </summary>
		public TaskTableRollUp GetArchiveRollUp(DateTime? insertedAfter, DateTime? insertedBefore)
		{
			var command = CreateGetArchiveRollupCommand(insertedAfter, insertedBefore);
			return new TaskTableRollUp { Items = _db.ExecuteList(command, ReadTaskTableRollUpItem) };
		}

		public Task[] PagedQueryTasks(TaskFilter[] filters, int startRowIndex, int maximumRows)
		{
			// Defaults to oldest first, with archived tasks included and no archive-related
			// filters.
			return PagedQueryTasks(filters, startRowIndex, maximumRows, false, true, null);
		}

		public Task[] PagedQueryTasks(TaskFilter[] filters, int startRowIndex, int maximumRows, bool orderReverseChronological)
		{
			return PagedQueryTasks(filters, startRowIndex, maximumRows, orderReverseChronological, true, null);
		}

		public Task[] PagedQueryTasks(TaskFilter[] filters, int startRowIndex, int maximumRows, bool orderReverseChronological, bool includeArchivedTasks, TaskFilter[] archiveRelatedFilters)
		{
			var command = CreateQueryTasksCommandWrapper(filters, startRowIndex, maximumRows, orderReverseChronological, includeArchivedTasks, archiveRelatedFilters);
			return _db.ExecuteArray(command, ReadTaskDynamic);
		}

		public void UpdateInstanceComments(string comments)
		{
			var command = CreateUpdateInstanceCommentsCommand(comments);
			_db.ExecuteNonQuery(command);
			InstanceComments = comments;
		}

		private void InsertManyTasksInternal(Task[] tasks)
		{
			var command = CreateInsertManyTasksCommand(tasks);
			var statMutation = _db.ExecuteSingleRow<TaskTableStatisticsMutation>(command, ReadTaskTableStatisticsMutation);

			// A positive ReadyCountChange also tells the circuit breaker that work is available.
			ConditionallyNoteSuccessAndApplyStatisticsMutation(statMutation);
		}

		private void InsertTaskInternal(Task task)
		{
			var command = CreateInsertTaskCommand(task);
			var statMutation = _db.ExecuteSingleRow<TaskTableStatisticsMutation>(command, ReadTaskTableStatisticsMutation);

			ConditionallyNoteSuccessAndApplyStatisticsMutation(statMutation);
		}

		/// <summary>
		/// One row of count changes returned by a write; each value is added to the matching
		/// in-memory count.
		/// </summary>
		class TaskTableStatisticsMutation
		{
			public int ReadyCountChange { get; set; }
			public int InProgressCountChange { get; set; }
			public int FailedCountChange { get; set; }
		}

		private TaskTableStatisticsMutation ReadTaskTableStatisticsMutation(IDataReader reader)
		{
			return new TaskTableStatisticsMutation
			{
				ReadyCountChange = reader.ReadInt("readycountchange"),
				InProgressCountChange = reader.ReadInt("inprogresscountchange"),
				FailedCountChange = reader.ReadInt("failedcountchange"),
			};
		}

		/// <summary>
		/// Reads the whole result set itself with reader.Read, because the retry command returns
		/// one row per previous status, not a single row.
		/// </summary>
		private TaskTableStatisticsMutation ReadRetryManyTaskTableStatisticsMutation(IDataReader reader)
		{
			var mutation = new TaskTableStatisticsMutation();
			while (reader.Read())
			{
				var taskStatus = reader.ReadEnum<TaskStatus>("taskstatus");
				var count = reader.ReadInt("count");
				// Each previous status maps to count changes; for example 3 Failed and 2
				// InProgress rows give ready +5, failed -3 and in progress -2.
				switch (taskStatus)
				{
					case TaskStatus.InProgress:
						mutation.ReadyCountChange += count;
						mutation.InProgressCountChange -= count;
						break;
					case TaskStatus.InProgressAndReady:
						mutation.InProgressCountChange -= count;
						break;
					case TaskStatus.Failed:
						mutation.ReadyCountChange += count;
						mutation.FailedCountChange -= count;
						break;
					case TaskStatus.Completed:
						mutation.ReadyCountChange += count;
						break;
					default:
						// The retry visitor limits the update to Failed rows, so any status not
						// listed here stops the read with an exception.
						throw new InvalidOperationException("Read an unsupported task status from the retry command.");
				}
			}

			return mutation;
		}

		private void ConditionallyNoteSuccessAndApplyStatisticsMutation(TaskTableStatisticsMutation mutation)
		{
			// Only a rise in ready tasks counts as a success; a zero or negative change leaves the
			// circuit breaker as it is.
			if (mutation.ReadyCountChange > 0)
			{
				// there are more available ready tasks. Note this for the circuit breaker.
				_circuitBreaker.NoteSuccess();
			}
			ApplyStatisticsMutation(mutation);
		}

		private void ApplyStatisticsMutation(TaskTableStatisticsMutation mutation)
		{
			lock (_statisticsLock)
			{
				// The ready and in-progress counts are clamped at zero after each change, while
				// FailedCount may go negative.
				_stats.ReadyCount += mutation.ReadyCountChange;
				if (_stats.ReadyCount < 0) _stats.ReadyCount = 0;
				_stats.InProgressCount += mutation.InProgressCountChange;
				if (_stats.InProgressCount < 0) _stats.InProgressCount = 0;
				_stats.FailedCount += mutation.FailedCountChange;
			}
		}

		private int ReadCount(IDataReader reader)
		{
			return reader.ReadInt("count");
		}

		/// <summary>
		/// Merges tasks that share a natural key, keeping the first occurrence, and compares each
		/// task against every kept task, so the work grows with the square of the array length.
		/// </summary>
		private Task[] DedupeNaturalKeyedTasks(Task[] tasks)
		{
			// Empty and single-task arrays come back unchanged, as the same array.
			if (tasks.Length <= 1) return tasks;

			var resultList = new List<Task>();
			foreach (var task in tasks)
			{
				var existingTask = resultList.Find(t => _naturalKeyedTaskComparer.Compare(task, t) == 0);
				if (existingTask == null)
				{
					resultList.Add(task);
					continue;
				}

				// The merged task keeps the lowest priority number; for example priorities 5 and 2
				// on the same key give one task with priority 2.
				existingTask.Priority = Math.Min(existingTask.Priority, task.Priority);
				_naturalKeyedTaskAssigner.Assign(existingTask, task);
			}

			// The result is built as an array of _taskType itself and cast to Task[], which array
			// covariance allows.
			var typedTasks = (Task[])Activator.CreateInstance(_taskType.MakeArrayType(), resultList.Count);
			for (var i = 0; i < resultList.Count; i++)
			{
				typedTasks[i] = resultList[i];
			}
			return typedTasks;
		}

		/// <summary>
		/// Sums the count rows by status into a new statistics object; the completion fields stay
		/// unset here.
		/// </summary>
		private TaskTableStatistics GetStatisticsFromBackingStore()
		{
			var statSummaryCommand = CreateGetTaskTableStatisticsCommand();
			var statSummaryStats = _db.ExecuteList(statSummaryCommand, ReadTaskTableStat);
			var stats = new TaskTableStatistics();
			foreach (var stat in statSummaryStats)
			{
				switch (stat.TaskStatus)
				{
					case TaskStatus.Ready:
						stats.ReadyCount += stat.Count;
						break;
					case TaskStatus.InProgress:
						stats.InProgressCount += stat.Count;
						break;
					case TaskStatus.Failed:
						// Failed is assigned, not added, so if several Failed rows arrive only the
						// last one is kept.
						stats.FailedCount = stat.Count;
						break;
					// Such tasks count toward both Ready and InProgress, added to the rows of
					// either status whatever order the rows arrive in.
					case TaskStatus.InProgressAndReady:
						stats.InProgressCount += stat.Count;
						stats.ReadyCount += stat.Count;
						break;
				}
			}

			return stats;
		}

		private TaskTableRollUp GetRollUpFromBackingStore(DateTime? insertedAfter, DateTime? insertedBefore)
		{
			var rollUpCommand = CreateGetTaskTableRollUpCommand(insertedAfter, insertedBefore);
			var rollUp = new TaskTableRollUp { Items = _db.ExecuteList(rollUpCommand, ReadTaskTableRollUpItem) };

			// finally read the size of the archives
			var getArchiveSizeCommand = CreateGetArchiveSizeCommand(insertedAfter, insertedBefore);
			// The archive count row is appended after the live rows, so it is always the last
			// item.
			var archiveSizeRollupItem = _db.ExecuteSingleRow(getArchiveSizeCommand, ReadTaskTableRollUpItem);
			rollUp.Items.Add(archiveSizeRollupItem);

			return rollUp;
		}

		private Task[] GetAndDeleteCompletedTasks(TaskFilter[] taskFilters)
		{
			var visitor = new DeleteAndOutputCompletedTasksVisitor(_dbTaskTableHandle, _instanceID);
			visitor.VisitElements(taskFilters);
			var command = visitor.GetCommandWrapper();
			// Duplicate archive rows sharing a natural key collapse to the first one read, though
			// all the matching rows are deleted.
			return _db.ExecuteArray(command, ReadTaskDynamic).Distinct(new NatrualKeyedTaskEqualityComparer(_taskType)).ToArray();
		}

		private CommandWrapper CreateInsertTaskCommand(Task task)
		{
			var command = CreateDefaultInsertCommand(task);
			AddConcreteMappedParameters(command, task);
			return command;
		}

		private CommandWrapper CreateGetManyTasksCommand(int maxTasks, int maximumPriority)
		{
			var command = CreateCommandWrapper(_dbTaskTableHandle.GetStoredProcedureName("getmany"));
			command.Parameters.Add("instance_id", InstanceID);
			command.Parameters.Add("maxtasks", maxTasks);
			command.Parameters.Add("maximumPriority", maximumPriority);
			// Overrides the unlimited timeout that CreateCommandWrapper sets, giving the fetch 30
			// seconds.
			command.Timeout = 30;
			return command;
		}

		private CommandWrapper CreateMarkCompleteCommand(int taskID, string logMessage)
		{
			var command = CreateCommandWrapper(_dbTaskTableHandle.GetStoredProcedureName("markcomplete"));
			command.Parameters.Add("instance_id", _instanceID);
			command.Parameters.Add("id", taskID);
			command.Parameters.Add("logmessage", logMessage);
			return command;
		}

		private CommandWrapper CreateMarkFailedCommand(int taskID, string logMessage)
		{
			var command = CreateCommandWrapper(_dbTaskTableHandle.GetStoredProcedureName("markfailed"));
			command.Parameters.Add("instance_id", _instanceID);
			command.Parameters.Add("id", taskID);
			command.Parameters.Add("logmessage", logMessage);
			return command;
		}

		private CommandWrapper CreateMarkInProgressReadyCommand()
		{
			var command = CreateCommandWrapper(_dbTaskTableHandle.GetStoredProcedureName("markinprogressready"));
			command.Parameters.Add("instance_id", _instanceID);
			return command;
		}

		private CommandWrapper CreateGetTaskTableStatisticsCommand()
		{
			var command = CreateCommandWrapper(_dbTaskTableHandle.GetStoredProcedureName("getstatistics"));
			command.Parameters.Add("instance_id", InstanceID);
			return command;
		}

		private CommandWrapper CreateGetTaskTableProcessingStatisticsCommand(TaskStatus taskStatus, DateTime lastModified)
		{
			var command = CreateCommandWrapper(_dbTaskTableHandle.GetStoredProcedureName("getprocessingstatistics"));
			command.Parameters.Add("instance_id", InstanceID);
			command.Parameters.Add("taskstatus", (int)taskStatus);
			command.Parameters.Add("lastmodified", lastModified);
			return command;
		}
		private CommandWrapper CreateGetTaskTableRollUpCommand(DateTime? insertedAfter, DateTime? insertedBefore)
		{
			var command = CreateCommandWrapper(_dbTaskTableHandle.GetStoredProcedureName("getrollup"));
			command.Parameters.Add("instance_id", InstanceID);
			// A date bound is passed only when it is given, so the procedure sees a missing
			// parameter rather than a null.
			if (insertedAfter != null)
			{
				command.Parameters.Add("insertedafterdate", insertedAfter.Value);
			}
			if (insertedBefore != null)
			{
				command.Parameters.Add("insertedbeforedate", insertedBefore.Value);
			}

			return command;
		}

		/// <summary>
		/// Builds a single count row from the archive table, labelled 'Archived' and reported with
		/// the Completed status value, so it can sit beside the live roll-up rows.
		/// </summary>
		private CommandWrapper CreateGetArchiveSizeCommand(DateTime? insertedAfter, DateTime? insertedBefore)
		{
			var cmd = new StringBuilder();
			var underlyingComplete = EnumHelper.GetUnderlyingObjectOfEnum(TaskStatus.Completed).ToString();
			cmd.AppendFormat("SELECT COUNT(*) AS  \"count\", {0} AS \"taskstatus\", 'Archived' AS \"logmessage\"", underlyingComplete);
			cmd.AppendLine();
			cmd.AppendFormat("FROM {0}", _dbTaskTableHandle.GetArchiveTableName());
			cmd.AppendLine();
			cmd.AppendFormat("WHERE instance_id = {0}", _instanceID);

			if (insertedAfter != null)
			{
				// Both date bounds are exclusive, and each parameter is added only when its clause
				// is appended, so the names always match.
				cmd.Append(" AND inserteddate > @insertedafter");
			}
			if (insertedBefore != null)
			{
				cmd.Append(" AND inserteddate < @insertedbefore");
			}
			
			cmd.AppendLine();
			var command = CreateCommandWrapper(cmd.ToString(), CommandType.Text);
			if (insertedAfter != null)
				command.Parameters.Add("insertedafter", insertedAfter.Value);
			if (insertedBefore != null)
				command.Parameters.Add("insertedbefore", insertedBefore.Value);
			return command;
		}

		private CommandWrapper CreateGetArchiveRollupCommand(DateTime? insertedAfter,
			DateTime? insertedBefore)
		{
			var cmd = new StringBuilder();
			var underlyingComplete = EnumHelper.GetUnderlyingObjectOfEnum(TaskStatus.Completed).ToString();

			// Groups by log message only; the status column is the Completed value for every row.
			cmd.AppendFormat("SELECT {0} AS taskstatus, logmessage, COUNT(*) AS count", underlyingComplete);
			cmd.AppendLine();
			cmd.AppendFormat("FROM {0}", _dbTaskTableHandle.GetArchiveTableName());
			cmd.AppendLine();
			cmd.AppendFormat("WHERE instance_id = {0}", _instanceID);
			if (insertedAfter != null)
			{
				cmd.Append(" AND inserteddate > @insertedafter");
			}
			if (insertedBefore != null)
			{
				cmd.Append(" AND inserteddate < @insertedbefore");
			}

			cmd.AppendLine();
			cmd.AppendFormat("GROUP BY logmessage");
			cmd.AppendLine();
			var command = CreateCommandWrapper(cmd.ToString(), CommandType.Text);
			if (insertedAfter != null)
				command.Parameters.Add("insertedafter", insertedAfter.Value);
			if (insertedBefore != null)
				command.Parameters.Add("insertedbefore", insertedBefore.Value);
			return command;
		}

		private CommandWrapper CreateCleanupCommand()
		{
			var command = CreateCommandWrapper(_dbTaskTableHandle.GetStoredProcedureName("cleanup"));
			command.Parameters.Add("instance_id", InstanceID);
			return command;
		}

		private CommandWrapper CreateRemoveInstanceCommand()
		{
			var cmd = new StringBuilder();
			// Both deletes run in one serializable transaction, so the instance row and its tasks
			// are removed together.
			cmd.AppendFormat("SET TRANSACTION ISOLATION LEVEL SERIALIZABLE");
			cmd.AppendLine();
			cmd.AppendFormat("BEGIN TRANSACTION");
			cmd.AppendLine();
			cmd.AppendFormat("DELETE FROM {0} WHERE instance_id = {1}", _dbTaskTableHandle.GetTableName(), InstanceID);
			cmd.AppendLine();
			cmd.AppendFormat("DELETE FROM {0} WHERE id = {1}", _dbTaskTableHandle.GetInstancesTableName(), InstanceID);
			cmd.AppendLine();
			cmd.AppendFormat("COMMIT");
			cmd.AppendLine();
			return CreateCommandWrapper(cmd.ToString(), CommandType.Text);
		}

		private CommandWrapper CreateUpdateInstanceCommentsCommand(string comments)
		{
			var command = CreateCommandWrapper(_dbTaskTableHandle.GetStoredProcedureName("updateinstancecomments"));
			command.Parameters.Add("id", InstanceID);
			command.Parameters.Add("comments", comments);
			return command;
		}

		/// <summary>
		/// The instance row's completion columns are overwritten with the current in-memory totals.
		/// </summary>
		private CommandWrapper CreateUpdateInstanceStatisticsCommand()
		{
			var cmd = new StringBuilder();
			cmd.AppendFormat("UPDATE {0}", _dbTaskTableHandle.GetInstancesTableName());
			cmd.AppendLine();
			cmd.Append("SET completedtaskstime = @completedtime, completedtaskscount = @completed, shortestprocessingtime = @shortest, longestprocessingtime = @longest, lastcompletedtaskdate = @lasttask");
			cmd.AppendLine();
			cmd.AppendFormat("WHERE id = {0}", _instanceID);
			var command = CreateCommandWrapper(cmd.ToString(), CommandType.Text);
			// The long total is written as a long, as the factory reads it back.
			command.Parameters.Add("completedtime", _stats.CompletedProcessingTimeInMilliseconds == null ? (long?)null : _stats.CompletedProcessingTimeInMilliseconds.Value);
			// A null count is written as 0, while the other missing values are written as nulls.
			command.Parameters.Add("completed", _stats.CompletedCount == null ? 0 : _stats.CompletedCount.Value);
			command.Parameters.Add("shortest", _stats.ShortestProcessingTimeInMilliseconds == null ? (int?)null : _stats.ShortestProcessingTimeInMilliseconds.Value);
			command.Parameters.Add("longest", _stats.LongestProcessingTimeInMilliseconds == null ? (int?)null : _stats.LongestProcessingTimeInMilliseconds.Value);
			command.Parameters.Add("lasttask", _stats.LastCompletedTaskDate == null ? (DateTimeOffset?)null : _stats.LastCompletedTaskDate.Value);
			return command;
		}

		private CommandWrapper CreateRemoveArchivedTasksCommand(DateTime oldestAllowedDate)
		{
			var command = CreateCommandWrapper(_dbTaskTableHandle.GetStoredProcedureName("removearchived"));
			command.Parameters.Add("oldestalloweddate", oldestAllowedDate);
			return command;
		}

		private CommandWrapper CreateSetPausedStateCommand(bool isPaused, Guid? userID = null)
		{
			var command = CreateCommandWrapper(_dbTaskTableHandle.GetStoredProcedureName("setpausedstate"));
			command.Parameters.Add("ispaused", isPaused);
			// A null userID is passed as given when the overload without a user calls this method.
			command.Parameters.Add("user_id", userID);
			command.Parameters.Add("id", InstanceID);
			return command;
		}

		/// <summary>
		/// Restricts a query to one instance by adding an instance_id condition on the builder's
		/// primary table alias.
		/// </summary>
		class InstanceTaskFilter : TaskFilter
		{
			private int _instanceID;
			public InstanceTaskFilter(int instanceID) { _instanceID = instanceID; }
			public override void ProcessFilter(SqlBuilder builder)
			{
				builder.AddWhere(builder.PrimaryTableAlias, "instance_id", _instanceID);
			}
			public int InstanceID { get { return _instanceID; } set { _instanceID = value; } }
		}

		/// <summary>
		/// Builds a paged query over the task table, the archive table or both; the instance filter
		/// always comes first, followed by the caller's filters.
		/// </summary>
		private CommandWrapper CreateQueryTasksCommandWrapper(TaskFilter[] filters, int startRowIndex, int maximumRows, bool orderReverseChronological, bool includeArchivedTasks, TaskFilter[] archiveRelatedFilters)
		{
			var filterList = new List<TaskFilter>();
			filterList.Add(new InstanceTaskFilter(this.InstanceID));
			filterList.AddRange(filters);

			// When archive-related filters are given, only the archive table is queried and
			// includeArchivedTasks has no effect.
			bool twoTableQuery = archiveRelatedFilters != null && archiveRelatedFilters.Length > 0;
			if (twoTableQuery)
			{
				foreach (TaskFilter filter in archiveRelatedFilters)
				{
					var identifiersFilter = filter as IdentifiersColumnSearchTaskFilter;
					if (identifiersFilter != null)
					{
						// Sets JoinTableName on the caller's own filter object so it joins against
						// this task type's identifiers table.
						identifiersFilter.JoinTableName = _dbTaskTableHandle.GetIdentifiersTableName();
					}
					filterList.Add(filter);
				}
			}


			filters = filterList.ToArray();
			var mappedColumns = _typeDataProvider.GetAllMappedColumns().ToArray();
			var mappedColumnNames = Array.ConvertAll(mappedColumns, m => m.ColumnName);

			var taskCommand = GetTaskQueryCommand(filters, _dbTaskTableHandle.GetTableName(), mappedColumns);
			// Both query texts are built from the same filter list, so the parameters copied from
			// the task command below are the only ones added.
			var archiveCommand = GetTaskQueryCommand(filters, _dbTaskTableHandle.GetArchiveTableName(), mappedColumns);

			// BETWEEN includes both ends, so the end index is startRowIndex plus maximumRows minus
			// one. For example, start 1 with max 10 gives rows 1 through 10.
			var endRow = GetEndRowIndex(startRowIndex, maximumRows);

			var command = new CommandWrapper(string.Format(@"
select {0}
from
(
	select row_number() over (order by id {1}) as 'rownumber', *
	from
	( 
		{2}{3}
	) as it
) as t
where rownumber between {4} and {5}",
					string.Join(", ", mappedColumnNames),
					orderReverseChronological ? "DESC" : "ASC",
					twoTableQuery ? archiveCommand.CommandText : taskCommand.CommandText,
					includeArchivedTasks && !twoTableQuery ? string.Format(@"
		UNION ALL
		{0}", archiveCommand.CommandText) : string.Empty,
					startRowIndex,
					endRow
					), CommandType.Text);

			// Only the task command's parameters are copied into the outer command.
			foreach (CommandParameter parameter in taskCommand.Parameters)
			{
				command.Parameters.AddObject(parameter.Name, parameter.Value);
			}

			return command;
		}

		private CommandWrapper CreateRemoveTasksCommand(TaskFilter[] filters)
		{
			var visitor = new RemoveTasksVisitor(_dbTaskTableHandle, InstanceID, _typeDataProvider);
			visitor.VisitElements(filters);

			return visitor.GetCommandWrapper();
		}

		/// <summary>
		/// Selects every mapped column from the named table and lets each filter add its own
		/// conditions to the builder.
		/// </summary>
		private static CommandWrapper GetTaskQueryCommand(TaskFilter[] filters, string tableName, MappedSqlColumn[] mappedSqlColumns)
		{
			var builder = new SqlBuilder(tableName);
			foreach (var col in mappedSqlColumns)
			{
				builder.AddReturnColumn(tableName, col.ColumnName);
			}

			foreach (var filter in filters)
			{
				filter.ProcessFilter(builder);
			}

			return builder.GetQuery();
		}

		/// <summary>
		/// Gives the last row number for the BETWEEN range; start 11 with max 10 gives 20.
		/// </summary>
		private static int GetEndRowIndex(int startRowIndex, int maximumRows)
		{
			int maxInt32 = SqlInt32.MaxValue.Value;
			int endRow;
			// A maximumRows at or above the SQL int maximum is treated as no limit, so the start
			// plus the count never has to be added.
			if (maximumRows >= maxInt32)
			{
				endRow = maxInt32 - 1;
			}
			else
			{
				endRow = startRowIndex + maximumRows - 1;
			}
			return endRow;
		}

		/// <summary>
		/// Builds a serializable delete that moves the matching tasks of one instance into the
		/// archive table through OUTPUT INTO, then returns the number of removed rows.
		/// </summary>
		class RemoveTasksVisitor : ReflectionVisitor
		{
			DatabaseTaskTableHandle _taskTableHandle;
			List<string> _clauseList = new List<string>();
			List<string> _columnList = new List<string>();
			CommandWrapper _command = new CommandWrapper(string.Empty, CommandType.Text);

			public RemoveTasksVisitor(DatabaseTaskTableHandle taskTableHandle, int instanceID, MappedSqlDataProvider typeDataProvider)
			{
				_taskTableHandle = taskTableHandle;

				// The column list is used for both the OUTPUT and the INTO lists, so the two stay
				// in the same order.
				var mappedSqlColumnList = new List<MappedSqlColumn>(typeDataProvider.GetAllMappedColumns());
				_columnList.AddRange(mappedSqlColumnList.ConvertAll(sqlColumn => sqlColumn.ColumnName));
				_clauseList.Add("instance_id = @instance_id");
				_command.Parameters.Add("instance_id", instanceID);
			}

			public CommandWrapper GetCommandWrapper()
			{
				var cmd = new StringBuilder();
				cmd.AppendFormat("SET TRANSACTION ISOLATION LEVEL SERIALIZABLE");
				cmd.AppendLine();
				cmd.AppendFormat("BEGIN TRANSACTION");
				cmd.AppendLine();
				cmd.AppendFormat("DELETE FROM {0} ", _taskTableHandle.GetTableName());
				cmd.AppendLine();
				// The join prefixes every column after the first with "deleted." and the format
				// adds the first prefix. The archived copy gets the current UTC time as its modified
				// date, as dates are read and purged in UTC, and "Removed: " before its log message.
				var columns = string.Join(", deleted.", _columnList.ToArray())
					.Replace("deleted.modifieddate", "GETUTCDATE()")
					.Replace("deleted.logmessage", "'Removed: ' + deleted.logmessage");
				cmd.AppendFormat("OUTPUT deleted.{0}", columns);
				cmd.AppendLine();
				cmd.AppendFormat("INTO {0} ({1})", _taskTableHandle.GetArchiveTableName(), string.Join(", ", _columnList.ToArray()));
				cmd.AppendLine();
				cmd.AppendFormat("WHERE {0} ", string.Join(" and ", _clauseList.ToArray()));
				cmd.AppendLine();
				// @@rowcount right after the DELETE is the number of archived rows, reported in
				// the column ReadTaskTableStatisticsMutation reads.
				cmd.AppendFormat("SELECT @@rowcount AS failedcountchange, 0 AS inprogresscountchange, 0 AS readycountchange");
				cmd.AppendLine();
				cmd.AppendFormat("COMMIT");
				cmd.AppendLine();
				_command.CommandText = cmd.ToString();
				return _command;
			}

			public void VisitTaskStatusFilter(TaskStatusFilter filter)
			{
				_clauseList.Add("taskstatus = @taskstatus");
				// The status is added through AddEnum; it is a single parameter, so the clause
				// only works with one status filter.
				_command.Parameters.AddEnum("taskstatus", filter.TaskStatus);
			}

			public void VisitTaskColumnSearchFilter(LogMessageFilter filter)
			{
				// A null text becomes IS NULL, since comparing a column to NULL with = never
				// matches in SQL.
				if (filter.FilterByText == null)
				{
					_clauseList.Add("logmessage IS NULL");
				}
				else
				{
					_clauseList.Add("logmessage = @logmessage");
					_command.Parameters.Add("logmessage", filter.FilterByText);
				}
			}
		}

		/// <summary>
		/// Resets Failed tasks of one instance by setting taskstatus to 0 and records each previous
		/// status in a table variable, then returns a count per previous status.
		/// </summary>
		class RetryFailedTasksVisitor : ReflectionVisitor
		{
			DatabaseTaskTableHandle _taskTableHandle;
			List<string> _clauseList = new List<string>();
			CommandWrapper _command = new CommandWrapper(string.Empty, CommandType.Text);

			public RetryFailedTasksVisitor(DatabaseTaskTableHandle taskTableHandle, int instanceID)
			{
				_taskTableHandle = taskTableHandle;

				// The instance and the Failed status are always the first two clauses, so every
				// other filter can only narrow the update.
				_clauseList.Add("instance_id = @instance_id");
				_clauseList.Add("taskstatus = @taskstatus");

				_command.Parameters.Add("instance_id", instanceID);
				_command.Parameters.AddEnum("taskstatus", TaskStatus.Failed);
			}

			public void VisitTaskColumnSearchFilter(LogMessageFilter filter)
			{
				if (filter.FilterByText == null)
				{
					_clauseList.Add("logmessage IS NULL");
				}
				else
				{
					_clauseList.Add("logmessage = @logmessage");
					_command.Parameters.Add("logmessage", filter.FilterByText);
				}
			}

			public void VisitTaskInsertedDateFilter(TaskInsertedDateFilter filter)
			{
				// Each bound is optional and exclusive; a filter without either value adds no
				// clause.
				if (filter.InsertedAfter.HasValue)
				{
					_clauseList.Add("inserteddate > @insertedafter");
					_command.Parameters.Add("insertedafter", filter.InsertedAfter.Value);
				}
				if (filter.InsertedBefore.HasValue)
				{
					_clauseList.Add("inserteddate < @insertedbefore");
					_command.Parameters.Add("insertedbefore", filter.InsertedBefore.Value);
				}
			}

			public CommandWrapper GetCommandWrapper()
			{
				var cmd = new StringBuilder();
				cmd.AppendLine("declare @statuses table (taskstatus int not null)");
				cmd.AppendFormat("update {0} set taskstatus = 0 output deleted.taskstatus into @statuses where {1}", 
					_taskTableHandle.GetTableName(), string.Join(" and ", _clauseList.ToArray()));
				cmd.AppendLine();
				// Grouping the recorded statuses gives the rows that
				// ReadRetryManyTaskTableStatisticsMutation turns into count changes.
				cmd.AppendLine("select taskstatus, count(taskstatus) as count from @statuses group by taskstatus");
				_command.CommandText = cmd.ToString();
				return _command;
			}
		}

		/// <summary>
		/// Deletes the matching archive rows of one instance and returns every column of them
		/// through OUTPUT DELETED.*, which ReadTaskDynamic turns back into tasks.
		/// </summary>
		class DeleteAndOutputCompletedTasksVisitor : ReflectionVisitor
		{
			DatabaseTaskTableHandle _taskTableHandle;
			List<string> _clauseList = new List<string>();
			CommandWrapper _command = new CommandWrapper(string.Empty, CommandType.Text);

			public DeleteAndOutputCompletedTasksVisitor(DatabaseTaskTableHandle taskTableHandle, int instanceID)
			{
				_taskTableHandle = taskTableHandle;

				_clauseList.Add("instance_id = @instance_id");

				_command.Parameters.Add("instance_id", instanceID);
			}

			public void VisitTaskColumnSearchFilter(LogMessageFilter filter)
			{
				if (filter.FilterByText == null)
				{
					_clauseList.Add("logmessage IS NULL");
				}
				else
				{
					_clauseList.Add("logmessage = @logmessage");
					_command.Parameters.Add("logmessage", filter.FilterByText);
				}
			}

			public void VisitTaskInsertedDateFilter(TaskInsertedDateFilter filter)
			{
				if (filter.InsertedAfter.HasValue)
				{
					_clauseList.Add("inserteddate > @insertedafter");
					_command.Parameters.Add("insertedafter", filter.InsertedAfter.Value);
				}
				if (filter.InsertedBefore.HasValue)
				{
					_clauseList.Add("inserteddate < @insertedbefore");
					_command.Parameters.Add("insertedbefore", filter.InsertedBefore.Value);
				}
			}

			public CommandWrapper GetCommandWrapper()
			{
				var cmd = new StringBuilder();
				cmd.AppendFormat("BEGIN TRANSACTION");
				cmd.AppendLine();
				cmd.AppendFormat("DELETE FROM {0} OUTPUT DELETED.*", _taskTableHandle.GetArchiveTableName());
				cmd.AppendLine();
				// The instance condition is written here and is also the first entry in the clause
				// list.
				cmd.AppendFormat("WHERE instance_id=@instance_id AND {0}", string.Join(" and ", _clauseList.ToArray()));
				cmd.AppendLine();
				cmd.AppendFormat("COMMIT");

				_command.CommandText = cmd.ToString();
				return _command;
			}
		}

		/// <summary>
		/// One count per status from getstatistics; the task ID and modified date are used only by
		/// ReadTaskTableProcessingStat.
		/// </summary>
		class TaskTableStat
		{
			TaskStatus _taskStatus;
			int _count;

			public TaskStatus TaskStatus { get { return _taskStatus; } set { _taskStatus = value; } }
			public int Count { get { return _count; } set { _count = value; } }

			public int TaskID { get; set; }
			public DateTime ModifiedDate { get; set; }
		}

		TaskTableStat ReadTaskTableStat(IDataReader reader)
		{
			return new TaskTableStat
			{
				TaskStatus = reader.ReadEnum<TaskStatus>("taskstatus"),
				Count = reader.ReadInt("count")
			};
		}

		/// <summary>
		/// Reads the modified date as UTC together with the task ID.
		/// </summary>
		TaskTableStat ReadTaskTableProcessingStat(IDataReader reader)
		{
			return new TaskTableStat
			{
				ModifiedDate = reader.ReadDateTimeAsUtc("modifieddate"),
				TaskID = reader.ReadInt("id"),
			};
		}

		/// <summary>
		/// Used for the live roll-up, the archive roll-up and the single archive count row, each
		/// with status, count and log message columns.
		/// </summary>
		TaskTableRollUpItem ReadTaskTableRollUpItem(IDataReader reader)
		{
			return new TaskTableRollUpItem
			{
				Status = reader.ReadEnum<TaskStatus>("taskstatus"),
				Count = reader.ReadInt("count"),
				LogMessage = reader.ReadString("logmessage"),
			};
		}

		CommandWrapper CreateCommandWrapper(string storedProcedureName)
		{
			return CreateCommandWrapper(storedProcedureName, CommandType.StoredProcedure);
		}

		/// <summary>
		/// Every wrapper built here gets Timeout 0; callers such as CreateGetManyTasksCommand set
		/// their own timeout afterwards.
		/// </summary>
		CommandWrapper CreateCommandWrapper(string sqlText, CommandType commandType)
		{
			return new CommandWrapper(sqlText, commandType)
			{
				Timeout = 0 // Unlimited command timeout... otherwise things can fail if turnover a big and it has be clear a large number of tasks
			};
		}

		MappingCommandWrapper CreateDefaultInsertCommand(Task task)
		{
			// Adds the priority and instance ID; AddConcreteMappedParameters then adds one
			// parameter per mapped column.
			var mappingCommand = new MappingCommandWrapper(_dbTaskTableHandle.GetStoredProcedureName("insert"));
			mappingCommand.Parameters.Add("priority", task.Priority);
			mappingCommand.Parameters.Add("instance_id", this.InstanceID);

			return mappingCommand;
		}

		/// <summary>
		/// Creates a task of _taskType and sets each returned column through its mapped property,
		/// so every column in the row must have a mapping.
		/// </summary>
		Task ReadTaskDynamic(IDataReader readerWrapper)
		{
			var task = Activator.CreateInstance(_taskType) as Task;
			for (var i = 0; i < readerWrapper.FieldCount; i++)
			{
				var columnName = readerWrapper.GetName(i);
				var value = readerWrapper.GetValue(i);
				_typeDataProvider.GetMappedColumn(columnName).SetMappedProperty(task, value);
			}

			task.InstanceName = _instanceName;
			// The dates are re-tagged as UTC with their ticks unchanged, with no time zone
			// conversion; both must be present in the row, since .Value is read.
			task.InsertedDate = new DateTime(task.InsertedDate.Value.Ticks, DateTimeKind.Utc);
			task.ModifiedDate = new DateTime(task.ModifiedDate.Value.Ticks, DateTimeKind.Utc);

			return task;
		}

		CommandWrapper CreateRetryTaskCommand(TaskStatus previousTaskStatus, int taskID)
		{
			CommandWrapper command;
			switch (previousTaskStatus)
			{
				case TaskStatus.Ready:
					throw new InvalidOperationException("A task in the Ready state cannot be retried.");
				case TaskStatus.Completed:
					// These commands are built without CreateCommandWrapper, so the unlimited
					// timeout set there is not applied to them.
					command = new CommandWrapper(_dbTaskTableHandle.GetStoredProcedureName("retryarchive"));
					break;
				case TaskStatus.InProgress:
				case TaskStatus.Failed:
					command = new CommandWrapper(_dbTaskTableHandle.GetStoredProcedureName("retry"));
					break;
				default:
					throw new InvalidOperationException("Unknown task status!");
			}

			command.Parameters.Add("id", taskID);
			return command;
		}

		private CommandWrapper CreateRetryTasksCommand(TaskFilter[] filters)
		{
			var visitor = new RetryFailedTasksVisitor(_dbTaskTableHandle, _instanceID);
			// The visitor's constructor already limits the update to this instance and to Failed
			// tasks before any filter is visited.
			visitor.VisitElements(filters);

			return visitor.GetCommandWrapper();
		}

		CommandWrapper CreatePeekByIDCommand(int taskID)
		{
			var command = CreateCommandWrapper(_dbTaskTableHandle.GetStoredProcedureName("peekbyid"));
			command.Parameters.Add("id", taskID);
			return command;
		}

		void AddConcreteMappedParameters(MappingCommandWrapper command, Task task)
		{
			// Each concrete mapped column adds one parameter, read from the task through its
			// mapping.
			var mappedColumns = _typeDataProvider.GetConcreteMappedColumns();
			foreach (var column in mappedColumns)
			{
				command.AddMappedParameter(task, column);
			}
		}

		CommandWrapper CreateInsertManyExistingTasksCommand(Task[] tasks)
		{
			var command = CreateCommandWrapper(_dbTaskTableHandle.GetStoredProcedureName("insertmany"));

			// Copies the tasks into an array of _taskType before serializing; each task must be of
			// that type or derived from it, or the copy throws.
			var array = Array.CreateInstance(_taskType, tasks.Length);
			tasks.CopyTo(array, 0);
			string data = IxlaNo.Xml.StringSerializer.ObjectToXml(array);
			command.Parameters.Add("tasksxml", data);
			command.Parameters.Add("instance_id", InstanceID);

			return command;
		}

		/// <summary>
		/// Builds the same insertmany call as CreateInsertManyExistingTasksCommand, with the tasks
		/// serialized to XML as an array of _taskType.
		/// </summary>
		CommandWrapper CreateInsertManyTasksCommand(Task[] tasks)
		{
			var command = CreateCommandWrapper(_dbTaskTableHandle.GetStoredProcedureName("insertmany"));
			var array = Array.CreateInstance(_taskType, tasks.Length);
			tasks.CopyTo(array, 0);
			var xmlArray = IxlaNo.Xml.StringSerializer.ObjectToXml(array);
			command.Parameters.Add("instance_id", InstanceID);
			command.Parameters.Add("tasksxml", xmlArray);

			return command;
		}
	}
}
