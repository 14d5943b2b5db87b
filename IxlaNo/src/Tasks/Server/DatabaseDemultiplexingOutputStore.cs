/*
 * Records which named instances of a task's table act as demultiplexing outputs by keeping a mode
 * for each instance in the database. Registering an output sets that instance's mode to
 * DemultiplexingOutput through the task's setinstancemode stored procedure. Unregistering sets the
 * mode back to Standard rather than removing the instance. Listing outputs reads every instance
 * through getinstances and keeps those whose mode is DemultiplexingOutput. Stored procedure names
 * come from DatabaseTaskTableHandle, so each task type has its own procedures.
 */
using System;
using System.Collections.Generic;
using System.Data;
using IxlaNo.Data;
namespace IxlaNo.Tasks.Server
{
	public class DatabaseDemultiplexingOutputStore : DemultiplexingOutputStoreBase
	{
		#region nested class: TaskTableInstanceDescription

		private class TaskTableInstanceDescription
		{
			private string _name;
			private bool _isDemultiplexingOutput;
			public string Name
			{
				get { return _name; }
				set { _name = value; }
			}
			public bool IsDemultiplexingOutput
			{
				get { return _isDemultiplexingOutput; }
				set { _isDemultiplexingOutput = value; }
			}
		}

		#endregion

		#region nested enum: TaskTableInstanceMode

		private enum TaskTableInstanceMode
		{
			Standard = 0,
			DemultiplexingOutput = 1
		}

		#endregion

		private SqlDatabaseContext _db;
		public DatabaseDemultiplexingOutputStore(SqlDatabaseContext db)
		{
			_db = db;
		}

		protected override void RegisterOutputCore(Type taskType, string outputName)
		{
			if (taskType == null)
			{
				throw new ArgumentNullException("taskType");
			}
			// An empty name is rejected too, and is reported as ArgumentNullException.
			if (string.IsNullOrEmpty(outputName))
			{
				throw new ArgumentNullException("outputName");
			}
			SetInstanceMode(taskType, outputName, TaskTableInstanceMode.DemultiplexingOutput);
		}

		protected override void UnregisterOutputCore(Type taskType, string outputName)
		{
			if (taskType == null)
			{
				throw new ArgumentNullException("taskType");
			}
			if (string.IsNullOrEmpty(outputName))
			{
				throw new ArgumentNullException("outputName");
			}
			SetInstanceMode(taskType, outputName, TaskTableInstanceMode.Standard);
		}

		protected override string[] GetOutputsCore(Type taskType)
		{
			if (taskType == null)
			{
				throw new ArgumentNullException("taskType");
			}
			var taskTableHandle = new DatabaseTaskTableHandle(taskType);

			// For a task type named ImportTask, this calls tasks_importtask_getinstances.
			var cmd = new CommandWrapper(taskTableHandle.GetStoredProcedureName("getinstances"));
			TaskTableInstanceDescription[] instanceRows = _db.ExecuteArray<TaskTableInstanceDescription>(cmd, ReadInstance);

			List<string> instanceNames = new List<string>();
			foreach (TaskTableInstanceDescription instanceRow in instanceRows)
			{
				if (instanceRow.IsDemultiplexingOutput)
				{
					instanceNames.Add(instanceRow.Name);
				}
			}
			return instanceNames.ToArray();
		}
		private TaskTableInstanceDescription ReadInstance(IDataReader reader)
		{
			// Any mode other than DemultiplexingOutput counts as not an output.
			return new TaskTableInstanceDescription
						{
							Name = reader.ReadString("name"),
							IsDemultiplexingOutput = TaskTableInstanceMode.DemultiplexingOutput == reader.ReadEnum<TaskTableInstanceMode>("instancemode")
						};
		}
		/// <summary>
		/// Register and unregister both go through here; only the mode they pass differs.
		/// </summary>
		private void SetInstanceMode(Type taskType, string instanceName, TaskTableInstanceMode mode)
		{
			var taskTableHandle = new DatabaseTaskTableHandle(taskType);

			var cmd = new CommandWrapper(taskTableHandle.GetStoredProcedureName("setinstancemode"));
			cmd.Parameters.Add("name", instanceName);
			cmd.Parameters.AddEnum("mode", mode);
			_db.ExecuteNonQuery(cmd);
		}
	}
}
