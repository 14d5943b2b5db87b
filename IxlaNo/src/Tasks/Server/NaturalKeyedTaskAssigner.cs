/*
 * Copies the non-natural-key property values of right onto left, so left keeps its own natural
 * key.
 */
using System;
namespace IxlaNo.Tasks.Server
{
	public class NaturalKeyedTaskAssigner
	{
		private TaskTypePropertyReflector _reflector;

		public NaturalKeyedTaskAssigner(Type taskType)
		{
			_reflector = new TaskTypePropertyReflector(taskType);
		}

		public void Assign(Task left, Task right)
		{
			foreach (var propInfo in _reflector.GetNonNaturalKeyConcreteProperties())
			{
				propInfo.PropertyInfo.SetValue(left, propInfo.PropertyInfo.GetValue(right));
			}
		}
	}
}
