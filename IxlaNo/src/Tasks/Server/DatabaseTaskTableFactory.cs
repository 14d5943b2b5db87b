/*
 * Creates and reloads database-backed task tables for one task type. Each public method derives a
 * stored-procedure name from a DatabaseTaskTableHandle built for the task type and runs it through
 * the shared SqlDatabaseContext. It then wraps the resulting instance id in a DatabaseTaskTable
 * through one private builder. Reloaded tables also carry their stored pause state and statistics,
 * and Cleanup is called on each one before it is handed out.
 */
using IxlaNo.Data;
using System;
using System.Collections.Generic;
using System.Data;

namespace IxlaNo.Tasks.Server
{
    public class DatabaseTaskTableFactory : ITaskTableFactory
    {
        /// <summary>
        /// The same context is used for the stored-procedure calls here and is passed into every
        /// DatabaseTaskTable this factory builds.
        /// </summary>
        private SqlDatabaseContext _db;

        public DatabaseTaskTableFactory(SqlDatabaseContext db)
        {
            _db = db;
        }

        public ITaskTable CreateTaskTable(TaskTableHandle taskTableHandle, Type taskType)
        {
            var handle = new DatabaseTaskTableHandle(taskType);
            // The "createinstance" procedure registers the instance under its name and must return
            // an "id" column, which ReadInstanceID reads.
            var command = new CommandWrapper(handle.GetStoredProcedureName("createinstance"));
            command.Parameters.Add("instance_name", taskTableHandle.InstanceName);
            var instanceID = _db.ExecuteSingleRow(command, ReadInstanceID);
            // A newly created table starts unpaused, and every optional statistic is left at its
            // null default.
            return MakeStoreTaskTableObject(taskTableHandle, taskType, instanceID, false);
        }

        /// <summary>
        /// This is an iterator, so the "getinstances" query only runs once the caller starts
        /// enumerating, and runs again on each new enumeration.
        /// </summary>
        public IEnumerable<ITaskTable> GetPersistedTaskTables(Type taskType)
        {
            var handle = new DatabaseTaskTableHandle(taskType);
            var command = new CommandWrapper(handle.GetStoredProcedureName("getinstances"));
            var instanceDatas = _db.ExecuteArray(command, ReadTaskTableInstanceData);
            foreach(var instanceData in instanceDatas)
            {
                var taskTableHandle = new TaskTableHandle(taskType, instanceData.Name);
                // CompletedProcessingTime, read from the "completedtaskstime" column, goes into
                // the completedTasksTime parameter.
                var taskTable = MakeStoreTaskTableObject(taskTableHandle, taskType, instanceData.InstanceID, instanceData.IsPaused, instanceData.Comments, instanceData.LastPausedUnpausedByUserID,
                    instanceData.LastPausedUnpausedDate, instanceData.CompletedProcessingTime, instanceData.CompletedTasksCount, instanceData.ShortestProcessingTime,
                    instanceData.LongestProcessingTime, instanceData.LastCompletedTaskDate);
                // Cleanup runs on each table before the caller receives it, one table at a time as
                // enumeration proceeds.
                taskTable.Cleanup();
                yield return taskTable;
            }
        }

        /// <summary>
        /// The defaults let CreateTaskTable pass only the identity and pause flag, while reloads
        /// pass every stored value.
        /// </summary>
        private ITaskTable MakeStoreTaskTableObject(TaskTableHandle taskTableHandle, Type taskType, int instanceID, bool isPaused, string comments = null, Guid? lastPausedUnpausedByUserID = null,
            DateTimeOffset? lastPausedUnpausedDate = null, long? completedTasksTime = null, int? completedTasksCount = null, int? shortestProcessingTime = null,
            int? longestProcessingTime = null, DateTimeOffset? lastCompletedTaskDate = null)
        {
            return new DatabaseTaskTable(_db, taskTableHandle.InstanceName, instanceID, isPaused, taskType, comments, lastPausedUnpausedByUserID,
                lastPausedUnpausedDate, completedTasksTime, completedTasksCount, shortestProcessingTime, longestProcessingTime, lastCompletedTaskDate);
        }

        /// <summary>
        /// Holds one row from "getinstances"; the nullable properties allow for rows where a value
        /// is database null.
        /// </summary>
        private class TaskTableInstanceData
        {
            private int _instanceID;
            private string _name;
            private bool _isPaused;

            public int InstanceID { get => _instanceID; set => _instanceID = value; }
            public string Name { get => _name; set => _name = value; }
            public bool IsPaused { get => _isPaused; set => _isPaused = value; }
            public string Comments { get; set; }
            public Guid? LastPausedUnpausedByUserID { get; set; }
            public DateTimeOffset? LastPausedUnpausedDate { get; set; }
            public int? CompletedTasksCount { get; set; }
            public int? ShortestProcessingTime { get; set; }
            public long? CompletedProcessingTime { get; set; }
            public int? LongestProcessingTime { get; set; }
            public DateTimeOffset? LastCompletedTaskDate { get; set; }
        }

        /// <summary>
        /// Column names must match what the "getinstances" procedure returns; only the id, name and
        /// pause flag are read as non-nullable values.
        /// </summary>
        private TaskTableInstanceData ReadTaskTableInstanceData(IDataReader reader)
        {
            return new TaskTableInstanceData()
            {
                InstanceID = ReadInstanceID(reader),
                Name = reader.ReadString("name"),
                IsPaused = reader.ReadBoolean("ispaused"),
                Comments = reader.ReadString("comments"),
                LastPausedUnpausedByUserID = reader.ReadNullableGuid("lastpausedunpausedbyuser_id"),
                LastPausedUnpausedDate = reader.ReadNullableDateTimeOffset("lastpausedunpauseddate"),
                CompletedProcessingTime = reader.ReadNullableLong("completedtaskstime"),
                CompletedTasksCount = reader.ReadNullableInt("completedtaskscount"),
                ShortestProcessingTime = reader.ReadNullableInt("shortestprocessingtime"),
                LongestProcessingTime = reader.ReadNullableInt("longestprocessingtime"),
                LastCompletedTaskDate = reader.ReadNullableDateTimeOffset("lastcompletedtaskdate")
            };
        }

        /// <summary>
        /// Both the create and list procedures must expose the instance id under the column name
        /// "id".
        /// </summary>
        private int ReadInstanceID(IDataReader reader)
        {
            return reader.ReadInt("id");
        }
    }
}
