/*
 * Derives database object names for a task type from its lower-cased type name. A type named
 * ImportTask gives the table importtasks, the archive table importtasks_archive, and procedures
 * such as tasks_importtask_getinstances.
 */
using System;
namespace IxlaNo.Tasks.Server
{
	public class DatabaseTaskTableHandle
	{
		private string _taskName;
		public DatabaseTaskTableHandle(Type taskType)
		{
			_taskName = taskType.Name.ToLower();
		}
		public string GetTableName()
		{
			return _taskName + "s";
		}
		public string GetArchiveTableName()
		{
			return GetTableName() + "_archive";
		}
		public string GetInstancesTableName()
		{
			return GetTableName() + "_instances";
		}
		public string GetIdentifiersTableName()
		{
			return GetTableName() + "_identifiers";
		}
		public string GetStoredProcedureName(string storedProcedureName)
		{
			return string.Format("tasks_{0}_{1}", _taskName, storedProcedureName);
		}
	}
}
