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
		public NatrualKeyedTaskEqualityComparer(Type taskType)
		{
			_comparer = new NaturalKeyedTaskComparer(taskType);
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
			// The hash comes from the task object itself, not from its natural key.
			return task.GetHashCode();
		}
	}
}
