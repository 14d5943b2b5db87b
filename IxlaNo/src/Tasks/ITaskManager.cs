/*
 * Exposes task tables as a WCF service contract under a fixed namespace and configuration name.
 * Most operations take a TaskTableHandle to pick the table they act on. InsertTask,
 * InsertManyTasks, GetMultipleNextTasks and GetTaskTableInfos take no handle. Overloads get
 * distinct OperationContract Name values, because a WCF contract cannot expose two operations
 * under the same name. Operations whose parameters or results include Task, TaskFilter or the
 * by-handle batch types also carry the NetDataContractFormat attribute; the others, including the
 * statistics and roll-up calls, do not.
 */
using System;
using System.ServiceModel;

namespace IxlaNo.Tasks
{
    /// <summary>
    /// ConfigurationName ties the configuration entries on both sides to this fixed string rather
    /// than to the interface's namespace-qualified name.
    /// </summary>
    [ServiceContract(Namespace = "http://ixlano.com", ConfigurationName = "IxlaNo.Tasks.ITaskManager")]
    public interface ITaskManager
    {
        [OperationContract]
        [IxlaNo.Wcf.NetDataContractFormat]
        void InsertTask(Task task);

        [OperationContract]
        [IxlaNo.Wcf.NetDataContractFormat]
        void InsertManyTasks(Task[] tasks);

        /// <summary>
        /// maxTasks caps how many tasks one call hands back.
        /// </summary>
        [OperationContract]
        [IxlaNo.Wcf.NetDataContractFormat]
        Task[] GetNextTasks(TaskTableHandle taskTableHandle, int maxTasks);

        /// <summary>
        /// Exposed on the wire as GetNextTasksWithMaximumPriority. The extra argument bounds the
        /// priority of the tasks that are returned.
        /// </summary>
        [OperationContract(Name = "GetNextTasksWithMaximumPriority")]
        [IxlaNo.Wcf.NetDataContractFormat]
        Task[] GetNextTasks(TaskTableHandle taskTableHandle, int maxTasks, int maximumTaskPriority);

        /// <summary>
        /// Bundles next-task requests for several tables into one call, so a single round trip
        /// serves all of them.
        /// </summary>
        [OperationContract]
        [IxlaNo.Wcf.NetDataContractFormat]
        TasksByHandle GetMultipleNextTasks(NextTasksParametersByHandle nextTasksParametersByHandle);

        /// <summary>
        /// Takes the task's ID rather than a Task object, plus a log message that goes with the
        /// outcome.
        /// </summary>
        [OperationContract]
        void MarkTaskComplete(TaskTableHandle taskTableHandle, int taskID, string logMessage);

        [OperationContract]
        void MarkTaskFailed(TaskTableHandle taskTableHandle, int taskID, string logMessage);

        [OperationContract]
        void MarkInProgressTasksReady(TaskTableHandle taskTableHandle);

        [OperationContract]
        void RemoveAllFailedTasks(TaskTableHandle taskTableHandle);

        [OperationContract]
        void RemoveFailedTasks(TaskTableHandle taskTableHandle, string logMessage);

        [OperationContract]
        void RemoveTaskTableInstance(TaskTableHandle taskTableHandle);

        [OperationContract]
        void RetryTask(TaskTableHandle taskTableHandle, int taskID);

        /// <summary>
        /// params only eases direct calls on the interface; over the wire the filters travel as a
        /// plain TaskFilter array, which may be empty.
        /// </summary>
        [OperationContract]
        [IxlaNo.Wcf.NetDataContractFormat]
        void RetryFailedTasks(TaskTableHandle taskTableHandle, params TaskFilter[] taskFilters);

        [OperationContract]
        [IxlaNo.Wcf.NetDataContractFormat]
        void RequeueCompletedTasks(TaskTableHandle taskTableHandle, params TaskFilter[] taskFilters);

        [OperationContract]
        [IxlaNo.Wcf.NetDataContractFormat]
        Task PeekByID(TaskTableHandle taskTableHandle, int taskID);

