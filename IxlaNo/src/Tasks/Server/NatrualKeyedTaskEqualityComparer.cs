using System.Collections.Generic;
using System;
using IxlaNo.Tasks.Server;
using System.Collections;
namespace IxlaNo.Tasks.Server
{
	/// <summary>
	/// Two tasks are equal here when the natural key comparer returns 0.
	/// </summary>
	public class NatrualKeyedTaskEqualityComparer : IEqualityComparer<Task>
	{
		private NaturalKeyedTaskComparer _comparer;
		private TaskTypePropertyReflector _reflector;
		public NatrualKeyedTaskEqualityComparer(Type taskType)
		{
			_comparer = new NaturalKeyedTaskComparer(taskType);
			_reflector = new TaskTypePropertyReflector(taskType);
		}

		public bool Equals(Task left, Task right)
		{
			if(_comparer.Compare(left, right) == 0)
			{
				return true;
			}
			return false;
		}

		public int GetHashCode(Task task)
		{
			// The hash comes from the natural key's text, as Equals compares it, so tasks with
			// equal keys meet in Distinct.
			int hash = 0;
			foreach (var propInfo in _reflector.GetNaturalKeyConcreteProperties())
			{
				var value = propInfo.PropertyInfo.GetValue(task);
				hash ^= value == null ? 0 : value.ToString().GetHashCode();
			}
			return hash;
		}
	}
}
