/*
 * Returns 0 when two tasks share a natural key, comparing each key property by its text form, and
 * returns -1 otherwise, never a positive value.
 */
using System;
using System.Collections.Generic;
namespace IxlaNo.Tasks.Server
{
	public class NaturalKeyedTaskComparer : IComparer<Task>
	{
		private TaskTypePropertyReflector _reflector;

		public NaturalKeyedTaskComparer(Type taskType)
		{
			_reflector = new TaskTypePropertyReflector(taskType);
		}

		public int Compare(Task left, Task right)
		{
			// When the type has no natural key, no two tasks count as equal.
			if (!_reflector.HasNaturalKey)
			{
				return -1;
			}

			foreach (var propInfo in _reflector.GetNaturalKeyConcreteProperties())
			{
				// Values are compared through ToString, so an int 42 and a string "42" match.
				if (propInfo.PropertyInfo.GetValue(left) != null
					&& propInfo.PropertyInfo.GetValue(right) != null
					&& propInfo.PropertyInfo.GetValue(left).ToString() != propInfo.PropertyInfo.GetValue(right).ToString())
				{
					return -1;
				}

				// Null matches only null: if exactly one side is null, the tasks differ.
				if (propInfo.PropertyInfo.GetValue(left) == null || propInfo.PropertyInfo.GetValue(right) == null)
				{
					if (propInfo.PropertyInfo.GetValue(left) != null || propInfo.PropertyInfo.GetValue(right) != null)
					{
						return -1;
					}
				}
			}

			return 0;
		}
	}
}