        [OperationContract]
        void InsertRelatedTaskIdentifiers(TaskTableHandle taskTableHandle, int taskID, string patientRecordAuthorityCode,
            string patientIdentifier, string encounterIdentifier);

        [OperationContract]
        TaskTableMonitoringInfo[] GetTaskTableInfos();

        [OperationContract]
        TaskTableStatistics GetStatistics(TaskTableHandle taskTableHandle);

        [OperationContract]
        TaskTableRollUp GetRollUp(TaskTableHandle taskTableHandle);

        /// <summary>
        /// Named GetRollUpWithDateFilters for WCF uniqueness; either inserted-date bound may be
        /// null.
        /// </summary>
        [OperationContract(Name = "GetRollUpWithDateFilters")]
        TaskTableRollUp GetRollUp(TaskTableHandle taskTableHandle, DateTime? insertedAfter, DateTime? insertedBefore);

        [OperationContract]
        TaskTableRollUp GetArchiveRollUp(TaskTableHandle taskTableHandle);

        /// <summary>
        /// Archive counterpart of the date-filtered roll-up, with its own wire name.
        /// </summary>
        [OperationContract(Name = "GetArchiveRollUpWithDateFilters")]
        TaskTableRollUp GetArchiveRollUp(TaskTableHandle taskTableHandle, DateTime? insertedAfter, DateTime? insertedBefore);

        [OperationContract]
        void RefreshStatistics(TaskTableHandle taskTableHandle);

        [OperationContract]
        void Pause(TaskTableHandle taskTableHandle);

        /// <summary>
        /// The user overloads pass a GUID, which pairs with LastPausedUnpausedByUserID on the
        /// server-side table interface.
        /// </summary>
        [OperationContract(Name = "PauseByUser")]
        void Pause(TaskTableHandle taskTableHandle, Guid userID);

        [OperationContract]
        void Unpause(TaskTableHandle taskTableHandle);

        [OperationContract(Name = "UnpauseByUser")]
        void Unpause(TaskTableHandle taskTableHandle, Guid userID);

        [OperationContract]
        void Pulse(TaskTableHandle taskTableHandle);

        [OperationContract]
        void Cleanup(TaskTableHandle taskTableHandle);

        [OperationContract]
        [IxlaNo.Wcf.NetDataContractFormat]
        Task[] PagedQueryTasks(TaskTableHandle taskTableHandle, TaskFilter[] filters, int startRowIndex, int maximumRows);

        /// <summary>
        /// Each PagedQueryTasks overload adds parameters and gets its own wire name. startRowIndex
        /// and maximumRows select the page of filtered tasks.
        /// </summary>
        [OperationContract(Name = "PagedQueryTaskWithOrderReverseChronological")]
        [IxlaNo.Wcf.NetDataContractFormat]
        Task[] PagedQueryTasks(TaskTableHandle taskTableHandle, TaskFilter[] filters, int startRowIndex, int maximumRows,
            bool orderReverseChronological);

        /// <summary>
        /// When archived tasks are included, archiveRelatedFilters is passed separately from the
        /// main filters.
        /// </summary>
        [OperationContract(Name = "PagedQueryTaskWithOrderReverseChronologicalIncludeArchivedTasks")]
        [IxlaNo.Wcf.NetDataContractFormat]
        Task[] PagedQueryTasks(TaskTableHandle taskTableHandle, TaskFilter[] filters, int startRowIndex, int maximumRows,
            bool orderReverseChronological, bool includeArchivedTasks, TaskFilter[] archiveRelatedFilters);

        [OperationContract]
        bool IsPaused(TaskTableHandle taskTableHandle);

        [OperationContract]
        void RegisterDemultiplexingOutput(TaskTableHandle taskTableHandle);

        [OperationContract]
        void UnregisterDemultiplexingOutput(TaskTableHandle taskTableHandle);

        [OperationContract]
        void UpdateQueueComments(TaskTableHandle taskTableHandle, string comments);
    }
}
