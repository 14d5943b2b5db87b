/*
 * Tests for the task framework and its SQL-backed task table, built on small fakes defined at the
 * top. MemoryTaskTable keeps tasks in a dictionary with a first-in first-out ready queue and
 * records completions, failures, retries and archive cutoffs. MemoryTaskTableFactory hands one
 * such table to TaskManagerService per handle and lets tests look it up afterwards.
 * CapturingSqlDatabaseContext records every command that a DatabaseTaskTable or output store
 * builds and answers it with a DataTable from the test's Reply delegate, so SQL text and
 * parameters can be checked without a server. Wait.Until polls for results from dispatcher
 * threads, and each TaskManagerService built here is disposed in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;
using System.Threading;
using IxlaNo.Configuration;
using IxlaNo.Data;
using IxlaNo.Tasks;
using IxlaNo.Tasks.Configuration;
using IxlaNo.Tasks.Proxies;
using IxlaNo.Tasks.Server;
using IxlaNo.Tasks.Utilities;
using IxlaNo.Wcf;
using Spicy.Tasks;
using Xunit;
using Task = IxlaNo.Tasks.Task;
using TaskStatus = IxlaNo.Tasks.TaskStatus;

namespace Tests
{
    /// <summary>
    /// Adds only the DemultiplexingTaskTable attribute to Task; the service and demultiplexing
    /// tests register it next to RecordLinkingTask.
    /// </summary>
    [DemultiplexingTaskTable]
    public class FanOutTask : Task
    {
    }

    /// <summary>An in-memory task table, handed to TaskManagerService through its factory.</summary>
    public class MemoryTaskTable : ITaskTable
    {
        /// <summary>
        /// Taken around the reads and writes of the dictionary, the ready queue and the ID counter
        /// in inserts, retries, fetches and lookups.
        /// </summary>
        readonly object _lock = new object();
        readonly Dictionary<int, Task> _tasks = new Dictionary<int, Task>();
        /// <summary>
        /// IDs waiting to be fetched, oldest first; a fetched ID leaves the queue, but its task
        /// stays in the dictionary.
        /// </summary>
        readonly Queue<int> _ready = new Queue<int>();
        /// <summary>
        /// Last ID handed out; it is pre-incremented, so the first task gets 1.
        /// </summary>
        int _nextID;

        public MemoryTaskTable(TaskTableHandle handle) { TaskTableHandle = handle; }

        public List<int> Completed = new List<int>();
        public List<int> Failed = new List<int>();
        public List<int> Retried = new List<int>();
        public List<string> FailureMessages = new List<string>();
        public List<DateTime> ArchiveCutoffs = new List<DateTime>();
        /// <summary>
        /// Refreshes counts the RefreshStatistics calls; LastMaxTasks keeps the maxTasks of the
        /// latest fetch.
        /// </summary>
        public int Refreshes, LastMaxTasks;
        /// <summary>
        /// A test sets this to make GetNextTasks throw; it is volatile so dispatcher threads see
        /// the change without taking the lock.
        /// </summary>
        public volatile bool FailFetch;

        public Task[] All { get { lock (_lock) return _tasks.Values.ToArray(); } }

        public int InstanceID { get { return 1; } }
        public TaskTableHandle TaskTableHandle { get; private set; }
        public void InsertManyTasks(Task[] tasks) { foreach (var task in tasks) InsertTask(task); }
        public void InsertTask(Task task)
        {
            lock (_lock)
            {
                // Stores a clone rather than the caller's object and numbers the clone with the
                // next ID.
                var copy = (Task)task.Clone();
                copy.ID = ++_nextID;
                _tasks.Add(copy.ID.Value, copy);
                _ready.Enqueue(copy.ID.Value);
            }
        }
        /// <summary>
        /// Puts the ID back at the end of the queue so the same task is fetched again, and logs the
        /// retry for assertions.
        /// </summary>
        public void RetryTask(int taskID) { lock (_lock) { Retried.Add(taskID); _ready.Enqueue(taskID); } }
        public void RetryFailedTasks(TaskFilter[] taskFilters) { }
        public void RequeueCompletedTasks(TaskFilter[] taskFilters) { }
        public Task[] GetNextTasks(int maxTasks, int maximumTaskPriority)
        {
            // Checked before the lock, so a failing fetch leaves LastMaxTasks unchanged.
            if (FailFetch)
                throw new InvalidOperationException("fetch failed");
            lock (_lock)
            {
                LastMaxTasks = maxTasks;
                var result = new List<Task>();
                // Dequeues up to maxTasks IDs and returns the stored instances; with maxTasks 6
                // and five ready tasks, all five come back and the queue is left empty.
                while (_ready.Count > 0 && result.Count < maxTasks)
                    result.Add(_tasks[_ready.Dequeue()]);
                return result.ToArray();
            }
        }
        /// <summary>
        /// Completion and failure only log the ID (and the message); the stored task's status is
        /// not changed.
        /// </summary>
        public void MarkTaskComplete(int taskID, string logMessage) { lock (_lock) Completed.Add(taskID); }
        public void MarkTaskFailed(int taskID, string logMessage) { lock (_lock) { Failed.Add(taskID); FailureMessages.Add(logMessage); } }
        public void MarkInProgressTasksReady() { }
        public void RemoveAllFailedTasks() { }
        public void RemoveFailedTasks(string logMessage) { }
        public void RemoveTasks(TaskFilter[] taskFilters) { }
        public void RemoveInstance() { }
        public Task PeekByID(int taskID) { lock (_lock) return _tasks[taskID]; }
        public void InsertRelatedTaskIdentifiers(int taskID, string patientRecordAuthorityCode, string patientIdentifier, string encounterIdentifier) { }
        public void Pause() { IsPaused = true; }
        public void Pause(Guid userID) { IsPaused = true; }
        public void Unpause() { IsPaused = false; }
        public void Unpause(Guid userID) { IsPaused = false; }
        public void Pulse() { }
        public bool IsPaused { get; private set; }
        public bool SupportsFindByIdentifiers { get; set; }
        public void UpdateInstanceComments(string comments) { InstanceComments = comments; }
        public string InstanceComments { get; private set; }
        public Guid? LastPausedUnpausedByUserID { get { return null; } }
        public DateTimeOffset? LastPausedUnpausedDate { get { return null; } }
        public void Cleanup() { }
        /// <summary>
        /// Keeps each cutoff so a test can compare it with the configured life span.
        /// </summary>
        public void RemoveArchivedTasks(DateTime oldestAllowedDate) { ArchiveCutoffs.Add(oldestAllowedDate); }
        public void RefreshStatistics() { Interlocked.Increment(ref Refreshes); }
        /// <summary>
        /// ReadyCount is the number of IDs still queued; the other counts keep their defaults.
        /// </summary>
        public TaskTableStatistics Statistics { get { return new TaskTableStatistics { ReadyCount = _ready.Count }; } }
        public TaskTableStatisticsDelta[] GenerateProcessingStatistics() { return new TaskTableStatisticsDelta[0]; }
        public TaskTableRollUp GetRollUp() { return new TaskTableRollUp(); }
        public TaskTableRollUp GetRollUp(DateTime? insertedAfter, DateTime? insertedBefore) { return new TaskTableRollUp(); }
        public TaskTableRollUp GetArchiveRollUp() { return new TaskTableRollUp(); }
        public TaskTableRollUp GetArchiveRollUp(DateTime? insertedAfter, DateTime? insertedBefore) { return new TaskTableRollUp(); }
        /// <summary>
        /// All three paged query overloads ignore the filters and paging and return every stored
        /// task.
        /// </summary>
        public Task[] PagedQueryTasks(TaskFilter[] filters, int startRowIndex, int maximumRows) { return All; }
        public Task[] PagedQueryTasks(TaskFilter[] filters, int startRowIndex, int maximumRows, bool orderReverseChronological) { return All; }
        public Task[] PagedQueryTasks(TaskFilter[] filters, int startRowIndex, int maximumRows, bool orderReverseChronological, bool includeArchivedTasks, TaskFilter[] archiveRelatedFilters) { return All; }
    }

    public class MemoryTaskTableFactory : ITaskTableFactory
    {
        /// <summary>
        /// One table per handle, added by CreateTaskTable and read by tests through the indexer.
        /// </summary>
        public readonly Dictionary<TaskTableHandle, MemoryTaskTable> Tables = new Dictionary<TaskTableHandle, MemoryTaskTable>();

        public ITaskTable CreateTaskTable(TaskTableHandle taskTableHandle, Type taskType)
        {
            lock (Tables)
            {
                var table = new MemoryTaskTable(taskTableHandle);
                // Dictionary.Add throws ArgumentException if the same handle is asked for twice.
                Tables.Add(taskTableHandle, table);
                return table;
            }
        }

        public IEnumerable<ITaskTable> GetPersistedTaskTables(Type taskType) { return new ITaskTable[0]; }

        public MemoryTaskTable this[Type taskType, string instanceName]
        {
            // Builds the handle from type and instance name, so factory[typeof(RecordLinkingTask),
            // "east"] finds the table for RecordLinkingTask.east; a table not yet created throws
            // KeyNotFoundException.
            get { lock (Tables) return Tables[new TaskTableHandle(taskType, instanceName)]; }
        }
    }

    /// <summary>
    /// Adapts a lambda to ITaskProcessor so tests can record or fail tasks inline.
    /// </summary>
    public class DelegateProcessor<TTask> : ITaskProcessor<TTask>
    {
        readonly Action<TTask> _process;
        public DelegateProcessor(Action<TTask> process) { _process = process; }
        public void ProcessTask(TTask task) { _process(task); }
    }

    /// <summary>A SqlDatabaseContext that records each command and answers it from a table the test gives.</summary>
    public class CapturingSqlDatabaseContext : SqlDatabaseContext
    {
        public readonly List<CommandWrapper> Commands = new List<CommandWrapper>();
        /// <summary>
        /// Chooses the DataTable returned for each command; by default every command gets an empty
        /// table.
        /// </summary>
        public Func<CommandWrapper, DataTable> Reply = command => new DataTable();

        /// <summary>
        /// An empty connection string builder is enough because connections come from
        /// CreateConnection below.
        /// </summary>
        public CapturingSqlDatabaseContext() : base(new SqlConnectionStringBuilder()) { }

        public override DbConnection CreateConnection() { return new StubConnection(); }

        public override DbCommand CreateCommand(CommandWrapper command)
        {
            // Records the CommandWrapper before building the stub, so each command is captured
            // even when its reply is empty.
            Commands.Add(command);
            return new StubCommand(Reply(command));
        }

        public CommandWrapper Last(string text)
        {
            // Returns the most recent recorded command whose text contains the fragment;
            // Enumerable.Last throws InvalidOperationException when none matches.
            return Commands.Last(c => c.CommandText.Contains(text));
        }

        class StubConnection : DbConnection
        {
            public override string ConnectionString { get; set; }
            public override string Database { get { return ""; } }
            public override string DataSource { get { return ""; } }
            public override string ServerVersion { get { return ""; } }
            /// <summary>
            /// Always reports Open, while Open and Close do nothing; database transactions and new
            /// commands are not supported.
            /// </summary>
            public override ConnectionState State { get { return ConnectionState.Open; } }
            public override void ChangeDatabase(string databaseName) { }
            public override void Close() { }
            public override void Open() { }
            protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { throw new NotSupportedException(); }
            protected override DbCommand CreateDbCommand() { throw new NotSupportedException(); }
        }

        class StubCommand : DbCommand
        {
            readonly DataTable _reply;
            public StubCommand(DataTable reply) { _reply = reply; }
            public override string CommandText { get; set; }
            public override int CommandTimeout { get; set; }
            public override CommandType CommandType { get; set; }
            public override UpdateRowSource UpdatedRowSource { get; set; }
            protected override DbConnection DbConnection { get; set; }
            /// <summary>
            /// There is no parameter collection; tests read parameters from the recorded
            /// CommandWrapper instead.
            /// </summary>
            protected override DbParameterCollection DbParameterCollection { get { return null; } }
            protected override DbTransaction DbTransaction { get; set; }
            public override bool DesignTimeVisible { get; set; }
            public override void Cancel() { }
            protected override DbParameter CreateDbParameter() { throw new NotSupportedException(); }
            /// <summary>
            /// Readers stream the reply's rows, ExecuteNonQuery reports the reply's row count as
            /// rows affected, and scalar queries throw.
            /// </summary>
            protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) { return _reply.CreateDataReader(); }
            public override int ExecuteNonQuery() { return _reply.Rows.Count; }
            public override object ExecuteScalar() { throw new NotSupportedException(); }
            public override void Prepare() { }
        }
    }

    static class Wait
    {
        /// <summary>
        /// Checks the condition first, so a condition that already holds returns without sleeping.
        /// Otherwise it rechecks every 20 ms and throws TimeoutException once the deadline, 15
        /// seconds by default, has passed.
        /// </summary>
        public static void Until(Func<bool> condition, int seconds = 15)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                    throw new TimeoutException("condition not met");
                Thread.Sleep(20);
            }
        }
    }

    public class TaskManagerServiceTests
    {
        /// <summary>
        /// Registers RecordLinkingTask and FanOutTask with no dispatcher configurations and an
        /// in-memory output store; the configuration provider may be null.
        /// </summary>
        static TaskManagerService Create(MemoryTaskTableFactory factory, IConfigurationProvider<TaskManagerServiceConfiguration> provider = null)
        {
            return new TaskManagerService(new[] { typeof(RecordLinkingTask), typeof(FanOutTask) }, provider, new List<TaskDispatcherConfiguration>(), factory, new InMemoryDemultiplexingOutputStore());
        }

        [Fact]
        public void ServesTaskTablesProducedByTheFactory()
        {
            var factory = new MemoryTaskTableFactory();
            var service = Create(factory);
            try
            {
                var recordID = Guid.NewGuid();
                service.InsertTask(new RecordLinkingTask { RecordID = recordID, InstanceName = "east" });
                // The friendly name joins the task name and the instance with a dot, matching the
                // table that the insert made through the factory.
                var handle = TaskTableHandle.Parse("RecordLinkingTask.east");

                var next = service.GetNextTasks(handle, 10);
                service.MarkTaskComplete(handle, next[0].ID.Value, "done");
                service.Pause(handle);

                Assert.Equal(recordID, ((RecordLinkingTask)next[0]).RecordID);
                // The completion reached the very table the factory built for that handle.
                Assert.Equal(new[] { next[0].ID.Value }, factory[typeof(RecordLinkingTask), "east"].Completed);
                var info = service.GetTaskTableInfos().Single(i => i.FriendlyName == "RecordLinkingTask.east");
                Assert.True(info.IsPaused);
                Assert.Equal("east", info.InstanceName);
                // DeleteRecordTask is not among the registered types, and inserting it is expected
                // to throw InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => service.InsertTask(new DeleteRecordTask()));
                Assert.Throws<ArgumentException>(() => service.PagedQueryTasks(handle, new TaskFilter[0], 0, 10));
            }
            finally
            {
                service.Dispose();
            }
        }

        class FixedConfiguration : IConfigurationProvider<TaskManagerServiceConfiguration>
        {
            /// <summary>
            /// Read returns this same object every time, and Write discards what it is given.
            /// </summary>
            public TaskManagerServiceConfiguration Configuration;
            public TaskManagerServiceConfiguration Read() { return Configuration; }
            public void Write(TaskManagerServiceConfiguration config) { }
        }

        /// <summary>
        /// With no configuration, or one for another task only, the cutoff is expected three days
        /// back. A TaskTableConfiguration naming RecordLinkingTask with a one-day
        /// ArchivedTaskLifeSpan moves it to one day back.
        /// </summary>
        [Theory]
        [InlineData(null, 3)]
        [InlineData("OtherTask", 3)]
        [InlineData("RecordLinkingTask", 1)]
        public void PurgesArchivedTasksOlderThanTheConfiguredLifeSpan(string configuredTask, int expectedDays)
        {
            var factory = new MemoryTaskTableFactory();
            FixedConfiguration provider = null;
            if (configuredTask != null)
            {
                var table = new TaskTableConfiguration { TaskName = configuredTask };
                table.ArchivedTaskLifeSpan.Days = 1;
                provider = new FixedConfiguration { Configuration = new TaskManagerServiceConfiguration { TaskTables = { table } } };
            }
            var service = Create(factory, provider);
            try
            {
                // Inserting creates the table the refresh then visits; no instance name is set,
                // and the table is later read under the empty name.
                service.InsertTask(new RecordLinkingTask());
                // The five-minute refresh timer's handler.
                typeof(TaskManagerService).GetMethod("RefreshAllTaskTables", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);

                var cutoff = factory[typeof(RecordLinkingTask), ""].ArchiveCutoffs.Single();
                // The elapsed time minus the life span must lie between zero and one minute. For
                // one day, a cutoff of UtcNow minus 24 hours taken a few milliseconds earlier
                // passes.
                Assert.InRange((DateTime.UtcNow - cutoff) - TimeSpan.FromDays(expectedDays), TimeSpan.Zero, TimeSpan.FromMinutes(1));
            }
            finally
            {
                service.Dispose();
            }
        }
    }

    public class TaskDispatcherTests
    {
        /// <summary>
        /// Fills the settings shared by these tests: RecordLinkingTask on the empty instance, with
        /// 10 ms delays after an empty poll and after a failed dispatch.
        /// </summary>
        static TaskConfiguration Configuration(TaskDispatcherConfiguration dispatcher)
        {
            dispatcher.TaskName = "RecordLinkingTask";
            dispatcher.InstanceName = "";
            dispatcher.EmptyPollDelayMilliseconds = 10;
            dispatcher.FailedDispatchDelayMilliseconds = 10;
            return new TaskConfiguration { TaskDispatchers = new TaskDispatcherConfigurationCollection { dispatcher } };
        }

        [Fact]
        public void ProcessesTasksOnSeveralThreadsInBatches()
        {
            var factory = new MemoryTaskTableFactory();
            var service = new TaskManagerService(new[] { typeof(RecordLinkingTask) }, null, new List<TaskDispatcherConfiguration>(), factory, new InMemoryDemultiplexingOutputStore());
            var processed = new List<Guid>();
            var config = Configuration(new TaskDispatcherConfiguration { ThreadCount = 2, BatchSize = 3 });
            try
            {
                for (int i = 0; i < 5; i++)
                    service.InsertTask(new RecordLinkingTask { RecordID = Guid.NewGuid() });

                // Uses the processor-factory overload, and the dispatcher is expected to build one
                // processor per thread, two here.
                using (var dispatcher = new ConfigTaskDispatcherFactory(config).Create("", new TaskTableProvider(service),
                    () => new DelegateProcessor<RecordLinkingTask>(task => { lock (processed) processed.Add(task.RecordID); })))
                {
                    var table = factory[typeof(RecordLinkingTask), ""];
                    // Completion happens on dispatcher threads, so the test polls rather than
                    // asserting at once.
                    Wait.Until(() => table.Completed.Count == 5);

                    Assert.Equal(2, dispatcher.TaskProcessors.Count);
                    // Each fetch is expected to ask for ThreadCount times BatchSize tasks: 2 times
                    // 3 = 6.
                    Assert.Equal(6, table.LastMaxTasks);
                    // Both sides are sorted because two threads process the tasks in no fixed
                    // order.
                    Assert.Equal(table.All.Select(t => ((RecordLinkingTask)t).RecordID).OrderBy(g => g), processed.OrderBy(g => g));
                }
            }
            finally
            {
                service.Dispose();
            }
        }

        /// <summary>
        /// Each row gives the retry count, whether CommunicationException is thrown, how many first
        /// attempts fail, the expected RetryTask calls and whether the task completes. With no
        /// count, an ordinary failure is final. With "2" and ten failures, the task is retried
        /// twice and then fails. With "Infinite", the fifth attempt completes after four retries. A
        /// communication error is retried even with no count set, and the task completes on the
        /// third attempt.
        /// </summary>
        [Theory]
        [InlineData(null, false, 1, 0, false)]
        [InlineData("2", false, 10, 2, false)]
        [InlineData("Infinite", false, 4, 4, true)]
        [InlineData(null, true, 2, 2, true)]
        public void RetriesFailedTasksUpToTheAutomatedRetryCount(string retryCount, bool communicationError, int failures, int expectedRetries, bool completes)
        {
            var factory = new MemoryTaskTableFactory();
            var service = new TaskManagerService(new[] { typeof(RecordLinkingTask) }, null, new List<TaskDispatcherConfiguration>(), factory, new InMemoryDemultiplexingOutputStore());
            var attempts = 0;
            var config = Configuration(new TaskDispatcherConfiguration { AutomatedRetryCount = retryCount });
            try
            {
                service.InsertTask(new RecordLinkingTask());
                var table = factory[typeof(RecordLinkingTask), ""];
                using (new ConfigTaskDispatcherFactory(config).Create("", new TaskTableProvider(service), new DelegateProcessor<RecordLinkingTask>(task =>
                {
                    // The first failures attempts throw and every later attempt succeeds; a
                    // retried task comes back through the same processor.
                    if (++attempts <= failures)
                        throw communicationError ? (Exception)new CommunicationException("link down") : new InvalidOperationException("bad record");
                })))
                {
                    // Every attempt ends in one completion or one failure, so the total is retries
                    // plus one, e.g. 2 + 1 = 3 for the "2" row.
                    Wait.Until(() => table.Completed.Count + table.Failed.Count == expectedRetries + 1);
                    // The pause before disposal leaves time for any attempt beyond the expected
                    // count to show up in Retried or Completed.
                    Thread.Sleep(100);
                }

                Assert.Equal(expectedRetries, table.Retried.Count);
                Assert.Equal(completes ? 1 : 0, table.Completed.Count);
                // The first failure's log message is expected to carry the exception's message.
                Assert.Contains(communicationError ? "link down" : "bad record", table.FailureMessages[0]);
            }
            finally
            {
                service.Dispose();
            }
        }

        [Theory]
        [InlineData("RecordLinkingTask", 0, 10, "Poll delay must be at least 1 ms")]
        [InlineData("RecordLinkingTask", 10, 0, "Failed dispatch delay must be at least 1 ms")]
        [InlineData("DeleteRecordTask", 10, 10, "Name in taskDispatcherConfig must be the same as parameterized type")]
        public void RejectsInvalidDispatcherSettings(string taskName, int pollDelay, int failedDelay, string message)
        {
            var config = new TaskDispatcherConfiguration { TaskName = taskName, EmptyPollDelayMilliseconds = pollDelay, FailedDispatchDelayMilliseconds = failedDelay };
            // Each row breaks one setting, and the constructor is expected to throw
            // InvalidOperationException with the exact message shown; the provider wraps a null
            // service.
            var error = Assert.Throws<InvalidOperationException>(() => new TaskDispatcher<RecordLinkingTask>(config, new TaskTableProvider(null), new DelegateProcessor<RecordLinkingTask>(t => { })));
            Assert.Equal(message, error.Message);
        }
    }

    public class TaskManagerWcfTests
    {
        [Fact]
        public void DispatcherProcessesTasksOfTheTaskManagerOverNetTcp()
        {
            const string uri = "net.tcp://127.0.0.1:18701/TaskManager";
            var factory = new MemoryTaskTableFactory();
            var service = new TaskManagerService(new[] { typeof(RecordLinkingTask) }, null, new List<TaskDispatcherConfiguration>(), factory, new InMemoryDemultiplexingOutputStore());
            var config = new TaskConfiguration { TaskDispatchers = new TaskDispatcherConfigurationCollection
            {
                new TaskDispatcherConfiguration { TaskName = "RecordLinkingTask", InstanceName = "east", EmptyPollDelayMilliseconds = 10, FailedDispatchDelayMilliseconds = 10 }
            } };
            var recordID = Guid.NewGuid();
            var processed = new List<Guid>();
            try
            {
                // Host, client and dispatcher are created and disposed inside OwnThread.Run, so
                // processed is read only after all three are disposed.
                OwnThread.Run(() =>
                {
                    // The service object is hosted as ITaskManager on an insecure net.tcp binding.
                    using (new ServiceHostWrapper(typeof(ITaskManager), service, new InsecureServiceHostBuilder(uri)))
                    using (var client = new TaskManagerClientProvider(uri))
                    {
                        client.GetClient().InsertTask(new RecordLinkingTask { RecordID = recordID, InstanceName = "east" });
                        // The dispatcher reaches its table through the WCF client rather than the
                        // service object, so fetching and completion travel over net.tcp.
                        using (new ConfigTaskDispatcherFactory(config).Create("east", new TaskManagerTaskTableProvider(client.GetClient()),
                            new DelegateProcessor<RecordLinkingTask>(task => { lock (processed) processed.Add(task.RecordID); })))
                        {
                            var table = factory[typeof(RecordLinkingTask), "east"];
                            Wait.Until(() => table.Completed.Count == 1);
                        }
                    }
                });

                Assert.Equal(new[] { recordID }, processed);
            }
            finally
            {
                service.Dispose();
            }
        }
    }

    public class DatabaseTaskTableTests
    {
        /// <summary>
        /// The first array names the columns and each later array is a row. Column types come from
        /// the first data row, with DBNull giving object, so at least one row is needed. For
        /// example, Rows(new object[] { "taskstatus", "count" }, new object[] { 3, 4 }) gives two
        /// int columns and one row.
        /// </summary>
        static DataTable Rows(params object[][] columnsThenRows)
        {
            var table = new DataTable();
            for (int i = 0; i < columnsThenRows[0].Length; i++)
                table.Columns.Add((string)columnsThenRows[0][i], columnsThenRows[1][i] is DBNull ? typeof(object) : columnsThenRows[1][i].GetType());
            foreach (var row in columnsThenRows.Skip(1))
                table.Rows.Add(row);
            return table;
        }

        static DatabaseTaskTable Create(CapturingSqlDatabaseContext db, long? completedTime = null, int? completedCount = null)
        {
            // A RecordLinkingTask table for instance east with instance ID 7; completedTime and
            // completedCount are passed through for the processing-time test.
            return new DatabaseTaskTable(db, "east", 7, false, typeof(RecordLinkingTask), null, null, null, completedTime, completedCount, null, null, null);
        }

        [Fact]
        public void PagedQueryReadsOnePageOfTasksAndArchivedTasks()
        {
            var db = new CapturingSqlDatabaseContext();
            var table = Create(db);
            var recordID = Guid.NewGuid();
            // Only the paging query gets a row, in which status 3 maps to Failed and instance_id 7
            // matches the table's instance.
            db.Reply = c => c.CommandText.Contains("rownumber") ? Rows(
                new object[] { "id", "taskstatus", "logmessage", "priority", "retries", "inserteddate", "modifieddate", "processbegindate", "processenddate", "instance_id", "record_id" },
                new object[] { 12, 3, "disk full", 5, 1, new DateTime(2024, 1, 2, 3, 4, 5), new DateTime(2024, 1, 2, 3, 4, 6), DBNull.Value, DBNull.Value, 7, recordID }) : new DataTable();

            // Start row 11 with 10 rows gives rownumbers 11 through 20, since 11 + 10 - 1 = 20;
            // true asks for reverse chronological order, and the archive table is expected to be
            // unioned in.
            var tasks = table.PagedQueryTasks(new TaskFilter[] { new TaskStatusFilter(TaskStatus.Failed), new LogMessageFilter("disk*", MatchType.Like) }, 11, 10, true);

            var task = (RecordLinkingTask)tasks.Single();
            Assert.Equal(12, task.ID);
            Assert.Equal(TaskStatus.Failed, task.TaskStatus);
            Assert.Equal(recordID, task.RecordID);
            Assert.Equal("east", task.InstanceName);
            // The row's dates are built with unspecified kind, so the table is expected to mark
            // them as UTC when it reads them.
            Assert.Equal(DateTimeKind.Utc, task.InsertedDate.Value.Kind);
            var sql = db.Last("rownumber").CommandText;
            Assert.Contains("order by id DESC", sql);
            Assert.Contains("recordlinkingtasks_archive", sql);
            Assert.Contains("UNION ALL", sql);
            Assert.EndsWith("where rownumber between 11 and 20", sql);
            Assert.Contains("LIKE", sql);
        }

        [Fact]
        public void ArchiveRelatedIdentifierFiltersJoinTheIdentifiersTable()
        {
            var db = new CapturingSqlDatabaseContext();
            var table = Create(db);

            // Archived tasks are included with identifier filters; the expected SQL has no UNION
            // ALL, a single join onto the identifiers table and rows 1 through 5.
            table.PagedQueryTasks(new TaskFilter[0], 1, 5, false, true, new TaskFilter[] { new PatientIdentifierFilter("P-1"), new EncounterIdentifierFilter("E-1") });

            var command = db.Last("rownumber");
            Assert.DoesNotContain("UNION ALL", command.CommandText);
            Assert.Contains("recordlinkingtasks_identifiers", command.CommandText);
            Assert.EndsWith("where rownumber between 1 and 5", command.CommandText);
            // Splitting on JOIN gives one more piece than there are joins, so two pieces mean one
            // JOIN serves both identifier filters.
            Assert.Equal(1, command.CommandText.Split(new[] { "JOIN" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void RemoveFailedTasksArchivesOnlyFailedTasksWithTheMessage()
        {
            var db = new CapturingSqlDatabaseContext();
            var table = Create(db);
            // Every command answers with a failed count change of 2.
            db.Reply = c => Rows(new object[] { "failedcountchange", "inprogresscountchange", "readycountchange" }, new object[] { 2, 0, 0 });

            table.RemoveFailedTasks("timeout");

            var command = db.Last("DELETE FROM recordlinkingtasks");
            Assert.Contains("WHERE instance_id = @instance_id and taskstatus = @taskstatus and logmessage = @logmessage", command.CommandText);
            Assert.Equal("timeout", command.Parameters["logmessage"].Value);
            Assert.Contains("INTO recordlinkingtasks_archive", command.CommandText);
            Assert.Contains("GETUTCDATE()", command.CommandText);
            // Counts start from the empty reply given at construction, so the reported change of 2
            // leaves FailedCount at -2.
            Assert.Equal(-2, table.Statistics.FailedCount);
        }

        [Fact]
        public void RetryFailedTasksUpdatesOnlyFilteredFailedTasks()
        {
            var db = new CapturingSqlDatabaseContext();
            var table = Create(db);
            // Only the command mentioning @statuses returns a row: 4 tasks with status 3.
            db.Reply = c => c.CommandText.Contains("@statuses") ? Rows(new object[] { "taskstatus", "count" }, new object[] { 3, 4 }) : new DataTable();
            var after = new DateTime(2024, 5, 1);

            // The Completed status filter adds no condition of its own; the expected where clause
            // tests taskstatus once, beside the date and message filters.
            table.RetryFailedTasks(new TaskFilter[] { new TaskInsertedDateFilter(after, null), new LogMessageFilter("timeout"), new TaskStatusFilter(TaskStatus.Completed) });

            var command = db.Last("@statuses");
            Assert.Contains("where instance_id = @instance_id and taskstatus = @taskstatus and inserteddate > @insertedafter and logmessage = @logmessage", command.CommandText);
            Assert.Equal(after, command.Parameters["insertedafter"].Value);
            // The 4 tasks move from failed to ready: ReadyCount 0 + 4 = 4 and FailedCount 0 - 4 =
            // -4.
            Assert.Equal(4, table.Statistics.ReadyCount);
            Assert.Equal(-4, table.Statistics.FailedCount);
        }

        [Fact]
        public void StatisticsCountInProgressAndReadyTasksInBothCounts()
        {
            var db = new CapturingSqlDatabaseContext();
            // Statistics are read when the table is built, so Reply is set before Create.
            db.Reply = c => c.CommandText == "tasks_recordlinkingtask_getstatistics" ? Rows(new object[] { "taskstatus", "count" },
                new object[] { 0, 3 }, new object[] { 1, 2 }, new object[] { 4, 1 }, new object[] { 3, 6 }) : new DataTable();

            var table = Create(db);

            // Status 4 counts toward both: ready 3 + 1 = 4 and in progress 2 + 1 = 3, while failed
            // takes the 6 of status 3.
            Assert.Equal(4, table.Statistics.ReadyCount);
            Assert.Equal(3, table.Statistics.InProgressCount);
            Assert.Equal(6, table.Statistics.FailedCount);
        }

        [Fact]
        public void CompletedTaskTimeBeyondTheIntRangeIsKept()
        {
            var db = new CapturingSqlDatabaseContext();
            // 40 days of processing time over 1000 tasks.
            var total = 40L * 24 * 60 * 60 * 1000;

            // The total of 3,456,000,000 ms exceeds int.MaxValue (2,147,483,647), so it must stay
            // a long, while the average of 3,456,000 ms per task fits an int.
            var table = Create(db, total, 1000);
            table.RefreshStatistics();

            Assert.Equal((int)(total / 1000), table.Statistics.AverageProcessingTimeInMilliseconds);
            // The refresh writes the total back unchanged as the completedtime parameter.
            Assert.Equal(total, db.Last("completedtaskstime").Parameters["completedtime"].Value);
        }

        [Fact]
        public void ManyTasksWithoutANaturalKeyAreSerializedAsTheirOwnType()
        {
            var db = new CapturingSqlDatabaseContext();
            var table = new DatabaseTaskTable(db, "east", 7, false, typeof(SendLinkingGuidanceTask), null, null, null, null, null, null, null, null);
            db.Reply = c => Rows(new object[] { "readycountchange", "inprogresscountchange", "failedcountchange" }, new object[] { 2, 0, 0 });

            // Both tasks go into one insertmany command, whose tasksxml parameter is expected to
            // hold each task's GuidanceXml as an element.
            table.InsertManyTasks(new Task[] { new SendLinkingGuidanceTask { GuidanceXml = "one" }, new SendLinkingGuidanceTask { GuidanceXml = "two" } });

            Assert.Contains("<GuidanceXml>two</GuidanceXml>", (string)db.Last("insertmany").Parameters["tasksxml"].Value);
        }

        [Fact]
        public void TheSchemasCleanupPutsTheInstancesClaimedTasksBackToReady()
        {
            // Reads the host project's schema file, four directories above the test output folder.
            var schema = System.IO.File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "/../../../../host/Schema.sql");
            // Captures the cleanup procedure's body from after AS up to the first apostrophe, so
            // the statement itself must contain none.
            var cleanup = System.Text.RegularExpressions.Regex.Match(schema, @"tasks_\$t_cleanup @instance_id int AS\s+([^']*)").Groups[1].Value;

            // Only this instance's rows with status 1 go back to 0, and each gets a fresh modified
            // date.
            Assert.Equal("UPDATE $ts SET taskstatus = 0, modifieddate = GETUTCDATE() WHERE instance_id = @instance_id AND taskstatus = 1", cleanup);
        }

        [Fact]
        public void RequeuedCompletedTasksAreDistinctByNaturalKey()
        {
            var recordID = Guid.NewGuid();
            Func<int, RecordLinkingTask> task = id => new RecordLinkingTask { ID = id, RecordID = recordID };

            // Tasks 1 and 2 share a RecordID, so the comparer treats them as equal and Distinct
            // keeps the first; task 3 has its own key.
            var distinct = new[] { task(1), task(2), new RecordLinkingTask { ID = 3, RecordID = Guid.NewGuid() } }
                .Distinct(new NatrualKeyedTaskEqualityComparer(typeof(RecordLinkingTask))).ToArray();

            Assert.Equal(new int?[] { 1, 3 }, distinct.Select(t => t.ID));

            var db = new CapturingSqlDatabaseContext();
            var table = Create(db);
            var transactions = new List<string>();
            // Logs the ambient transaction's local identifier, or null when there is none, for
            // every command.
            db.Reply = c =>
            {
                transactions.Add(System.Transactions.Transaction.Current?.TransactionInformation.LocalIdentifier);
                return c.CommandText.Contains("insertmany") ? Rows(new object[] { "readycountchange", "inprogresscountchange", "failedcountchange" }, new object[] { 0, 0, 0 }) : new DataTable();
            };
            table.RequeueCompletedTasks(new TaskFilter[0]);
            // Requeueing is expected to run exactly two commands, both inside the same ambient
            // transaction.
            Assert.Equal(2, transactions.Count);
            Assert.NotNull(transactions[0]);
            Assert.Equal(transactions[0], transactions[1]);
        }
    }

    public class TaskFilterTests
    {
        /// <summary>
        /// A name without a dot has the empty instance, while one dot splits the task name from the
        /// instance; GetFriendlyName turns the handle back into the same text.
        /// </summary>
        [Theory]
        [InlineData("RecordLinkingTask", "RecordLinkingTask", "")]
        [InlineData("RecordLinkingTask.east", "RecordLinkingTask", "east")]
        public void ParsesFriendlyNames(string friendlyName, string taskName, string instanceName)
        {
            var handle = TaskTableHandle.Parse(friendlyName);

            Assert.Equal(new TaskTableHandle { TaskName = taskName, InstanceName = instanceName }, handle);
            Assert.Equal(friendlyName, handle.GetFriendlyName());
        }

        [Fact]
        public void RejectsFriendlyNamesWithTwoDots()
        {
            Assert.Throws<InvalidOperationException>(() => TaskTableHandle.Parse("A.b.c"));
        }

        [Theory]
        [InlineData(MatchType.Exact, "=")]
        [InlineData(MatchType.Like, "LIKE")]
        public void FiltersAddTheirConditions(MatchType matchType, string op)
        {
            var builder = new SqlBuilder("recordlinkingtasks");
            builder.AddReturnColumn("recordlinkingtasks", "id");
            new DataFilter("abc*", matchType).ProcessFilter(builder);
            // Both bounds are given, so two date conditions are expected, one after the start and
            // one before the end.
            new TaskInsertedDateFilter(new DateTime(2024, 1, 1), new DateTime(2024, 2, 1)).ProcessFilter(builder);
            // The identifier filter is given the join table that holds the column it tests.
            var identifier = new PatientRecordAuthorityCodeFilter("MRN", matchType) { JoinTableName = "recordlinkingtasks_identifiers" };
            identifier.ProcessFilter(builder);

            var command = builder.GetQuery();

            // The optional \] allows the column to be bracket-quoted or bare before the operator.
            Assert.Matches("data\\]? " + op, command.CommandText);
            Assert.Matches("patientrecordauthoritycode\\]? " + op, command.CommandText);
            Assert.Matches("inserteddate\\]? >", command.CommandText);
            Assert.Matches("inserteddate\\]? <", command.CommandText);
        }
    }

    public class TaskMappingTests
    {
        [Fact]
        public void MapsSpicyTaskTypesToSqlFragments()
        {
            // The table name is the lower-cased type name plus s, as with recordlinkingtasks.
            var info = new MappedSqlDataProvider(typeof(ReceiveRecordGroupMutationsTask)).GetTableInfo();

            Assert.Equal("receiverecordgroupmutationstasks", info.DatabaseTableName);
            // The stored procedure parameters are just the type's two own properties, each with
            // its SQL type.
            Assert.Equal(new[] { "@recordgroupmutationsxml [varchar](max)", "@currentasof [bigint]" }, MappedDatabaseTableFormatter.GetStoredProcedureParameters(info));
            Assert.Contains("[logmessage] [nvarchar](max) NULL", MappedDatabaseTableFormatter.GetAllTableColumns(info));
            Assert.Contains("[priority] [int] NOT NULL", MappedDatabaseTableFormatter.GetAllTableColumns(info));
            // Index 1 is the CurrentAsOf column, read from the XML by XQuery under the alias t.
            Assert.Equal("t.value( './CurrentAsOf[1]', '[bigint]' ) as [currentasof]", MappedDatabaseTableFormatter.GetXQueryColumns(info, "t")[1]);
            // This type has no natural key, so the condition text is empty.
            Assert.Equal("", MappedDatabaseTableFormatter.GetNaturalKeyConditionsText(info));

            var keyed = new MappedSqlDataProvider(typeof(RecordLinkingTask)).GetTableInfo();
            Assert.True(new MappedSqlDataProvider(typeof(RecordLinkingTask)).HasNaturalKey);
            Assert.Equal("record_id = @record_id", MappedDatabaseTableFormatter.GetNaturalKeyConditionsText(keyed));
            // With aliases, each key column is compared between the two aliased tables.
            Assert.Equal("a.record_id = b.record_id", MappedDatabaseTableFormatter.GetNaturalKeyConditionsText(keyed, "a", "b"));
            Assert.Equal("[record_id] [uniqueidentifier] NOT NULL", MappedDatabaseTableFormatter.GetTableColumnsText(keyed));
        }

        [Fact]
        public void ColumnsConvertBetweenPropertyAndSqlValues()
        {
            var provider = new MappedSqlDataProvider(typeof(RecordLinkingTask));
            var task = new RecordLinkingTask();

            // Raw SQL values go in: 3 becomes TaskStatus.Failed, and DBNull becomes an empty log
            // message.
            provider.GetMappedColumn("taskstatus").SetMappedProperty(task, 3);
            provider.GetMappedColumn("logmessage").SetMappedProperty(task, DBNull.Value);

            Assert.Equal(TaskStatus.Failed, task.TaskStatus);
            Assert.Equal("", task.LogMessage);
            // Reading back gives the int 3, not the enum.
            Assert.Equal(3, provider.GetMappedColumn("taskstatus").GetSqlValue(task));
        }
    }

    public class DemultiplexingTests
    {
        [Fact]
        public void SourceTasksAreCopiedIntoEveryRegisteredOutput()
        {
            var factory = new MemoryTaskTableFactory();
            var store = new DemultiplexingOutputCachingStoreDecorator(new InMemoryDemultiplexingOutputStore());
            var service = new TaskManagerService(new[] { typeof(FanOutTask), typeof(RecordLinkingTask) }, null, new List<TaskDispatcherConfiguration>(), factory, store);
            try
            {
                service.RegisterDemultiplexingOutput(new TaskTableHandle(typeof(FanOutTask), "A"));
                service.RegisterDemultiplexingOutput(new TaskTableHandle(typeof(FanOutTask), "B"));

                // The task goes into the source instance; the service is expected to copy it into
                // each registered output and then mark the source task complete.
                service.InsertTask(new FanOutTask { InstanceName = Task.DemultiplexingSourceInstanceName, LogMessage = "payload" });

                var source = factory[typeof(FanOutTask), "Source"];
                // The source table is found under the name Source, and its completion shows that
                // the copying has run.
                Wait.Until(() => source.Completed.Count == 1);
                Assert.Equal("payload", factory[typeof(FanOutTask), "A"].All.Single().LogMessage);
                Assert.Equal("payload", factory[typeof(FanOutTask), "B"].All.Single().LogMessage);
                // Registering an output whose handle names RecordLinkingTask is expected to throw
                // ArgumentException.
                Assert.Throws<ArgumentException>(() => service.RegisterDemultiplexingOutput(new TaskTableHandle(typeof(FanOutTask), "A") { TaskName = "RecordLinkingTask" }));
            }
            finally
            {
                service.Dispose();
            }
        }

        [Fact]
        public void OutputStoresRegisterEachNameOnceAndCacheTheList()
        {
            var inner = new InMemoryDemultiplexingOutputStore();
            var store = new DemultiplexingOutputCachingStoreDecorator(inner);

            // Registering A twice still lists it once.
            store.RegisterOutput(typeof(FanOutTask), "A");
            store.RegisterOutput(typeof(FanOutTask), "A");
            store.RegisterOutput(typeof(FanOutTask), "B");
            Assert.Equal(new[] { "A", "B" }, store.GetOutputs(typeof(FanOutTask)));

            // C is registered past the decorator, so the cached list still lacks it.
            inner.RegisterOutput(typeof(FanOutTask), "C");
            Assert.Equal(new[] { "A", "B" }, store.GetOutputs(typeof(FanOutTask)));

            // Unregistering through the decorator is expected to reload from the inner store,
            // which now holds B and C.
            store.UnregisterOutput(typeof(FanOutTask), "A");
            Assert.Equal(new[] { "B", "C" }, store.GetOutputs(typeof(FanOutTask)));
            Assert.Empty(store.GetOutputs(typeof(RecordLinkingTask)));
            // The source instance name cannot be an output, and an empty name is rejected on
            // unregister.
            Assert.Throws<InvalidOperationException>(() => store.RegisterOutput(typeof(FanOutTask), Task.DemultiplexingSourceInstanceName));
            Assert.Throws<ArgumentNullException>(() => store.UnregisterOutput(typeof(FanOutTask), ""));
        }

        [Fact]
        public void DatabaseOutputStoreReadsAndSetsTheInstanceMode()
        {
            var db = new CapturingSqlDatabaseContext();
            // Only the getinstances command returns rows.
            db.Reply = c => c.CommandText.EndsWith("getinstances") ? ReplyInstances() : new DataTable();
            var store = new DatabaseDemultiplexingOutputStore(db);

            store.RegisterOutput(typeof(FanOutTask), "A");

            // Registering calls the type's setinstancemode procedure with the output name as the
            // name parameter.
            var set = db.Last("setinstancemode");
            Assert.Equal("tasks_fanouttask_setinstancemode", set.CommandText);
            Assert.Equal("A", set.Parameters["name"].Value);
            // Of the two rows, only A with instancemode 1 counts as an output, while Source with
            // mode 0 does not.
            Assert.Equal(new[] { "A" }, store.GetOutputs(typeof(FanOutTask)));
        }

        static DataTable ReplyInstances()
        {
            var table = new DataTable();
            table.Columns.Add("name");
            table.Columns.Add("instancemode", typeof(int));
            table.Rows.Add("A", 1);
            table.Rows.Add("Source", 0);
            return table;
        }
    }

    public class NotifyingTaskManagerDecoratorTests
    {
        /// <summary>
        /// A RealProxy posing as ITaskManager that logs each called method and returns a default
        /// value.
        /// </summary>
        class RecordingTaskManager : RealProxy
        {
            public readonly List<MethodBase> Calls = new List<MethodBase>();

            public RecordingTaskManager() : base(typeof(ITaskManager)) { }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                Calls.Add(call.MethodBase);
                var returnType = ((MethodInfo)call.MethodBase).ReturnType;
                // Reflection reports void as a value type, so it is excluded before
                // Activator.CreateInstance; void and reference returns get null.
                var value = returnType.IsValueType && returnType != typeof(void) ? Activator.CreateInstance(returnType) : null;
                return new ReturnMessage(value, null, 0, call.LogicalCallContext, call);
            }
        }

        [Fact]
        public void ForwardsEveryCallAndNotifiesInserts()
        {
            var inner = new RecordingTaskManager();
            // The decorator wraps the transparent proxy, so every call it forwards lands in
            // Invoke.
            var decorator = new NotifyingTaskManagerDecorator((ITaskManager)inner.GetTransparentProxy());
            var inserted = 0;
            decorator.TaskInserted += (sender, e) => inserted++;

            // Calls each method declared on ITaskManager once with default arguments; GetMethods
            // on an interface leaves out members of the interfaces it inherits.
            foreach (var method in typeof(ITaskManager).GetMethods())
            {
                var arguments = method.GetParameters().Select(p => p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray();
                method.Invoke(decorator, arguments);

                // The last logged call must be this same method, which shows the call was
                // forwarded.
                Assert.Equal(method, inner.Calls.LastOrDefault());
            }
            // Across one call of each method, TaskInserted is expected to fire twice in all.
            Assert.Equal(2, inserted);
        }
    }
}
