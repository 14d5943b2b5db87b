/*
 * Keeps the demultiplexing outputs registered for each task type in memory, in a multi-dictionary
 * that maps a type to its output names. Register, unregister and list all lock on that dictionary,
 * so their updates and reads do not interleave.
 */
using System;
using System.Collections.Generic;
using IxlaNo.Collections;
namespace IxlaNo.Tasks.Server
{
	public class InMemoryDemultiplexingOutputStore : DemultiplexingOutputStoreBase
	{
		private MultiDictionary<Type, string> _outputsForType = new MultiDictionary<Type, string>();

		protected override void RegisterOutputCore(Type taskType, string outputName)
		{
			if (taskType == null)
			{
				throw new ArgumentNullException("taskType");
			}
			if (string.IsNullOrEmpty(outputName))
			{
				throw new ArgumentNullException("outputName");
			}
			lock (GetStoreLock())
			{
				// Registering the same name twice stores it only once.
				if (!IsOutputForType(taskType, outputName))
				{
					_outputsForType.Add(taskType, outputName);
				}
			}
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
			lock (GetStoreLock())
			{
				// Removing a name that is not registered does nothing.
				if (IsOutputForType(taskType, outputName))
				{
					_outputsForType.RemoveValue(taskType, outputName);
				}
			}
		}

		protected override string[] GetOutputsCore(Type taskType)
		{
			lock (GetStoreLock())
			{
				// An unknown type gives an empty array, not null.
				if (!_outputsForType.ContainsKey(taskType))
				{
					return new string[0];
				}
				// Returns a new array, so the caller can keep it after the lock is released while
				// others change the store.
				return new List<string>(_outputsForType[taskType]).ToArray();
			}
		}

		/// <summary>
		/// Is called only while the store lock is held.
		/// </summary>
		private bool IsOutputForType(Type taskType, string outputName)
		{
			if (!_outputsForType.ContainsKey(taskType))
			{
				return false;
			}
			foreach (var o in _outputsForType[taskType])
			{
				if (outputName == o)
				{
					return true;
				}
			}
			return false;
		}
		private object GetStoreLock()
		{
			return _outputsForType;
		}
	}
}
