using System.Collections.Generic;

namespace IxlaNo.Caching
{
	/// <summary>
	/// A range of values between start and end; both bounds are inside the range.
	/// </summary>
	public class Range<T>
	{
		private T _start;
		private T _end;

		public Range(T start, T end)
		{
			_start = start;
			_end = end;
		}

		public bool IsWithinRange(T value, IComparer<T> comparer)
		{
			return comparer.Compare(_start, value) <= 0 && comparer.Compare(value, _end) <= 0;
		}
	}
}
