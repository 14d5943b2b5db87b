/*
 * Creates a task table for a handle and task type, or enumerates the tables already persisted for
 * a type.
 */
using System;
using System.Collections.Generic;

namespace IxlaNo.Tasks.Server
{
    public interface ITaskTableFactory
    {
        ITaskTable CreateTaskTable(TaskTableHandle taskTableHandle, Type taskType);
        IEnumerable<ITaskTable> GetPersistedTaskTables(Type taskType);
    }
}
